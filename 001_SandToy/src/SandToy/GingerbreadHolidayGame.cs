/*
 * Sets up the holiday game on top of Game1. It keeps the single game instance for static lookup,
 * and during Initialize it wires the sharing component, network message handlers and artifact
 * scripts. Profile and level-transfer callbacks update the player profiles and refresh the maps
 * screen when it is showing. ActivateGame reloads profiles and, unless an invite is being
 * answered, rebuilds the network session and opens avatar selection. DeactivateGame marks the
 * player's own profile inactive.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using SandToy;
using CreatureShujin.MovementAI;
using System.Xml.Serialization;
using XUL;
using NetworkSync;

namespace SandToy
{
    public class GingerbreadHolidayGame : Game1
    {

        public GingerbreadSharing GingerbreadSharing;
        public GingerbreadHoliday GingerbreadHoliday;

        /// <summary>
        /// Set by the constructor and returned by GetGame, so the last constructed instance is the
        /// one every static lookup sees.
        /// </summary>
        private static GingerbreadHolidayGame Game;

        public GingerbreadHolidayGame()
        {
            Window.Title = "Gingerbread Holiday 1.35";
            Game = this;

            XULGame.StorageSelectable.StorageContainerName = "GingerbreadHolidaySave";
        }

        public AllProfiles PlayerProfiles = new AllProfiles();

        public override void ProfileReceived()
        {
            if (ActiveScreen is AvailableMapsScreen)
                ((AvailableMapsScreen)ActiveScreen).Refresh();
        }

        /// <summary>
        /// Two kinds of transfer are handled: a ".jpg" preview, matched to its level by swapping
        /// the extension for ".st", or the level file itself.
        /// </summary>
        public override void LevelTransferCompleted(FileTransfer LT, string FileName)
        {
            if (FileName == null)
            {
                return;
            }

            // The transfer target is cast to Gamer, and its gamertag selects the profile to
            // update; an unknown gamertag ends the call.
            var targetProf = PlayerProfiles.FindProfile(((Gamer)LT.TransferTarget).Gamertag);
            if (targetProf == null)
            {
                return;
            }

            if (FileName.Contains(".jpg"))
            {
                // Pushes the profile's DontBotherMe frame 5 network frames ahead here, and 14 for
                // a full level below.
                targetProf.DontBotherMe = GingerbreadSharing.NetworkFrame + 5;

                var basef = targetProf.FindLevelByName(LT.FileName.Replace(".jpg", ".st"));
                if (basef != null)
                {
                    basef.PreviewDownloaded = true;
                }

                if (ActiveScreen is AvailableMapsScreen)
                {
                    ((AvailableMapsScreen)ActiveScreen).Refresh();
                }
            }
            else
            {
                targetProf.DontBotherMe = GingerbreadSharing.NetworkFrame + 14;

                var basef = targetProf.FindLevelByName(LT.FileName);
                if (basef == null)
                {
                    return;
                }

                basef.IsDownloaded = true;
                basef.IsDownloading = false;

                // Profiles are saved only after a level download, not after a preview.
                PlayerProfiles.SaveAllProfiles();
            }
        }

        protected override void Initialize()
        {
            GingerbreadSharing = new GingerbreadSharing(this);
            // A higher DrawOrder makes XNA draw this component after components with lower values.
            GingerbreadSharing.DrawOrder = 500;

            // Added before base.Initialize so XNA initializes it together with the other
            // components.
            Components.Add(GingerbreadSharing);
            Components.Add(new HaxComponent(this));
            
            // XNA calls LoadContent from inside this call, so the background is attached before
            // any of the lines below run.
            base.Initialize();

            GingerbreadSharing.BindDependancies();

            NetworkSync.NetworkSync.AllowHostMigration = true;

            GingerbreadHoliday = Game.SandV3.GingerbreadHoliday;
            Game.XULBase.EventHandlers.Add("gingerbread", GingerbreadHoliday.GingerbreadEvent);
            // The holiday game becomes the active sand game before its particle properties are
            // loaded.
            Game.SandV3.SandGame = Game.SandV3.GingerbreadHoliday;
            Game.SandV3.SandGame.LoadParticleProperties();

            Interface.Interface.BindEvent(0x0F, this.PlayerProfiles.ReceiveProfile);
            Interface.Interface.BindEvent(0x10, this.PlayerProfiles.Receive_RequestFile);
            Interface.Interface.BindEvent(0x11, this.PlayerProfiles.Receive_RequestProfile);
            Interface.Interface.BindEvent(0x15, this.GingerbreadSharing.Receive_DenyFileRequest);

            // Artifacts tagged "Ginger" or "generate" call these methods with their data string.
            SandV3.GPUParticles.ParticleProperties.ArtifactScripts.Add("Ginger", GingerScript);
            SandV3.GPUParticles.ParticleProperties.ArtifactScripts.Add("generate", PanomaticScript);
            GingerbreadSharing.InitializeInvites();
        }

        /// <summary>
        /// Plays a cue and makes the rock jitter until 20 frames from now.
        /// </summary>
        void DenyShake(ArtifactRock Rock)
        {
            GetGame().Audio.PlayCue("EndGameStar");
            Rock.JitterFrame = GetGame().SandV3.FrameNumber + 20;
        }

        /// <summary>
        /// Uses Activated as a countdown that is decremented once per call.
        /// </summary>
        void PanomaticScript(XULArtifactWidget Artifact, string Data)
        {
            if (Game.SandV3.GPUParticles.ParticleProperties.EditFountains)
            {
                return;
            }

            if (Artifact.Activated > 0)
            {
                Artifact.Activated--;
            }

            var statTracks = Game.SandV3.GingerbreadHoliday.Street.StatTrackLayer;

            // Spawns only while generators outnumber half the enemies, e.g. 3 generators allow it
            // with 5 enemies (6 > 5) but not with 6.
            if (Artifact.Activated == 1 && statTracks.GeneratorCount * 2 > statTracks.EnemyCount)
            {
                var p = SandV3.GPUParticles.ParticleProperties;
                p.NextPosition = Artifact.Position;
                p.NextVelocity.Y = 50;
                // Creates the artifact named by Data at this artifact's position; it is queued in
                // ArtifactsToAdd rather than added directly.
                if (p.CreateArtifact(Data, false) is ArtifactRock a)
                {
                    GetGame().SandV3.ArtifactLayer.ArtifactsToAdd.Add(a);
                    DenyShake(Artifact as ArtifactRock);
                }
            }

            if (Artifact.Activated == 0)
            {
                // The countdown restarts between 600 and 1918, so if reset to 1000 the next spawn
                // check happens 999 calls later.
                Artifact.Activated = Game.Rand.Next(600) + Game.Rand.Next(720) + 600;
            }
        }

        void GingerScript(XULArtifactWidget Artifact, string Data)
        {
            if (Game.SandV3.GPUParticles.ParticleProperties.EditFountains)
            {
                return;
            }

            // The agent is created once, on the first call, and its kind is chosen from Data;
            // "Jump" and any unknown value give a JumpingAgent.
            if (Artifact.Object == null)
            {
                switch (Data)
                {
                    case "Happy":
                        Artifact.Object = new HappyAgent(Artifact as ArtifactRock);
                        break;
                    case "Walk":
                        Artifact.Object = new WalkingAgent(Artifact as ArtifactRock);
                        break;
                    case "WalkEnemy":
                        Artifact.Object = new WalkingEnemyAgent(Artifact as ArtifactRock);
                        break;
                    case "Jump":
                    default:
                        Artifact.Object = new JumpingAgent(Artifact as ArtifactRock);
                        break;
                }
            }

            // Object must be a GingerAgent here; anything else set elsewhere would make agent null.
            var agent = Artifact.Object as GingerAgent;
            agent.Update();
        }

        protected override void LoadContent()
        {
            var sandgame = Game.SandV3.GingerbreadHoliday;
            sandgame.Background = new GingerbreadBackground();
            sandgame.Background.LoadContent(Content);
            
            base.LoadContent();
        }

        public static GingerbreadHolidayGame GetGame() { return Game; }


        public override void DeactivateGame()
        {
            if (PlayerProfiles.MyProfile() is PlayerProfile testProf)
            {
                testProf.IsActive = false;
            }
        }

        /// <summary>
        /// Remembers the primary player from the previous activation so a change of player can be
        /// detected.
        /// </summary>
        PlayerIndex LastPrimaryPlayer = PlayerIndex.One;

        public override void ActivateGame()
        {
            PlayerProfiles.LoadAllProfiles();
            // Profiles are reloaded before the own profile is marked active, so the flag is set on
            // the fresh data.
            PlayerProfiles.ClearOfflinePlayers();

            // After we've loaded all the data, set active 
            if (PlayerProfiles.MyProfile() is PlayerProfile testProf)
            {
                testProf.IsActive = true;
            }

            try
            {
                if (!GingerbreadSharing.RespondingToInvite)
                {
                    SignedInGamer active = Gamer.SignedInGamers[Game.PrimaryPlayer];
                    bool playerChanged = false;
                    if (Game.NetworkSync != null)
                        playerChanged = (Game.NetworkSync.NetworkSession != null) && LastPrimaryPlayer != PrimaryPlayer;
                    // The session is rebuilt when none exists, or when one exists but the primary
                    // player has changed.
                    if (Game.NetworkSync != null && (GingerbreadHolidayGame.Game.NetworkSync.NetworkSession == null || playerChanged == true))
                    {
                        Game.NetworkSync.Clear();
                        GingerbreadHolidayGame.Game.NetworkSync.NetworkPlayers.Clear();
                        // After the reset the session's player list holds only the active
                        // signed-in gamer, or stays empty if none is signed in.
                        if (active != null)
                        {
                            GingerbreadHolidayGame.Game.NetworkSync.NetworkPlayers.Add(active);
                        }

                        GingerbreadSharing.CreateSession();
                        GingerbreadSharing.ClearMessages();
                    }
                    Game.ActiveScreen = new GingerbreadAvatarSelectScreen();
                }
            }
            finally
            {
                // Runs in finally, so the primary player is recorded even if the session setup
                // throws.
                LastPrimaryPlayer = PrimaryPlayer;
            }
        }
    }
}
