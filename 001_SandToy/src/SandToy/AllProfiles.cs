/*
 * Keeps the list of player profiles: local sign-ins, friends, session members and profiles
 * received over the network. Lookups match on gamer tag, and MyProfile creates the primary
 * player's profile (or a "Guest" one) the first time it is asked for. Network handlers answer
 * profile and level-file requests through the game's interface. Reorder refreshes each profile's
 * counts and connection state before sorting with ProfileComparer, which reads them. Serialize and
 * Deserialize write and read the whole list as a versioned record, and the Save/Load helpers pass
 * them to XULGame.Storage.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
namespace SandToy
{
    public class AllProfiles
    {
        public List<PlayerProfile> Profiles = new List<PlayerProfile>();
        /// <summary>
        /// Returns the first profile whose tag matches exactly, or null for a null tag or no match.
        /// </summary>
        public PlayerProfile FindProfile(String GamerTag)
        {
            if (GamerTag == null) return null;
            foreach (PlayerProfile P in Profiles)
                if (P.GamerTag == GamerTag) return P;
            return null;
        }
        /// <summary>
        /// True only when a primary player is signed in and that gamer's privileges allow online
        /// sessions.
        /// </summary>
        public bool AmIGold()
        {
            SignedInGamer G = MySignedInGamer();
            if (G == null) return false;
            return G.Privileges.AllowOnlineSessions;
        }
        /// <summary>
        /// Indexes SignedInGamers by the game's PrimaryPlayer, which yields null when no gamer is
        /// signed in at that index.
        /// </summary>
        public SignedInGamer MySignedInGamer()
        {
            return Gamer.SignedInGamers[((XULGame)Game1.GetGame()).PrimaryPlayer];
        }
        /// <summary>
        /// Never returns null: a missing profile for the signed-in gamer, or for "Guest" when
        /// nobody is signed in, is created and added to Profiles before it is returned.
        /// </summary>
        public PlayerProfile MyProfile()
        {
            SignedInGamer G = MySignedInGamer();
            PlayerProfile P = null;
            if (G != null)
            {
                P = FindProfile(G.Gamertag);
                if (P != null) return P;
                P = new PlayerProfile(G);
                Profiles.Add(P);
                return P;
            }
            P = FindProfile("Guest");
            if (P != null) return P;
            P = new PlayerProfile("Guest");
            Profiles.Add(P);
            return P;
        }
        /// <summary>
        /// When true, LevelInfo writes and reads its permission block, so the writer and the reader
        /// of a record must agree on this flag.
        /// </summary>
        public static bool SerializePermissions = true;
        public static byte Reason_ProfileNotAvailable = 2;
        public static byte Reason_FileNotAvailable = 1;
        public static byte Reason_Busy = 0;

        public static string ProfileSaveFolder = "Save\\";
        private static string ProfileSaveFile = "Profiles.P";
        /// <summary>
        /// Answers a profile request by sending the primary profile back to whoever sent the last
        /// packet.
        /// </summary>
        public void Receive_RequestProfile(BinaryReader Reader)
        {
            NetworkGamer From = ((SandGameClass)Game1.GetGame()).Interface.Interface.LastReceivedPacketSource;
            SendProfile( From );
        }
        /// <summary>
        /// Does nothing when there is no target; otherwise sends the file name, reason code and
        /// wait value, in that order, reliably and in order.
        /// </summary>
        public void Send_DenyFileRequest(NetworkGamer Target, String FileName, byte Reason, byte Wait)
        {
            if (Target == null) return;
            PacketWriter Packet = new PacketWriter();
            Packet.Write((byte)21);
            Packet.Write(FileName);
            Packet.Write(Reason);
            Packet.Write(Wait);
            ((SandGameClass)Game1.GetGame()).Interface.SendPacket(Packet, SendDataOptions.ReliableInOrder, Target);
        }
        /// <summary>
        /// The checks run in order: own profile, sender present, plain file name, sender busy, then
        /// the send itself, and each failure after the first sends its own Reason code. Only a busy
        /// sender uses a Wait of 8; the other denials use 255. A denial at the first check reaches
        /// no one when From is null, because Send_DenyFileRequest ignores a null target.
        /// </summary>
        public void Receive_RequestFile(BinaryReader Reader)
        {
            NetworkGamer From = ((SandGameClass)Game1.GetGame()).Interface.Interface.LastReceivedPacketSource;
            String FileName = Reader.ReadString();

            PlayerProfile My = MyProfile();
            if (My == null)
            {
                Send_DenyFileRequest(From, FileName, Reason_ProfileNotAvailable, 255); //Cant find my own file, this shouldnt happen
                return;
            }
            if (From == null) return;
            if (!IsPlainFileName(FileName))
            {
                Send_DenyFileRequest(From, FileName, Reason_FileNotAvailable, 255); //Only files directly inside my profile folder can be requested
                return;
            }
            if (((SandGameClass)Game1.GetGame()).Interface.LevelSender.IsActive)
            {
                Send_DenyFileRequest(From, FileName, Reason_Busy, 8); //I am currently by sending someone else a level
                return;
            }
            if (!((SandGameClass)Game1.GetGame()).Interface.StartSendingLevel(My.GetPath(), FileName, From))
                Send_DenyFileRequest(From, FileName, Reason_FileNotAvailable, 255); //No file found locally
        }
        /// <summary>
        /// Accepts only a bare name: null, empty, "." and ".." fail, and so does any name with a
        /// folder part, since GetFileName("sub\\a.st") is "a.st" and differs from the input. Rooted
        /// paths fail too, and names that make the Path calls throw ArgumentException give false
        /// rather than an exception.
        /// </summary>
        private static bool IsPlainFileName(String FileName)
        {
            if (String.IsNullOrEmpty(FileName) || FileName == "." || FileName == "..") return false;
            try { return Path.GetFileName(FileName) == FileName && !Path.IsPathRooted(FileName); }
            catch (ArgumentException) { return false; }
        }
        /// <summary>
        /// Existing profiles get their Gamer refreshed, and new ones are marked local and get a
        /// gamer picture request.
        /// </summary>
        public void AddLocalPlayers()
        {
            PlayerProfile P;
            foreach (Gamer G in Gamer.SignedInGamers)
            {
                P = FindProfile(G.Gamertag);
                if (P != null) P.Gamer = G;
                else
                {
                    P = new PlayerProfile(G);
                    P.GamerTag = G.Gamertag;
                    P.QueryGamerPic();
                    P.IsLocal = true;
                    Profiles.Add(P);
                }
            }
        }
        /// <summary>
        /// Drops every profile with no downloaded files, whatever its local or connected state.
        /// </summary>
        public void ClearOfflinePlayers()
        {
            List<PlayerProfile> ToDelete = new List<PlayerProfile>();
            foreach (PlayerProfile P in Profiles)
                if (P.DownloadedFiles == 0) 
                    ToDelete.Add(P);
            foreach (PlayerProfile P in ToDelete)
                Profiles.Remove(P);
        }
        /// <summary>
        /// Sort order: the primary profile first, then local profiles, then connected ones, then
        /// more downloaded files, then more total files. Ties fall back to the gamer tags' hash
        /// codes, so the order within a tie is fixed but not alphabetical. Example: two remote,
        /// unconnected profiles with 3 and 1 downloads sort 3 first; with 2 each and totals 5 and
        /// 4, the 5 goes first.
        /// </summary>
        public class ProfileComparer : IComparer<PlayerProfile>
        {
            public PlayerProfile PrimaryPlayerProfile;
            private int CompareEqual(PlayerProfile A, PlayerProfile B)
            {
                int AID = A.GamerTag.GetHashCode();
                int BID = B.GamerTag.GetHashCode();
                if (AID < BID) return -1;
                if (BID < AID) return 1;
                return 0;
            }
            int IComparer<PlayerProfile>.Compare(PlayerProfile A, PlayerProfile B)
            {
                //Me and Me
                if (A == PrimaryPlayerProfile && B == PrimaryPlayerProfile) return CompareEqual(A, B);
                if (A == PrimaryPlayerProfile) return -1; //Me and Them lose
                if (B == PrimaryPlayerProfile) return 1; //Them and me win
                
                //Local and local
                if (A.IsLocal && B.IsLocal) return CompareEqual(A, B);
                //Local and not local
                if (A.IsLocal) return -1;
                if (B.IsLocal) return 1;

                //Online and online
                if (A.IsConnected && B.IsConnected) return CompareEqual(A, B);
                if ( A.IsConnected ) return -1;
                if (B.IsConnected) return 1;

                // Equal download counts fall through to the TotalFiles comparison.
                if (A.DownloadedFiles == B.DownloadedFiles && A.TotalFiles == B.TotalFiles) return CompareEqual(A, B);
                if (A.DownloadedFiles > B.DownloadedFiles) return -1;
                if (B.DownloadedFiles > A.DownloadedFiles) return 1;

                if (A.TotalFiles == B.TotalFiles) return CompareEqual(A, B);
                if (A.TotalFiles > B.TotalFiles) return -1;
                if (B.TotalFiles > A.TotalFiles) return 1;
                return 0;
            }
        }
        public void Reorder()
        {
            foreach (PlayerProfile P in Profiles)
            {
                P.UpdateCounts();
                P.UpdateConnected();
            }
            // The primary profile is looked up before sorting, and that lookup may add a profile
            // to the list.
            ProfileComparer PC = new ProfileComparer();
            {
                PC.PrimaryPlayerProfile = MyProfile();
                Profiles.Sort(PC);
            }
        }


/// <summary>
/// Without a primary signed-in gamer, nothing happens. Profiles that already exist get Gamer and
/// FriendGamer refreshed even for offline friends, but new profiles are added only for online
/// friends unless OnlineOnly is false.
/// </summary>
public void AddFriends(bool OnlineOnly)
        {
            SignedInGamer SI = Gamer.SignedInGamers[ ((XULGame)Game1.GetGame()).PrimaryPlayer ];
            if (SI == null) return;

            FriendCollection F = null;
            try
            {
                F = SI.GetFriends();
                GamerPresence GP = SI.Presence;
                // Publishes a Score presence of 1 in the same try block, so a failure here also
                // skips the whole friend pass.
                GP.PresenceMode = GamerPresenceMode.Score;
                GP.PresenceValue = 1;
            }
            catch (Exception e)
            {
                ((XULGame)Game1.GetGame()).LastException = e.ToString();
                return;
            }
            PlayerProfile P;
            foreach (FriendGamer FG in F)
            {
                P = FindProfile( FG.Gamertag );
                if (P != null) { P.Gamer = FG; P.FriendGamer = FG; }
                if (FG.IsOnline || !OnlineOnly) //Add only if online or if we dont want online only
                {
                    if (P == null) //Add it if it doesnt exist
                    {
                        P = new PlayerProfile(FG);
                        P.FriendGamer = FG;
                        P.GamerTag = FG.Gamertag;
                        P.QueryGamerPic();
                        Profiles.Add(P);
                    }
                }
            }
        }
        /// <summary>
        /// Adds a profile for each session member whose tag is not yet known; existing profiles are
        /// left unchanged. Nothing happens without an active session.
        /// </summary>
        public void AddConnectedPlayers()
        {
            NetworkSession NS = ((XULGame)Game1.GetGame()).NetworkSync.NetworkSession;
            if (NS == null) return;
            PlayerProfile P;
            foreach (NetworkGamer G in NS.AllGamers)
            {
                if (FindProfile(G.Gamertag) == null)
                {
                    P = new PlayerProfile(G);
                    P.GamerTag = G.Gamertag;
                    P.QueryGamerPic();
                    Profiles.Add(P);
                }
            }
        }
        public void RemoveProfile(String Profile)
        {
            List<PlayerProfile> ToDelete = new List<PlayerProfile>();
            foreach (PlayerProfile P in Profiles)
                if ( P.GamerTag == Profile)
                    ToDelete.Add(P);
            foreach (PlayerProfile P in ToDelete)
                Profiles.Remove(P);
        }
        /// <summary>
        /// A profile is removed only when it has no online friend entry, has a Gamer, shares no
        /// levels, is not local and is not selected for an invite.
        /// </summary>
        public void RemoveOfflineProfiles()
        {
            List<PlayerProfile> ToDelete = new List<PlayerProfile>();
            foreach (PlayerProfile P in Profiles)
                if (P.FriendGamer == null || !P.FriendGamer.IsOnline)
                    if(P.Gamer != null && P.SharedLevels.Count() <= 0 && !P.IsLocal && !P.IsSelectedForInvite)
                       ToDelete.Add(P);
            foreach (PlayerProfile P in ToDelete)
                Profiles.Remove(P);
        }
        /// <summary>
        /// A null target broadcasts to everyone. RemotlySaving makes LevelInfo write placeholder
        /// state while the profile is serialized, and the finally block clears it even if sending
        /// throws.
        /// </summary>
        public void SendProfile(NetworkGamer Target)
        {
            try
            {
                PlayerProfile Me = MyProfile();
                if (Me == null) return;
                LevelInfo.RemotlySaving = true;
                PacketWriter Packet = new PacketWriter();
                Packet.Write((byte)15);
                Packet.Write(Me.GamerTag);
                Me.Serialize(Packet);
                if ( Target == null ) ((XULGame)Game1.GetGame()).NetworkSync.SendAllPacket(Packet);
                else ((SandGameClass)Game1.GetGame()).Interface.SendPacket(Packet, SendDataOptions.ReliableInOrder, Target);
            }
            finally { LevelInfo.RemotlySaving = false; }
        }
        /// <summary>
        /// The tag is read first so an existing profile can be found. A known remote profile merges
        /// in the incoming data, an unknown one is added, and the game is notified in both cases.
        /// </summary>
        public void ReceiveProfile(BinaryReader Reader)
        {
            PlayerProfile P;
            String GamerTag = Reader.ReadString();
            P = FindProfile(GamerTag);
            if (P != null)
            {
                if (P.IsLocal)
                {
                    // The incoming profile is still read so the reader moves past its bytes, then
                    // it is thrown away so the local profile stays unchanged.
                    P = new PlayerProfile(Reader); //Dont merge local players
                    return;
                }
                else P.MergeProfile(new PlayerProfile(Reader));
            }
            else {P = new PlayerProfile(Reader); Profiles.Add(P);}
            ((SandGameClass)Game1.GetGame()).ProfileReceived();
        }
        /// <summary>
        /// Layout: a version byte of 0, a uint32 count, then each profile's own record. Always
        /// returns 0.
        /// </summary>
        public uint Serialize(BinaryWriter Writer)
        {
            byte FileVersion = 0;
            Writer.Write(FileVersion);
            uint Count = (uint)Profiles.Count();
            Writer.Write(Count);
            foreach (PlayerProfile P in Profiles)
            {
                P.Serialize(Writer);
            }
            return 0;
        }
        /// <summary>
        /// The list is cleared before reading, so a version above 0 (which throws) or a truncated
        /// stream leaves it empty or partly filled.
        /// </summary>
        public uint Deserialize(BinaryReader Reader)
        {
            Profiles.Clear();
            byte FileVersion = 0;
            FileVersion = Reader.ReadByte();
            if (FileVersion > 0) throw new System.Exception();//File version not recognized

            uint Count = Reader.ReadUInt32();
            for (uint i = 0; i < Count; i++)
            {
                PlayerProfile P = new PlayerProfile(Reader);
                Profiles.Add(P);
            }
            return 0;
        }
        public void SaveAllProfiles()
        {
            SaveAllProfiles(ProfileSaveFolder + ProfileSaveFile);
        }
        public bool LoadAllProfiles()
        {
            return LoadAllProfiles(ProfileSaveFolder + ProfileSaveFile);
        }
        public void SaveAllProfiles(String FileName)
        {
            XULGame.Storage.Save(FileName, Serialize);
        }
        /// <summary>
        /// True only when Storage.Load reports 0, which is what Deserialize returns after a full
        /// read.
        /// </summary>
        public bool LoadAllProfiles(String FileName)
        {
            return XULGame.Storage.Load(FileName, false, Deserialize) == 0;
        }

    }

}
