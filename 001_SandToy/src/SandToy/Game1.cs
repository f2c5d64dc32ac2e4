/*
 * Hosts the game. The constructor sets up a 1920x1080 graphics device. Initialize builds and
 * registers the components (gamer services, avatars, the SandV3 simulation, network sync, the
 * controller, audio and four cursors). LoadContent then wires the XUL user interface to them
 * through named event handlers and variables. Each Update publishes network status text, builds
 * any page queued by HandleNavigationEvent, runs the callbacks that FadeOut stored once the "fade"
 * widget has faded out, and updates ActiveScreen, which Draw then draws. A static reference set in
 * the constructor lets other classes reach this instance through GetGame.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using XUL;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using PolyLibNetwork;
using BelleTro;
using Microsoft.Xna.Framework.GamerServices;

using Microsoft.Xna.Framework.Storage;

namespace SandToy
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class Game1 : Game
    {
		/// <summary>
		/// File name passed to SandV3.OpenLoadStream by LoadSettings from Initialize and
		/// GetStorageDeviceResult.
		/// </summary>
		public static string SettingFile = "settings.ini";

		/// <summary>
		/// Callback type that FadeOut holds until the fade has finished.
		/// </summary>
		public delegate void Operation();
		/// <summary>Navigation id of the BelleTro screens: shows the page named in Data.</summary>
		public enum NavigationEvent { Navigate = (int)XULNavigationEvents.ECode.ShowPage }
		/// <summary>Ids of the events sent to SandToyController.HandleEvent (appname "").</summary>
		public enum SandWidgetID { DropType = 1, BrushSize, ResetButton, TestButton, HashCheckButton }

		/// <summary>
		/// These volumes are defaults that stay in effect until Deserialize reads a settings file,
		/// and Serialize writes them back.
		/// </summary>
		public float MusicVolume = 1.4f;
		public float SFXVolume = 2.0f;
		public bool Rumble = true;

		public List<string> Tips = new List<string>();

		public bool GUIOpen = false;

		/// <summary>
		/// Version read by Deserialize; any value above 0 makes it stop before reading the volumes.
		/// </summary>
		public int LoadFileVersion = 0;
        public byte SaveStopper = 0;
        public string LastException = null;

        public const int ParticleRadius = 1;
        public const int ParticleDiameter = 2;
        /// <summary>
        /// Particle type ids; GetName turns an id into a display name through ParticleProperties.
        /// </summary>
        public const int NoType = 0;
        public const int Flame = 1;
        public const int Vine = 2;
        public const int Water = 3;
        public const int Oil = 4;
        public const int Wax = 5;
        public const int Torch = 6;
        public const int Gribbit = 6;
        public const int Metal = 7;
        public const int Seed = 8;
        public const int DoomDust = 8;
        public const int WetIcing = 9;
        public const int Zerg = 10;
        public const int SuperStars = 10;
        public const int Gloop = 11;
        public const int Acid = 12;
        public const int Icing = 13;
        public const int Stars = 14;
        public const int FairyDust = 15;
        public const int DoomGoo = 16;
        public const int Snow = 17;
        public const int Confetti1 = 18; //Naughty
        public const int Confetti2 = 19; //Nice
        public const int LastType = 20;

        public const float Gravity = 0.2f;
        public const float Drag = 0.8f;

        public const int Ground = 400;
        public const int Smoke = 20;
        public const int Spike = 21;
        public const int Delete = 22;

        public bool DisplayDebugInfo = false;

        public bool DebugCheats = false;



        public AudioComponent Audio;
        public bool FallingIcing = false;
        public bool AllowPlayback = false;

        public AvatarComponent AvatarComponent;

        public PlayerIndex PrimaryPlayer;



		/// <summary>
		/// Created in Initialize and also registered as a component.
		/// </summary>
		public static GamerServicesComponent GamerServicesSingleton = null;

		public SandToyController SandToyInterface;
		public NetworkSync NetworkSync;
		/// <summary>
		/// Device chosen by the player in GetStorageDeviceResult; OpenContainer returns null while
		/// it is null or disconnected.
		/// </summary>
		private static StorageDevice SandStorageDevice = null;

		public MenuScreen ActiveScreen;



		public SandV3 SandV3;
		/// <summary>
		/// Refers to SandV3 once Initialize has run.
		/// </summary>
		public SandBase ActiveGame;

		public GraphicsDeviceManager GraphicsDM;

		public Random Rand;


		private FPSComponent fpsComponent;



		public XULBase XULBase;

		public bool IsExiting = false;

		public Stopwatch DrawStopwatch = new Stopwatch();
		public Stopwatch UpdateStopwatch = new Stopwatch();
		/// <summary>
		/// Set at the start of each Update. Under a fixed timestep its elapsed time is forced to 16
		/// ms, while the total time still comes from the real clock.
		/// </summary>
		public GameTime LastUpdateGameTime;

		/// <summary>
		/// Single instance, set in the constructor and returned by GetGame; GetName and
		/// GamePadSerializer reach the game through it.
		/// </summary>
		private static Game1 Game;

        /// <summary>
        /// These objects are bound to XUL variables in LoadContent, so text that Update sets on
        /// them reaches the UI.
        /// </summary>
        public XULString NetworkStatusString = new XULString();
        public XULString NetworkErrorString = new XULString();
        public XULString NetworkPlayersString = new XULString();
        /// <summary>
        /// One cursor for each index 0 to 3, created and given a color in Initialize.
        /// </summary>
        public SandCursor[] Cursor = new SandCursor[4];
		public Game1()
		{
			// With a variable timestep, Update runs once per frame with the real elapsed time.
			base.IsFixedTimeStep = false;
            Rand = new Random();

			// Must be set before anything calls GetGame, because the components created later read
			// through it.
			Game = this;
			GraphicsDM = new GraphicsDeviceManager(this);

			this.Content.RootDirectory = "Content";

			GraphicsDevice Checker = GraphicsDM.GraphicsDevice;
			//Check Resolution
			GraphicsDM.PreferredBackBufferWidth = 1920;
			GraphicsDM.PreferredBackBufferHeight = 1080;
			GraphicsDM.PreferMultiSampling = false; // Xvfb (Mesa llvmpipe) offers no multisampled GL visual: context creation fails
			GraphicsDM.ApplyChanges();



			Game.IsMouseVisible = true;


			this.Window.Title = "Gingerbread Holiday 1.28";

            Thread.CurrentThread.SetProcessorAffinity(3);

			// Full screen and the client-bounds size are only stored in GraphicsDM here; no
			// ApplyChanges follows them in the constructor.
			GraphicsDM.IsFullScreen = true;

			//Store windowed bounds
			GraphicsDM.PreferredBackBufferWidth = this.Window.ClientBounds.Width;
			GraphicsDM.PreferredBackBufferHeight = this.Window.ClientBounds.Height;
		}

		protected override void Initialize()
		{
            Tips.Add("To pick up items above or below you, hold in the direction of the item");
            Tips.Add("Use nutcrackers to crack nuts");
            Tips.Add("Holding LT while using a cursor will slow the cursor allowing finer aim");
            Tips.Add("Press A twice to double jump");
            Tips.Add("Press down and X to take or give items to elves");
            Tips.Add("Hold LT to aim while standing on icing");
            Tips.Add("New icing is sticky for a short time. Items will stick when thrown onto it");
            Tips.Add("Press lightly on RT for thinner icing");

			GamerServicesSingleton = new GamerServicesComponent(this);
			Components.Add(GamerServicesSingleton);



			XULBase = new XUL.XULBase(this, this.Content, this.GraphicsDevice);

            AvatarComponent = new AvatarComponent(this);

			Components.Add(AvatarComponent);

            this.HandleNavigationEvent((int)XULNavigationEvents.ECode.ShowSessionQue, "3");

            XULArtifactWidget.AddFactories(this.XULBase);


            // SandV3 has to exist before its views are registered with XULBase and before
            // LoadContent hands its event handler to XUL.
            SandV3 = new SandV3(this.Content, this.GraphicsDevice);
            SandV3.GraphicsDM = this.GraphicsDM;
			ActiveGame = SandV3;
			SandV3.LoadContent();


            this.XULBase.ViewHandlers.Add("BackgroundView", new XUL.XULView(this.SandV3.BackgroundView));
            this.XULBase.ViewHandlers.Add("GameView", new XUL.XULView(this.SandV3.GameView));
            this.NetworkSync = new PolyLibNetwork.NetworkSync(this, true);		
			Components.Add(NetworkSync);

			SandToyInterface = new SandToyController(this, this.NetworkSync);
			Components.Add(SandToyInterface);

			// Reads the volumes before Audio exists. If the read fails, the defaults stay and the
			// exception text goes to LastException.
			LoadSettings(SettingFile, false);


			Audio = new AudioComponent(this);
			Components.Add(Audio);


            for (int i = 0; i < 4; i++)
            {
                Cursor[i] = new SandCursor(XULBase.Renderer, this, (byte)i);
                // UpdateOrder -1 updates the cursors before components left at the default order
                // 0. DrawOrder 1000 draws them over lower draw orders, and they start disabled.
                Cursor[i].UpdateOrder = -1;
                Cursor[i].DrawOrder = 1000;
                Cursor[i].Enabled = false;
                Components.Add(Cursor[i]);
            }

            Cursor[0].Color = Color.CadetBlue;
            Cursor[1].Color = Color.DarkSalmon;
            Cursor[2].Color = Color.Green;
            Cursor[3].Color = Color.MediumPurple;


            Cursor[0].UpdateString();
            Cursor[1].UpdateString();
            Cursor[2].UpdateString();
            Cursor[3].UpdateString();

            // Binds each cursor's DropName object to a XUL variable named Drop0 to Drop3, so the
            // UI looks it up by that name.
            XULBase.Variable.Add("Drop0", Cursor[0].DropName);
            XULBase.Variable.Add("Drop1", Cursor[1].DropName);
            XULBase.Variable.Add("Drop2", Cursor[2].DropName);
            XULBase.Variable.Add("Drop3", Cursor[3].DropName);
			// base.Initialize initializes the registered components and then calls LoadContent,
			// which needs Cursor[0] and SandToyInterface to be built already.
			base.Initialize();

            SandV3.Initialize();

			Audio.PlayMusic("MusicLogo");

			Game.SandV3.GPUParticles.ParticleProperties.Load("ParticleProperties.PP");

			// Update and Draw call ActiveScreen without a null check, so a screen must exist
			// before the first frame.
			ActiveScreen = new LogoScreen("");
		}



		protected override void OnExiting(object sender, ExitingEventArgs args)
		{
			// Set before base.OnExiting raises the Exiting event, so code reacting to it sees the
			// flag.
			IsExiting = true;
			base.OnExiting(sender, args);

		}

		/// <summary>
		/// Registers XUL event handlers by app name: "navigation" goes to HandleNavigationEvent,
		/// "v3" to SandV3 and the empty name to SandToyInterface. It then binds the network and
		/// hash strings as variables, loads and aligns the UI, and starts hosting a system link.
		/// </summary>
		protected override void LoadContent()
		{
			XULBase.Initialize();
			Components.Add(XULBase);

			XULBase.Cursor = Cursor[0];
            XULBase.EventHandlers.Add("navigation", HandleNavigationEvent);
			XULBase.EventHandlers.Add("v3", SandV3.HandleXULEvent);

			XULBase.EventHandlers.Add("", SandToyInterface.HandleEvent);


			XULBase.Variable.Add("NetworkStatus", NetworkStatusString);
            XULBase.Variable.Add("NetworkError", NetworkErrorString);
            XULBase.Variable.Add("NetworkPlayers", NetworkPlayersString);
			XULBase.Variable.Add("HashString", SandToyInterface.Interface.HashString);

			XULBase.LoadContent();
		

			XULBase.LoadContent();
			XULBase.AlignAll();

			// Hosting begins as soon as content is loaded, without any menu click.
			this.HandleNavigationEvent((int)XULNavigationEvents.ECode.HostClicked, "");
		}


		protected override void UnloadContent()
		{
		}




		//Handle Navigation
		public void HandleNavigationEvent(int Id, string Data)
		{

            switch (Id)
            {
                case (int)XULNavigationEvents.ECode.ShowPage:
                    {
                        this.QuePage = Data;
                        break;
                    }
                case (int)XULNavigationEvents.ECode.PlayLocalClicked:
                    {
                        this.NetworkSync.LocalPlay();
                        break;
                    }
                case (int)XULNavigationEvents.ECode.HostClicked:
                    {
                       this.NetworkSync.CreateSystemLink();
                        break;
                    }
                case (int)XULNavigationEvents.ECode.JoinClicked:
                    {
                        this.NetworkSync.FindSystemLink();
                        break;
                    }
                case (int)XULNavigationEvents.ECode.ToggleVisible:
                    {
                        XULWidget Widget = XULBase.GetWidget(Data);
                        if (Widget == null)
                        {
                            break;
                        }
                        Widget.Visible = !Widget.Visible;
                        break;
                    }
            }
		}




		/// <summary>
		/// Name of the page waiting to be loaded; an empty string means none.
		/// </summary>
		private string QuePage = "";
		protected override void Update(GameTime gameTime)
		{

            // Under a fixed timestep the frame length is 16 milliseconds.
            this.LastUpdateGameTime = (SandV3.GingerbreadHoliday.UseFixedTimestep()) ? new GameTime(gameTime.TotalGameTime, new TimeSpan(0, 0, 0, 0, 16)) : (gameTime);

			#region Allow the game to exit
			if (Keyboard.GetState().IsKeyDown(Keys.Escape))
			{
				this.Exit();
			}
			#endregion



			Game.NetworkStatusString.String = NetworkSync.NetworkState.ToString();
			Game.NetworkPlayersString.String = NetworkSync.GetNetworkSessionString();



            // Replaces the whole UI: it clears the root widget and the name table, loads the
            // queued page, and widens it to 1500. It then centers the page on the root, e.g. with
            // a root 1920 wide X = -(1500 - 1920) / 2 = 210.
            if (this.QuePage != "")
            {
                this.XULBase.SendEvent((int)XULNavigationEvents.ECode.ShowSessionQue, "");
                XULBase.RootWidget.Clear();
                this.XULBase.WidgetNames.Clear();
                XUL.XULWidget Widget = XULBase.RootWidget.LoadFromXML(this.QuePage);
                if (Widget != null)
                {
                    Widget.Size.X = 1500;
                    Widget.Position.X = -(Widget.Size.X - this.XULBase.RootWidget.Size.X) / 2;
                }
                this.QuePage = "";
            }





			// IsFading stays true until the fade widget reports faded in. Once it reports faded
			// out, Preload and then WhenComplete run, and both are cleared so they run only once.
			// Without a "fade" widget, IsFading keeps its last value.
			XULFadeWidget Fade = (XULBase.GetWidget("fade") as XULFadeWidget);
            if (Fade != null)
            {
                this.IsFading = !Fade.IsFadedIn();
            }
			if (Fade != null && Fade.IsFadedOut())
            {
                if (this.Preload != null)
                {
                    this.Preload();
                }
                if (WhenComplete != null)
                {
                    WhenComplete();
                }
                this.WhenComplete = null;
                this.Preload = null;
            }
            NetworkErrorString.String = this.NetworkSync.GetErrorMessage();



			// A callback above may have replaced ActiveScreen just before these calls.
			this.ActiveScreen.UpdateControls();
			this.ActiveScreen.Update();

			base.Update(gameTime);
		}
		
		protected override void Draw(GameTime gameTime)
		{
			// The console discarded the back buffer each frame; DesktopGL keeps it, so what a page stops drawing stays.
			GraphicsDevice.Clear(Color.Black);
			this.ActiveScreen.Draw();

			base.Draw(gameTime);
		}




		/// <summary>
		/// Needs SandV3 and its ParticleProperties to be loaded, which happens in Initialize.
		/// </summary>
		public static string GetName(int Type)
		{
			return Game1.GetGame().SandV3.GPUParticles.ParticleProperties.GetParticleName((uint)Type);
		}
        public static Game1 GetGame()
        {
            return Game;
        }
        /// <summary>
        /// Each component is uniform in [-Spread, Spread) and uses the shared Rand, e.g. NextDouble
        /// 0.75 with Spread 4 gives (0.75 - 0.5) * 2 * 4 = 2.
        /// </summary>
        public Vector2 RandomSpread(float Spread)
        {
            return new Vector2((((float)Game.Rand.NextDouble() - 0.5f) * 2) * Spread, (((float)Game.Rand.NextDouble() - 0.5f) * 2) * Spread);
        }
        /// <summary>
        /// Each component is in [0, Spread) and uses the caller's Random, so it is never negative
        /// for a positive Spread.
        /// </summary>
        public Vector2 RandomSpread2(float Spread, Random Rand)
        {
            return new Vector2((((float)Rand.NextDouble()) * Spread), (((float)Rand.NextDouble()) * Spread));
        }
        /// <summary>
        /// Same range as RandomSpread but from the caller's Random, e.g. 0.25 with Spread 4 gives
        /// 0.25 * 8 - 4 = -2.
        /// </summary>
        public Vector2 RandomSpread3(float Spread, Random Rand)
        {
            return new Vector2((((float)Rand.NextDouble()) * Spread * 2) - Spread, (((float)Rand.NextDouble()) * Spread * 2) - Spread);
        }


		public bool IsFading = false;
		/// <summary>
		/// Returns false while a fade runs or the system guide is shown, and true outside GamePlay.
		/// During GamePlay it is true only if at least one active avatar's last pad state was
		/// connected, so with no active avatars it returns false.
		/// </summary>
		public bool HasControl()
		{
			if (IsFading || Guide.IsVisible)
			{
				return false;
			}
			bool Has = true;
			if (SandV3 != null && SandV3.GingerbreadHoliday != null && SandV3.GingerbreadHoliday.Screen == GingerbreadHoliday.Screens.GamePlay)
			{
				Has = false;
				PlayingStreet Street = SandV3.GingerbreadHoliday.Street;
				for (int i = 0; i < 4; i++)
				{
					if (Street.Avatars[i].Active)
					{
						Has |= Street.Avatars[i].LastGamePadState.IsConnected ;
					}
				}
			}
			return Has;
		}





		/// <summary>
		/// Callbacks stored by FadeOut; Update runs them once when the fade widget reaches faded
		/// out.
		/// </summary>
		private Operation Preload = null;
		private Operation WhenComplete = null;
		/// <summary>
		/// Without a "fade" widget, both callbacks run at once, Preload first. Otherwise they are
		/// stored, replacing any pending pair, and Update runs them after the fade ends.
		/// </summary>
		public void FadeOut(Operation Preload, Operation WhenComplete)
		{
			XULFadeWidget Fade = (XULBase.GetWidget("fade") as XULFadeWidget);
			if (Fade == null)
			{
				if (Preload != null)
				{
					Preload();
				}
				if (WhenComplete != null)
				{
					WhenComplete();
				}
				return;
			}
            Fade.FadeOut();
            this.Preload = Preload;
            this.WhenComplete = WhenComplete;
            IsFading = true;
            

		}










		/// <summary>
		/// Opens the device selector asynchronously, and GetStorageDeviceResult continues once the
		/// player chooses. If starting the selector throws, the exception text is kept and a title
		/// screen with a message replaces the active screen.
		/// </summary>
		public void InitializeStorage()
		{
			try
			{
				StorageDevice.BeginShowSelector(this.GetStorageDeviceResult, null);
			}
			catch (Exception s)
			{
				LastException = s.ToString();
				this.ActiveScreen = new TitleScreen("Unable to choose storage device.");
			}
		}
		/// <summary>
		/// If no device was chosen, the game returns to the menu with a message. Otherwise it
		/// clears the error text, reloads settings from the device, resets CurrentTown to 0 and
		/// shows town selection.
		/// </summary>
		public void GetStorageDeviceResult(IAsyncResult Result)
		{
			SandStorageDevice = StorageDevice.EndShowSelector(Result);
            if (SandStorageDevice == null)
            {
                Game.ActiveScreen = new TitleScreen("A storage device must be selected to play");
                Game.SandV3.GingerbreadHoliday.Screen = GingerbreadHoliday.Screens.Menu;
                return;
            }


            Game.SandV3.GingerbreadHoliday.XULError.String = "";
			LoadSettings(SettingFile, false);
			this.SandV3.GingerbreadHoliday.CurrentTown = 0;
			Game.ActiveScreen = new TownSelectScreen();
		}






		/// <summary>
		/// Cached container shared by OpenContainer and CloseStorageContainer; only one is held at
		/// a time.
		/// </summary>
		private static StorageContainer SandStorageContainer = null;
		/// <summary>
		/// Disposes and forgets the cached container, so the next OpenContainer opens a fresh one;
		/// exceptions while disposing are swallowed.
		/// </summary>
		public void CloseStorageContainer()
		{
			try
			{
				if (SandStorageContainer == null)
				{
					return;
				}
				SandStorageContainer.Dispose();
				SandStorageContainer = null;
			}
			catch
			{
			}
		}
		/// <summary>
		/// Returns null without a connected device and the cached container if one is open;
		/// saveGameName is then ignored. Otherwise it opens the container synchronously by blocking
		/// on the async wait handle.
		/// </summary>
		public static StorageContainer OpenContainer(string saveGameName)
		{
			if (SandStorageDevice == null || !SandStorageDevice.IsConnected)
			{
				return null;
			}
			if (SandStorageContainer != null)
			{
				return SandStorageContainer;
			}

			// Begin the asynchronous operation to open the container.
			IAsyncResult openResult =SandStorageDevice.BeginOpenContainer(saveGameName, null, null);

			// Wait for the WaitHandle to become signaled.
			openResult.AsyncWaitHandle.WaitOne();

			// Call EndOpenContainer to return the opened container.
			SandStorageContainer = SandStorageDevice.EndOpenContainer(openResult);

			// Close the wait handle.
			openResult.AsyncWaitHandle.Close();

			return SandStorageContainer;
		}




		public string StorageContainerName = "GingerbreadHolidaySave";

		public bool FileExists = true;





		/// <summary>
		/// Layout: int version 0, two floats for music and SFX volume, then three zero ints, 24
		/// bytes in all. Always returns 0.
		/// </summary>
		public uint Serialize(BinaryWriter PacketWriter)
		{
			// version identifier
			int Version = 0;
			PacketWriter.Write(Version);
			// settings
			PacketWriter.Write(MusicVolume);
			PacketWriter.Write(SFXVolume);

			// unused var
			int Var = 0;
			PacketWriter.Write(Var);
			PacketWriter.Write(Var);
			PacketWriter.Write(Var);

			return 0;
		}


		/// <summary>
		/// Reads the version, then the two volumes only when the version is 0 or less; the three
		/// trailing ints are left unread. It returns 1 for a newer version with the volumes
		/// unchanged, and 0 otherwise.
		/// </summary>
		public uint Deserialize(BinaryReader PacketReader)
		{
			Game1 Game = Game1.GetGame();

			Game.LoadFileVersion = PacketReader.ReadInt32(); //Version
			if (Game.LoadFileVersion > 0)
			{
				//Unknown version (it's newer than this version of the game)
				return 1;
			}
			// settings
			MusicVolume = PacketReader.ReadSingle();
			SFXVolume = PacketReader.ReadSingle();

			return 0;
		}




		/// <summary>
		/// Static is passed through to SandV3.OpenLoadStream, and the container is closed after
		/// reading. The result of Deserialize is not checked, so true means only that nothing
		/// threw; on an exception the text goes to LastException and false is returned.
		/// </summary>
		public bool LoadSettings(string File, bool Static)
		{
			try
			{
				Stream SettingStream = SandV3.OpenLoadStream(File, Static);
				BinaryReader Reader = new BinaryReader(SettingStream);
				Deserialize(Reader);
				SettingStream.Close();
				CloseStorageContainer();
			}
			catch (Exception E)
			{
				LastException = E.ToString();
				return false;
			}
			return true;
		}
		/// <summary>
		/// Mirrors LoadSettings: Serialize writes to the stream from SandV3.OpenSaveStream, then
		/// the stream and the container are closed.
		/// </summary>
		public bool SaveSettings(string File)
		{
			try
			{
				Stream SettingStream = SandV3.OpenSaveStream(File);
				BinaryWriter Writer = new BinaryWriter(SettingStream);
				Serialize(Writer);
				SettingStream.Close();
				CloseStorageContainer();
			}
			catch (Exception E)
			{
				LastException = E.ToString();
				return false;
			}
			return true;
		}

	}
}
