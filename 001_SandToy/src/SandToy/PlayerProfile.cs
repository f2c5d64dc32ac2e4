/*
 * Holds one gamer's identity, local and connected state, and the list of levels that gamer shares.
 * Each constructor gets the gamertag from a string, a Gamer or a stream, then runs UpdateLocal
 * before UpdateConnected. Because UpdateConnected clears IsConnected first, a profile counts as
 * connected only when its tag is in the current session. MergeProfile updates a stored profile
 * from a newly received one, matching levels by hash. The Find methods choose which level the
 * sharing component requests next, and ClientRequestLevel sends that request. Serialize and
 * Deserialize use a versioned binary layout for both storage and network.
 */
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using PolyLibNetwork;
using SandEngine;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XUL;

namespace SandToy {
    public class PlayerProfile {


        public string GamerTag = "";

        public TextureGamer TextureGamer;

        public Gamer Gamer;
        public FriendGamer FriendGamer;
        public GamerProfile GP;

        public bool IsLocal;
        public bool IsConnected;

        public bool IsActive;

        public bool IsSelectedForInvite;

        /// <summary>
        /// A NetworkFrame value; no requests go to this gamer until the sharing component's frame
        /// counter passes it.
        /// </summary>
        public int DontBotherMe;

        public List<LevelInfo> SharedLevels = new List<LevelInfo>();

        public int TotalFiles;
        public int DownloadedFiles;

        public PlayerProfile(string GamerTag) {
            this.GamerTag = GamerTag;
            UpdateLocal();
            UpdateConnected();
        }

        public PlayerProfile(Gamer Gamer) {
            this.Gamer = Gamer;
            GamerTag = Gamer.Gamertag;
            UpdateLocal();
            UpdateConnected();
        }

        public PlayerProfile(BinaryReader Reader) {
            Deserialize(Reader);
            UpdateLocal();
            UpdateConnected();
        }

        /// <summary>
        /// Keeps a level that is already downloaded even if the remote list no longer has it. Adds
        /// each incoming level the local list lacks, as that same object. Deletes the files of any
        /// level that is neither downloaded nor still listed.
        /// </summary>
        public void MergeProfile(PlayerProfile PP) {

            List<LevelInfo> DeleteTargets = new List<LevelInfo>();

            IsActive = PP.IsActive;

            // Figure out levels that were deleted
            foreach (LevelInfo OldLocalLevel in SharedLevels) {
                if (OldLocalLevel.IsDownloaded)
                    continue;

                bool Matched = false;
                foreach (LevelInfo NewLevel in PP.SharedLevels) {
                    if (NewLevel.Hash == OldLocalLevel.Hash) {
                        Matched = true;
                        break;
                    }
                }
                if (Matched == false)
                    DeleteTargets.Add(OldLocalLevel);
            }

            // Figure out levels that were added
            foreach (LevelInfo NewRemoteLevel in PP.SharedLevels) {
                // Owner is set on every incoming level, but only unmatched ones are added; levels
                // already present keep their local object.
                NewRemoteLevel.Owner = this;
                bool Matched = false;
                foreach (LevelInfo OldLocalLevel in SharedLevels) {
                    if (OldLocalLevel.Hash == NewRemoteLevel.Hash) {
                        Matched = true;
                        break;
                    }
                }
                if (Matched == false)
                    SharedLevels.Add(NewRemoteLevel);
            }

            // Really delete files left behind
            foreach (LevelInfo LI in DeleteTargets) {
                LI.Delete();
                SharedLevels.Remove(LI);
            }
        }

        public void UpdateCounts() {
            DownloadedFiles = 0;
            TotalFiles = SharedLevels.Count();
            foreach (LevelInfo LI in SharedLevels) {
                if (LI.IsDownloaded)
                    DownloadedFiles++;
            }
        }

        public void UpdateLocal() {
            IsLocal = false;
            foreach (Gamer Gamer in SignedInGamer.SignedInGamers) {
                // Compares against every signed-in gamer; a match also sets IsConnected, although
                // UpdateConnected can reset that flag afterwards.
                if (Gamer.Gamertag != GamerTag)
                    continue;

                IsLocal = true;
                IsConnected = true;
            }
        }

        public void UpdateConnected() {
            IsConnected = false;

            NetworkSession NetworkSession = Game1.GetGame().NetworkSync.NetworkSession;
            if (NetworkSession == null)
                return;
            foreach (NetworkGamer NG in NetworkSession.AllGamers) {
                if (NG.Gamertag != GamerTag)
                    continue;

                IsConnected = true;
                break;
            }
        }

        public string GetPath() {
            // Gives a per-gamer folder under the profile save folder, ending in a backslash so
            // file names can be appended.
            return AllProfiles.ProfileSaveFolder + GamerTag + "\\";
        }

        public void OnChangeProfile() {
            GingerbreadHolidayGame.GetGame().PlayerProfiles.SendProfile(null);
        }

        public Texture2D GetGamerPic() {
            if (TextureGamer == null)
                return null;
            return TextureGamer.GetTexture();
        }

        /// <summary>
        /// Builds the picture loader only once, and only when a Gamer object is known; a profile
        /// made from a string or a stream has none.
        /// </summary>
        public void QueryGamerPic() {
            // Already loaded
            if (TextureGamer != null)
                return;
            // Not available
            if (Gamer == null)
                return;

            TextureGamer = new TextureGamer(Gamer, Game1.GetGame().GamerProfileComponent);
        }

        public void NET_RequestLevels() {
            return;
        }

        public void NET_RequestLevels(BinaryReader Reader) {
            return;
        }

        public void Clear() {
            SharedLevels.Clear();
        }

        public LevelInfo FindDownloadPreview() {
            // Local profiles never need downloads. Otherwise this returns the first level in list
            // order with no preview yet and no download error.
            if (IsLocal) return null;

            foreach (LevelInfo OtherLevel in SharedLevels) {
                if (OtherLevel.PreviewDownloaded)
                    continue;
                if (OtherLevel.ErrorDownloading)
                    continue;
                return OtherLevel;
            }
            return null;
        }

        public LevelInfo FindDownloadLevel() {
            // Returns the first level that is wanted and has not failed, so list order sets
            // download priority.
            if (IsLocal) return null;

            foreach (LevelInfo OtherLevel in SharedLevels) {
                if (OtherLevel.ErrorDownloading)
                    continue;
                if (OtherLevel.WantDownload == false)
                    continue;
                return OtherLevel;
            }
            return null;
        }

        public LevelInfo FindIdenticalLevel(StreetInfo SI) {
            foreach (LevelInfo OtherLevel in SharedLevels) {
                if (OtherLevel.Hash != SI.Hash)
                    continue;
                return OtherLevel;
            }
            return null;
        }

        public LevelInfo FindLevelByName(string FileName) {
            foreach (LevelInfo OtherLevel in SharedLevels) {
                if (OtherLevel.FileName != FileName)
                    continue;
                return OtherLevel;
            }
            return null;
        }

        public bool CanAddLevel() {
            // Allows at most 15 shared levels, which also keeps the count within the single byte
            // Serialize writes.
            return SharedLevels.Count() < 15;
        }

        /// <summary>
        /// Creates placeholder entries; for example, Count 2 gives "Map 0" with file "T0_2.st" and
        /// "Map 1" with file "T0_3.st".
        /// </summary>
        public void AddSamples(int Count) {
            for (int N = 0; N < Count; N++) {
                LevelInfo LI = new LevelInfo();
                LI.Name = string.Format("Map {0}", N);
                LI.FileName = string.Format("T{0}_{1}.st", 0, N + 2);
                SharedLevels.Add(LI);
            }
        }

        // Binary serialization

        public uint Serialize(BinaryWriter Writer) {
            byte Version = 1;
            Writer.Write(Version);

            Writer.Write(IsActive);
            Writer.Write(GamerTag);

            // Written as one byte, so a list longer than 255 would wrap.
            byte SharedLevelsCount = (byte)SharedLevels.Count();
            Writer.Write(SharedLevelsCount);
            foreach (LevelInfo LI in SharedLevels) {
                LI.Serialize(Writer);
            }
            return 0;
        }

        /// <summary>
        /// Accepts versions 0 and 1 and throws on anything newer; version 0 has no IsActive byte,
        /// so the flag defaults to true.
        /// </summary>
        public uint Deserialize(BinaryReader Reader) {
            Clear();

            byte Version = 0;
            Version = Reader.ReadByte();
            if (Version > 1)
                throw new Exception("File Version Error");

            IsActive = true;
            if (Version >= 1)
                IsActive = Reader.ReadBoolean();
            GamerTag = Reader.ReadString();

            byte SharedLevelsCount = Reader.ReadByte();
            for (int N = 0; N < SharedLevelsCount; N++) {
                // Every level is read so the stream stays in step, but a level with an empty file
                // name is then dropped.
                LevelInfo LI = new LevelInfo();
                LI.Owner = this;
                LI.Deserialize(Reader);

                if (LI.FileName == "")
                    continue;
                SharedLevels.Add(LI);
            }

            UpdateCounts();

            return 0;
        }

        public void SaveProfile(string FileName) {
            Game1 Game = Game1.GetGame();
            XULGame.Storage.Save(FileName, Serialize);
        }

        public bool LoadProfile(string FileName) {
            Game1 Game = Game1.GetGame();
            // Reports success only when the storage load returns 0.
            return XULGame.Storage.Load(FileName, false, Deserialize) == 0;
        }

        // Networking
        public void ClientRequestLevel(string FileName) {
            if (Game1.GetGame().NetworkSync.NetworkSession == null)
                return;

            NetworkGamer NG = Game1.GetGame().NetworkSync.FindGamerByGamerTag(GamerTag);
            if (NG == null)
                return;

            PacketWriter Writer = new PacketWriter();
            // The request is the id byte 0x10 followed by the file name, sent reliably and in
            // order to the gamer with this tag; nothing is sent without a session or a matching
            // gamer.
            Writer.Write((byte)0x10);
            Writer.Write(FileName);

            Game1.GetGame().Interface.SendPacket(Writer, SendDataOptions.ReliableInOrder, NG);
        }

        public void ClientRequestProfile() {
            if (Game1.GetGame().NetworkSync.NetworkSession == null)
                return;

            NetworkGamer NG = Game1.GetGame().NetworkSync.FindGamerByGamerTag(GamerTag);
            if (NG == null)
                return;

            PacketWriter Writer = new PacketWriter();
            // A profile request carries only the id byte 0x11.
            Writer.Write((byte)0x11);

            Game1.GetGame().Interface.SendPacket(Writer, SendDataOptions.ReliableInOrder, NG);
        }
    }
}
