/*
 * Runs map sharing over an XNA network session: it creates public or private sessions, invites
 * selected friends, joins a session when an invite is accepted, and pulls level previews and files
 * from connected profiles. NetworkFrame goes up once per Update and is the one clock for message
 * timeouts, request timeouts and the DontBotherMe backoff on each profile. Initialize must run
 * before sending invites, polling or handling invites, because it caches the PlayerProfiles and
 * NetworkSync those paths use. Update sends at most one file request at a time and tracks it in
 * RequestFile; Receive_DenyFileRequest and the timeout clear it. Draw shows a connection and
 * transfer summary plus short-lived text messages.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using PolyLibNetwork;
using SandEngine;
using SandToyInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using XUL;

namespace SandToy {
    public class GingerbreadSharing : DrawableGameComponent {

        /// <summary>
        /// Holds the derived game type so that this class can use its Interface, PlayerProfiles and
        /// screen members.
        /// </summary>
        GingerbreadHolidayGame Game;

        AllProfiles PlayerProfiles;

        NetworkSync NetworkSync;

        public bool RespondingToInvite;
        public string InvitedBy;

        public bool DebugDisplayNetworking;
        public bool Debug_UsePCNetwork;
        public bool Debug_FakeInvites;
        public string FakeInvitedBy = "";

        public bool WantsPublic = true;

        public int NetworkFrame;
        public int RequestFrame;
        public LevelInfo RequestFile;

        public List<SharingMessage> Messages = new List<SharingMessage>();

        public GingerbreadSharing(GingerbreadHolidayGame Game) : base(Game) {
            this.Game = Game;

            // Makes NetworkSync run BindNetworkEvents as an extra event binding, so join and leave
            // notices reach the message list.
            NetworkSync.ExtraEventBindings = BindNetworkEvents;
        }

        public void BindNetworkEvents(NetworkSession NetworkSession) {
            NetworkSession.GamerJoined += new EventHandler<GamerJoinedEventArgs>(GamerJoinedEventHandler);
            NetworkSession.GamerLeft += new EventHandler<GamerLeftEventArgs>(GamerLeftEventHandler);
        }

        /// <summary>
        /// Shows a notice when someone joins the session; an event with no gamer is ignored.
        /// </summary>
        void GamerJoinedEventHandler(object sender, GamerJoinedEventArgs e) {
            NetworkGamer NG = e.Gamer;
            if (NG == null) return;
            AddMessage(NG.Gamertag + " joined");
        }

        void GamerLeftEventHandler(object sender, GamerLeftEventArgs e) {
            NetworkGamer NG = e.Gamer;
            if (NG == null) return;
            AddMessage(NG.Gamertag + " disconnected");
        }

        public void BindDependancies() {
            // Event id 22 is the same value as the 0x16 byte that SendNetworkMessage writes, so a
            // message sent by one peer shows up as a message on the other.
            Game.Interface.Interface.BindEvent(22, (BinaryReader Reader) => {
                AddMessage(Reader.ReadString());
            });
        }

        /// <summary>
        /// Sends the message to every remote gamer in the session, skipping local gamers; does
        /// nothing when there is no session.
        /// </summary>
        public void SendNetworkMessage(string Message) {
            NetworkSession NetworkSession = Game.NetworkSync.NetworkSession;
            if (NetworkSession == null)
                return;

            foreach (NetworkGamer NG in NetworkSession.AllGamers) {
                if (NG.IsLocal)
                    continue;
                SendNetworkMessage(Message, NG);
            }
        }

        /// <summary>
        /// Sends only to session gamers whose gamertag matches the profile's tag; if none match,
        /// nothing is sent.
        /// </summary>
        public void SendNetworkMessage(string Message, PlayerProfile PP) {
            NetworkSession NetworkSession = Game.NetworkSync.NetworkSession;
            if (NetworkSession == null)
                return;

            foreach (NetworkGamer NG in NetworkSession.AllGamers) {
                if (NG.Gamertag != PP.GamerTag)
                    continue;
                SendNetworkMessage(Message, NG);
            }
        }

        public void SendNetworkMessage(string Message, NetworkGamer NG) {
            // Packet layout is the id byte 0x16 followed by the string, sent reliably but not
            // necessarily in order.
            PacketWriter Writer = new PacketWriter();
            Writer.Write((byte)0x16);
            Writer.Write(Message);
            Game1.GetGame().Interface.SendPacket(Writer, SendDataOptions.Reliable, NG);
        }

        public void ClearInvites() {
            foreach (PlayerProfile PP in PlayerProfiles.Profiles)
                PP.IsSelectedForInvite = false;
        }

        public void ClearMessages() {
            Messages.Clear();
        }

        public void AddMessage(string Message) {
            AddMessage(Message, 4);
        }

        /// <summary>
        /// Timeout is counted in update frames at 60 per second; for example, at NetworkFrame 100 a
        /// 4-second message expires after frame 340.
        /// </summary>
        public void AddMessage(string Message, int Seconds) {
            SharingMessage SM = new SharingMessage();
            SM.Message = Message;
            SM.Timeout = NetworkFrame + Seconds * 60;
            Messages.Add(SM);
        }

        /// <summary>
        /// Invites every profile marked IsSelectedForInvite, creating a session first if there is
        /// none, and clears each mark it processes.
        /// </summary>
        public void SendAllInvites() {

            // If the network session doesn't exist, create a session and send invites
            if (Game.NetworkSync.NetworkSession == null)
                CreateSession();

            SignedInGamer SIG = Game.PlayerProfiles.MySignedInGamer();

            // If a session still could not be created, the marks are cleared and the call falls
            // into the not-signed-in branch, so no invite is sent.
            if (Game.NetworkSync.NetworkSession == null) {
                ClearInvites();
                SIG = null;
            }

            // Not logged in
            if (SIG == null) {
                // Trial players are sent to the marketplace and signed-in full players get an
                // error box; any exception from the Guide is swallowed.
                if (Guide.IsTrialMode) {
                    try {
                        Guide.ShowMarketplace(Game.PrimaryPlayer);
                    }
                    catch { }
                } else {
                    try {
                        Guide.BeginShowMessageBox("Map Share", "Please sign in with an xbox live gold account to share your creation.", 
                            new string[] { "OK" }, 0, MessageBoxIcon.Error, null, null);
                    }
                    catch { }
                }
                ClearInvites();
                return;
            }

            FriendCollection FC = SIG.GetFriends();
            List<Gamer> Gamers = new List<Gamer>();

            // Only selected profiles whose tag matches a friend of the signed-in gamer are
            // invited; a selected profile that is not a friend is dropped.
            foreach (PlayerProfile PP in PlayerProfiles.Profiles) {
                if (!PP.IsSelectedForInvite)
                    continue;
                PP.IsSelectedForInvite = false;

                // Add friend to invite list
                foreach (FriendGamer FG in FC) {
                    if (FG.Gamertag == PP.GamerTag)
                        Gamers.Add(FG);
                }
            }

            // Returns without opening the invite screen when no selected friend matched.
            if (Gamers.Count() == 0)
                return;

            // Send invitations
            try {
                Guide.ShowGameInvite(Game.PrimaryPlayer, Gamers);
            }
            catch { }
        }

        public void CreateSession() {
            if (WantsPublic)
                SetUpPublicGame();
            else
                SetUpPrivateGame();
        }

        /// <summary>
        /// Debug_UsePCNetwork chooses a system-link session instead of a player match; this applies
        /// to both creating and finding.
        /// </summary>
        public void CreateNetworkSyncSession() {
            if (Debug_UsePCNetwork)
                NetworkSync.CreateSystemLink();
            else
                NetworkSync.CreatePlayerMatch();
        }

        public bool FindNetworkSyncSession() {
            bool sorted;
            if (Debug_UsePCNetwork)
                sorted = NetworkSync.FindSystemLink();
            else
                sorted = NetworkSync.FindPlayerMatch();

            // Tells the player whether a session was found, and passes the result back to the
            // caller.
            if (sorted)
                AddMessage("Connected to new session");
            else
                AddMessage("No network sessions found");
            return sorted;
        }

        /// <summary>
        /// A private game reserves all 10 of its 10 slots as private.
        /// </summary>
        public void SetUpPrivateGame() {
            NetworkSync.PrivateSlots = 10;
            NetworkSync.MaxGamers = 10;
            CreateNetworkSyncSession();
            // Creation can fail and leave no session, so the slot count is set on the live session
            // only when one exists.
            if (NetworkSync.NetworkSession == null)
                return;

            // The live session keeps the private slots handed to NetworkSync before creation.
            NetworkSync.NetworkSession.PrivateGamerSlots = NetworkSync.PrivateSlots;
        }

        /// <summary>
        /// A public game has no private slots, so any of its 10 slots can be filled through
        /// matchmaking.
        /// </summary>
        public void SetUpPublicGame() {
            NetworkSync.PrivateSlots = 0;
            NetworkSync.MaxGamers = 10;
            CreateNetworkSyncSession();
            if (NetworkSync.NetworkSession == null)
                return;

            NetworkSync.NetworkSession.PrivateGamerSlots = 0;
        }

        public override void Initialize() {
            PlayerProfiles = Game.PlayerProfiles;

            NetworkSync = Game.NetworkSync;

            base.Initialize();
        }

        /// <summary>
        /// Sends a made-up invite through the real handler; IsCurrentSession is false, so the
        /// handler tears down the old session and, because Debug_FakeInvites is now set, opens a
        /// system link.
        /// </summary>
        public void ForceFakeInvite(SignedInGamer SentTo, Gamer SentFrom) {
            Debug_FakeInvites = true;
            InviteAcceptedEventArgs Args = new InviteAcceptedEventArgs(SentTo, false);
            InviteAcceptedEventHandler(SentTo, Args);
        }

        public void InitializeInvites() {
            // Hook the invite accepted event
            NetworkSession.InviteAccepted += new EventHandler<InviteAcceptedEventArgs>(InviteAcceptedEventHandler);
            if (Debug_FakeInvites) {
                // Updates gamer services once so SignedInGamers holds player one before the fake
                // invite reads it.
                XULGame.GamerServicesSingleton.Update(null);
                SignedInGamer SG = SignedInGamer.SignedInGamers[PlayerIndex.One];
                ForceFakeInvite(SG, SG);
            }
        }

        public PlayerProfile FindLastReceivedProfile() {
            // Looks up the profile whose gamertag matches the sender of the last packet received.
            return PlayerProfiles.FindProfile(Game1.GetGame().Interface.Interface.LastReceivedPacketSource.Gamertag);
        }

        /// <summary>
        /// Handles a refusal of a file request: it reads the file name, a reason byte and a backoff
        /// in frames, then pauses requests to that peer for up to 255 frames.
        /// </summary>
        public void Receive_DenyFileRequest(BinaryReader Reader) {
            string FileName = Reader.ReadString();
            byte Reason = Reader.ReadByte();
            byte Frames = Reader.ReadByte();

            PlayerProfile PP = FindLastReceivedProfile();
            PP.DontBotherMe = NetworkFrame + Frames;

            if (RequestFile != null) {
                RequestFile.IsDownloading = false;
                // A refusal for any reason other than busy marks the level as failed, so the
                // FindDownload methods skip it from then on.
                if (Reason != AllProfiles.Reason_Busy) {
                    RequestFile.ErrorDownloading = true;
                    RequestFile.WantDownload = false;
                } else {
                    // When the peer is busy, a full map file is marked wanted again so it is
                    // retried after the backoff; a .jpg preview is not marked, and
                    // FindDownloadPreview picks it up again later.
                    if (FileName.Contains(".jpg") == false)
                        RequestFile.WantDownload = true;
                }
            }
            RequestFile = null;
        }
        
        public override void Update(GameTime gameTime) {

            // Both debug overlays follow DebugDisplayNetworking on every frame, even when the
            // network work below is skipped.
            XULWidget DebugNetworkWidget = Game.XULBase.GetWidget("DebugNetwork");
            if (DebugNetworkWidget != null)
                DebugNetworkWidget.Visible = DebugDisplayNetworking;
            DebugNetworkWidget = Game.XULBase.GetWidget("DebugTransfer");
            if (DebugNetworkWidget != null)
                DebugNetworkWidget.Visible = DebugDisplayNetworking;

            base.Update(gameTime);
            
            NetworkFrame++;

            // Only process every 0.1 seconds
            if ((NetworkFrame % 6) > 0)
                return;

            // While a level transfer is being received, no request is pending, so the scan below
            // waits until the receiver is idle.
            if (Game.Interface.LevelReceiver.IsActive)
                RequestFile = null;

            // A request gets 180 frames (3 seconds) to start; after that, a map download is marked
            // wanted again and a preview request is simply dropped.
            int MaxNetworkFrames = 60 * 3;
            if (RequestFile != null && NetworkFrame > RequestFrame + MaxNetworkFrames) {
                RequestFile.WantDownload = RequestFile.IsDownloading;
                RequestFile.IsDownloading = false;
                RequestFile = null;
            }

            if (Game.Interface.LevelReceiver.IsActive == false) {
                if (RequestFile == null) {

                    LevelInfo TargetLevel;

                    // Wanted map files from any connected, active and not-backed-off remote
                    // profile go first, in profile order. Only one request is sent per pass, and
                    // the next pass runs after it is cleared.
                    foreach (PlayerProfile PP in PlayerProfiles.Profiles) {
                        if (PP.IsConnected == false)
                            continue;
                        if (PP.IsActive == false)
                            continue;
                        if (PP.DontBotherMe > NetworkFrame)
                            continue;

                        TargetLevel = PP.FindDownloadLevel();
                        if (TargetLevel != null) {
                            // A level's preview is fetched before the map itself; the timeout
                            // measures from this request.
                            if (TargetLevel.PreviewDownloaded == false) {
                                RequestFrame = NetworkFrame;
                                RequestFile = TargetLevel;
                                PP.ClientRequestLevel(TargetLevel.GetPreviewFileName());
                                return;
                            }

                            RequestFrame = NetworkFrame;
                            RequestFile = TargetLevel;
                            TargetLevel.IsDownloading = true;
                            TargetLevel.WantDownload = false;
                            PP.ClientRequestLevel(TargetLevel.FileName);
                            return;
                        }
                    }

                    // With no wanted maps, previews are fetched only for the profile shown on the
                    // available maps screen, one at a time.
                    AvailableMapsScreen AMS = Game.ActiveScreen as AvailableMapsScreen;
                    if (AMS == null)
                        return;

                    PlayerProfile ActiveProfile = PlayerProfiles.FindProfile(AMS.GamerTag);
                    if (ActiveProfile == null || ActiveProfile.IsConnected == false)
                        return;
                    if (ActiveProfile.IsActive == false)
                        return;

                    TargetLevel = ActiveProfile.FindDownloadPreview();
                    if (TargetLevel == null)
                        return;

                    RequestFrame = NetworkFrame;
                    RequestFile = TargetLevel;
                    ActiveProfile.ClientRequestLevel(TargetLevel.GetPreviewFileName());

                }
            }
        }

        public bool HasConnectedPlayers() {
            NetworkSession NetworkSession = Game.NetworkSync.NetworkSession;
            if (NetworkSession == null)
                return false;
            // True only when the session has at least one remote gamer; local gamers do not count.
            return (NetworkSession.RemoteGamers.Count() > 0);
        }

        /// <summary>
        /// Builds one line per remote gamer, adding the percent of any active transfer with that
        /// gamer; for example "tag(&gt;40%)" means the level receiver is 40% through its transfer
        /// from that gamer.
        /// </summary>
        public string GetNetworkSessionString() {
            NetworkSession NetworkSession = Game.NetworkSync.NetworkSession;
            if (NetworkSession == null)
                return "Not Connected";

            string Msg = "Connected to:" + Environment.NewLine;
            foreach (NetworkGamer NG in NetworkSession.AllGamers) {
                if (NG.IsLocal)
                    continue;
                Msg += NG.Gamertag;

                PlayerProfile PP = Game.PlayerProfiles.FindProfile(NG.Gamertag);
                bool Sending = false, Receiving = false;
                int RPercent = 0, SPercent = 0;

                SandToyController Interface = Game.Interface;
                if (Interface.LevelReceiver.TransferTarget == NG && Interface.LevelReceiver.IsActive) {
                    RPercent = Interface.LevelReceiver.GetPercent();
                    Sending = true;
                }

                if (Interface.LevelSender.TransferTarget == NG && Interface.LevelSender.IsActive) {
                    SPercent = Interface.LevelSender.GetPercent();
                    Receiving = true;
                }

                if (Sending)
                    Msg += "(>" + RPercent + "%)";
                if (Receiving)
                    Msg += "(<" + SPercent + "%)";

                Msg += Environment.NewLine;
            }

            return Msg;
        }

        public override void Draw(GameTime gameTime) {
            
            Game1 Game = Game1.GetGame();
            BoxRenderer B = Game.XULBase.Renderer;

            float Scale = 0.75f;

            B.Begin();
            if (HasConnectedPlayers()) {
                // The status starts at the top left of the title-safe area and is moved down a
                // third of the screen when the aspect ratio is at most 1.5, for example 4:3 at
                // 1.33.
                Vector2 Target = new Vector2(B.GraphicsDevice.Viewport.TitleSafeArea.Left, B.GraphicsDevice.Viewport.TitleSafeArea.Top);
                if (GraphicsDevice.Viewport.AspectRatio <= 1.5f)
                    Target.Y += GraphicsDevice.Viewport.Height / 3;
                // Text is drawn black with origin (1,-1) and then white with no origin, so the
                // black copy sits slightly offset and acts as a shadow.
                B.SpriteBatch.DrawString(B.Font, GetNetworkSessionString(), Target, Color.Black, 0, new Vector2(1f, -1f), Scale, SpriteEffects.None, 0f);
                B.SpriteBatch.DrawString(B.Font, GetNetworkSessionString(), Target, Color.White, 0, Vector2.Zero, Scale, SpriteEffects.None, 0f);
            }

            SharingMessage RemoveMe = null;
            // Messages stack downward from three quarters of the screen height, each centred on
            // the scaled text width.
            float StartY = Game.GraphicsDevice.Viewport.Height / 4 * 3;
            float StartX = Game.GraphicsDevice.Viewport.Width / 2;
            foreach (var Message in Messages) {
                float Width = B.Font.MeasureString(Message.Message).X;
                Vector2 Target = new Vector2(StartX - Width * 0.5f * Scale, StartY);
                B.SpriteBatch.DrawString(B.Font, Message.Message, Target, Color.Black, 0, new Vector2(1f, -1f), Scale, SpriteEffects.None, 0f);
                B.SpriteBatch.DrawString(B.Font, Message.Message, Target, Color.White, 0, Vector2.Zero, Scale, SpriteEffects.None, 0f);
                StartY += B.Font.LineSpacing * Scale;

                // Only the last expired message found is removed on each draw, so several expired
                // messages are cleared over the next few frames.
                if (Message.Timeout < NetworkFrame)
                    RemoveMe = Message;
            }
            if (RemoveMe != null)
                Messages.Remove(RemoveMe);
            B.End();

            base.Draw(gameTime);
        }

        /// <summary>
        /// Moves the game onto the invited session: it resets local players and avatars to the
        /// accepting gamer, records who sent the invite, and replaces the current session unless
        /// the invite is for it.
        /// </summary>
        void InviteAcceptedEventHandler(object sender, InviteAcceptedEventArgs e) {
            Game1 Game = Game1.GetGame();
            // The game stays locked while the session and player state are replaced, and is
            // unlocked after ActivateInvite, or when joining the invited session fails.
            Game.Lock();

            RespondingToInvite = true;
            Game1.GetGame().ActivateGame();

            InvitedBy = null;

            Game.Audio.PlayMusic("MusicMap");

            SignedInGamer SentTo = e.Gamer;
            NetworkSync.NetworkPlayers.Clear();
            if (SentTo != null) {
                try {
                    NetworkSync.NetworkPlayers.Add(SentTo);
                    Game.PrimaryPlayer = SentTo.PlayerIndex;
                    AvatarLayer AL = Game.SandV3.Avatars;
                    // Turns off all four avatars and turns on the one for the accepting player's
                    // index, so only that player is set up for the invite.
                    for (int N = 0; N < 4; N++) {
                        AL.Avatars[N].Active = false;
                        AL.Avatars[N].Ready = false;
                    }
                    AL.Avatars[(int)Game.PrimaryPlayer].Active = true;
                    FriendCollection FC = SentTo.GetFriends();
                    // If more than one friend shows a received invite, the last one in the
                    // collection becomes InvitedBy; any failure while reading friends is ignored.
                    foreach (FriendGamer Gamer in FC) {
                        if (Gamer.InviteReceivedFrom)
                            InvitedBy = Gamer.Gamertag;
                    }
                }
                catch { }
            }

            // The old session is disposed before joining, since it is replaced rather than kept
            // alongside the new one.
            if (e.IsCurrentSession == false) {
                // Clean up the exisiting network session
                if (NetworkSync.NetworkSession != null) {
                    NetworkSync.NetworkSession.Dispose();
                    NetworkSync.NetworkSession = null;
                }

                if (Debug_FakeInvites) {
                    InvitedBy = FakeInvitedBy;
                    NetworkSync.CreateSystemLink();
                } else {
                    // Join the invite session; a failed join unlocks the game before the error goes on
                    try {
                        // With no known local player, joins with one local slot; otherwise joins
                        // with the recorded players.
                        if (Game1.GetGame().NetworkSync.NetworkPlayers.Count == 0)
                            NetworkSync.NetworkSession = NetworkSession.JoinInvited(1);
                        else
                            NetworkSync.NetworkSession = NetworkSession.JoinInvited(Game1.GetGame().NetworkSync.NetworkPlayers);
                    } catch {
                        Game.Unlock();
                        throw;
                    }
                }
            }


            ActivateInvite();
            Game.Unlock();
        }

        public void ActivateInvite() {
            GingerbreadHolidayGame Game = GingerbreadHolidayGame.GetGame();
            // Rebuilds the profile list from local, connected and friend gamers, since the session
            // has just changed.
            Game.PlayerProfiles.AddLocalPlayers();
            Game.PlayerProfiles.AddConnectedPlayers();
            Game.PlayerProfiles.AddFriends(true);

            PlayerProfile PP = PlayerProfiles.FindProfile(InvitedBy);

            this.Game.ActiveScreen = new MenuScreen();
            // RespondingToInvite stays true until the fade ends and the avatar select screen is
            // shown.
            this.Game.FadeOut(delegate() {
                this.Game.ActiveScreen = new GingerbreadInviteAvatarSelectScreen();
                RespondingToInvite = false;
            });
        }
    }
}
