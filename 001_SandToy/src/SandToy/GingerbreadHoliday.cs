/*
 * Runs the holiday town mode: it loads its textures, registers XUL views, types and variables, and
 * then drives a per-frame Update that branches on Screen. On the Map screen, Update moves an
 * avatar marker with the left stick, keeps it behind barrier segments, and picks the street under
 * it. Choosing a street fades into LoadStreet and OnStartStreet, which load a street file into
 * SandV3 and reset the avatars. During play, Update can record or replay avatar positions through
 * RecordStream and PlaybackStream, which StartRecording and StartPlayback set up with a fixed
 * random seed. Town progress and the town name are saved to and loaded from per-town files, and
 * the name is guarded by TownNameLock because the keyboard callback writes it from another thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PolyLibNetwork;
using Microsoft.Xna.Framework.GamerServices;
using XUL;
using BelleTro;
using System.IO;
using Microsoft.Xna.Framework.Storage;
using System.Threading;


namespace SandToy
{
    public class GingerbreadHoliday : GingerbreadTown
    {
        /// <summary>
        /// Edge flags for the primary player's pad. Each is true only in the Update in which the
        /// button went from released to pressed, and stays unchanged while Update returns early.
        /// </summary>
        public bool NewRShoulder;
        public bool NewLShoulder;

        public bool NewX;
        public bool NewB;
        public bool NewY;
        public bool NewA;
        public bool NewBack;
        public bool NewStart;

        /// <summary>
        /// Map barrier segments, built in the constructor as a connected polyline and tested by
        /// CheckBarrior.
        /// </summary>
        List<MapBarrior> Barriors;

        public enum Screens
        {
            None,
            Menu,
            Map,
            Storage,
            GamePlay,
            AvatarSelect,
            EndGame
        }

        public int MaxArtifacts = 120;
        /// <summary>
        /// Number of completed streets at which the map shows the ending widget and its circling
        /// nutcrackers.
        /// </summary>
        public static int TotalLevels = 14;

        public Texture2D CursorMove;
        public Texture2D Complete;

        /// <summary>
        /// Current mode. Update branches on it, and OnScreenChange or LoadStreet switch it.
        /// </summary>
        public Screens Screen = Screens.Menu;
        public Texture2D CandyTexture;
        public Texture2D NutTexture;
        public Texture2D OrnamentTexture;
        public Texture2D CheckTexture;
        public Texture2D UncheckTexture;
        public Texture2D StarTexture, LockTexture, StarOutlineTexture;
        public Texture2D Darken;
        public Texture2D Purchase;
        public Texture2D Purchase2;
        public Texture2D PurchaseSignIn;
        public Texture2D DebugTexture, GingerbreadMan;
        /// <summary>
        /// Set by the town-name keyboard callback. Update then saves the town once and clears the
        /// flag.
        /// </summary>
        public bool NeedsSave;

        Game1 Game;
        public SandV3 SandV3;
        public GPUParticles GPUParticles;

        GamePadState[] LastTitleGamePad = new GamePadState[4];

        /// <summary>
        /// Builds six map barriers, each starting where the previous one ends, from (190,234) to
        /// (273,470). It then registers the holiday view and widget factories with XUL and
        /// snapshots all four gamepads.
        /// </summary>
        public GingerbreadHoliday(Game1 Game)
        {
            Street = new PlayingStreet(this);
            Barriors = new List<MapBarrior>();
            {
                MapBarrior Barrior = new MapBarrior(new Vector2(190, 234), new Vector2(280, 279));
                Barriors.Add(Barrior);
                Barrior = new MapBarrior(new Vector2(280, 279), new Vector2(248, 313));
                Barriors.Add(Barrior);
                Barrior = new MapBarrior(new Vector2(248, 313), new Vector2(289, 353));
                Barriors.Add(Barrior);
                Barrior = new MapBarrior(new Vector2(289, 353), new Vector2(242, 397));
                Barriors.Add(Barrior);
                Barrior = new MapBarrior(new Vector2(242, 397), new Vector2(279, 441));
                Barriors.Add(Barrior);
                Barrior = new MapBarrior(new Vector2(279, 441), new Vector2(273, 470));
                Barriors.Add(Barrior);
            }


            this.Game = Game;
            Game.XULBase.ViewHandlers.Add("GingerbreadView", new XUL.XULView(Street.GingerbreadView));
            Game.XULBase.CustomTypes.Add("anyimgprofile", XULImageProfile.Factory);
            Game.XULBase.CustomTypes.Add("holidaylevel", XULHolidayLevel.Factory);
            Game.XULBase.CustomTypes.Add("shadowwidget", XULShadowContainerWidget.Factory);
            Game.XULBase.CustomTypes.Add("shadowimg", XULShadowImage.Factory);

            for (int i = 0; i < 4; i++)
            {
                LastTitleGamePad[i] = GamePad.GetState((PlayerIndex)i);
            }
        }

        /// <summary>
        /// Clears the street and restarts the ending animation timer from zero.
        /// </summary>
        public void Clear()
        {
            Street.Clear();
            EndGameCircle = 0;
        }

        public Texture2D ElfTexture;
        public Texture2D ElfHitTexture;
        public Texture2D ElfBlinkTexture;
        public Texture2D BadElfBlinkTexture;
        public Texture2D BadElfTexture;
        public Texture2D BadElf2Texture;
        public Texture2D BadElf2HitTexture;
        public Texture2D BadElf2SleighTexture;
        public Texture2D BadElfHitTexture;
        public Texture2D PresentTexture;
        public Texture2D Nutcracker2Open, Nutcracker1Open;

        /// <summary>
        /// Swaps in the open nutcracker texture for the two nutcracker image names. Any other name
        /// leaves AltImage as it was. The textures are null until LoadContent has run.
        /// </summary>
        public void UpdateAltImage(XULArtifactWidget Artifact)
        {
            switch (Artifact.ImageName)
            {
                case "Holiday/NutCracker2": Artifact.AltImage = Nutcracker2Open; break;
                case "Holiday/NutCracker1": Artifact.AltImage = Nutcracker1Open; break;
            }
        }

        /// <summary>
        /// Loads through the ContentManager owned by SandV3's GPUParticles, so Game.SandV3 must
        /// already exist. The street's own content is loaded last.
        /// </summary>
        public void LoadContent()
        {
            SandV3 = Game.SandV3;
            GPUParticles = SandV3.GPUParticles;
            ContentManager Content = GPUParticles.Content;

            ElfTexture = Content.Load<Texture2D>("Holiday\\Elf");
            ElfHitTexture = Content.Load<Texture2D>("Holiday\\ElfHit");
            ElfBlinkTexture = Content.Load<Texture2D>("Holiday\\ElfBlink");
            BadElfTexture = Content.Load<Texture2D>("Holiday\\BadElf");
            BadElfHitTexture = Content.Load<Texture2D>("Holiday\\BadElfHit");
            BadElfBlinkTexture = Content.Load<Texture2D>("Holiday\\BadElfBlink");
            BadElf2Texture = Content.Load<Texture2D>("Holiday\\BadElf2");
            BadElf2HitTexture = Content.Load<Texture2D>("Holiday\\BadElf2Hit");
            BadElf2SleighTexture = Content.Load<Texture2D>("Holiday\\BadElf2Sleigh");
            PresentTexture = Content.Load<Texture2D>("Holiday\\Present1");
            CursorTextureRed = Content.Load<Texture2D>("XUL\\TargetCursor");
            CursorTextureGreen = Content.Load<Texture2D>("XUL\\TargetCursor2");
            CursorMiniTexture = Content.Load<Texture2D>("Holiday\\Peppermint");
            StarTexture = Content.Load<Texture2D>("Holiday\\Star");
            LockTexture = Content.Load<Texture2D>("Holiday\\Lock");
            StarOutlineTexture = Content.Load<Texture2D>("Holiday\\StarOutline");
            Darken = Content.Load<Texture2D>("Holiday\\Darken");
            Nutcracker2Open = Content.Load<Texture2D>("Holiday\\Nutcracker2Open");
            Nutcracker1Open = Content.Load<Texture2D>("Holiday\\Nutcracker1Open");

            CandyTexture = Content.Load<Texture2D>("Holiday/RequirementCandy");
            CheckTexture = Content.Load<Texture2D>("Holiday/RequirementCheck");
            NutTexture = Content.Load<Texture2D>("Holiday/RequirementNut");
            UncheckTexture = Content.Load<Texture2D>("Holiday/RequirementUncheck");
            OrnamentTexture = Content.Load<Texture2D>("Holiday/RequirementOrnament");
            Complete = Content.Load<Texture2D>("Holiday/en/Complete");
            CursorMove = Content.Load<Texture2D>("XUL/CursorMove");

            Street.LoadContent();
        }

        public XULString XULTownNumber = new XULString();
        public XULString XULError = new XULString();
        public XULString XULTownName = new XULString();
        public XULString XULPoints = new XULString();

        /// <summary>
        /// Publishes the four XUL strings under the names that layouts bind to. It then replaces
        /// every StreetInfo slot, clears state, loads town 0 and subscribes to sign-in changes.
        /// </summary>
        public void Initialize()
        {
            Game.XULBase.Variable.Add("town", XULTownNumber);
            Game.XULBase.Variable.Add("error", XULError);
            Game.XULBase.Variable.Add("TownName", XULTownName);
            Game.XULBase.Variable.Add("points", XULPoints);

            for (int i = 0; i < Streets.Count(); i++)
                Streets[i] = new StreetInfo(this);
            Clear();

            LoadTown(0);

            SignedInGamer.SignedIn += new EventHandler<SignedInEventArgs>(SignedInGamer_SignedIn);
            SignedInGamer.SignedOut += new EventHandler<SignedOutEventArgs>(SignedInGamer_SignedOut);
        }

        /// <summary>
        /// Detaches every artifact's physics body before clearing the physics interface. It then
        /// rebuilds the terrain from the density data.
        /// </summary>
        public void ResetPhysics()
        {
            XULWidget Artifacts = SandV3.GetArtifacts();
            foreach (XULWidget Widget in Artifacts.Widgets)
            {
                XULArtifactWidget Artifact = Widget as XULArtifactWidget;
                if (Artifact != null)
                {
                    Artifact.RemoveBody();
                }
            }

            SandV3.PhysicsInterface.Clear();

            SandV3.ClearTerrain();
            SandV3.GenerateTerrainFromDensity(true);
            
        }

        /// <summary>
        /// Creates a static body, stored as PhysicsInterface.Walls, whose loop fixture encloses x
        /// from -2048 to 2048 and y from WallTop to 2200 in screen units. The corners are converted
        /// with ScreenToBodies and divided by 16.
        /// </summary>
        public void AddWalls()
        {
            FarseerPhysics.Dynamics.World World = SandV3.PhysicsInterface.World;
            FarseerPhysics.Dynamics.Body WallBody = new FarseerPhysics.Dynamics.Body(World);

            SandV3.PhysicsInterface.Walls = WallBody;
            float WallTop = -1050;
            FarseerPhysics.Common.Vertices Vertices = new FarseerPhysics.Common.Vertices(4);
            float WallWidth = 2048;
            float WallBottom = 2200;

            // Street 9 raises the top to -3000 and adds two solid blocks spanning y -2000 to
            // -1050. One spans x -3000 to -335, giving width 2665/BodyScale centered at
            // -1667.5/BodyScale. The other spans x 700 to 3000.
            if (CurrentStreet == 9)
            {
                WallTop = -3000;
                SandV3.PhysicsInterface.MinCorner.Y = -3000;
                FarseerPhysics.Dynamics.Fixture Fixture;
                float a, b, c, d;
                float f;
                f = 1.0f / XULArtifactWidget.BodyScale;
                a = -3000 * f;
                b = -335 * f;
                c = -1050 * f;
                d = -2000 * f;
                Fixture = FarseerPhysics.Factories.FixtureFactory.AttachRectangle(b - a, c - d, 1, new Vector2((b + a) * 0.5f, (c + d) * 0.5f), WallBody);
                Fixture.CollidesWith = FarseerPhysics.Dynamics.Category.All;
                Fixture.CollisionCategories = FarseerPhysics.Dynamics.Category.Cat1;
                a = 700 * f;
                b = 3000 * f;
                c = -1050 * f;
                d = -2000 * f;
                Fixture = FarseerPhysics.Factories.FixtureFactory.AttachRectangle(b - a, c - d, 1, new Vector2((b + a) * 0.5f, (c + d) * 0.5f), WallBody);
            }



            Vertices.Add(XULArtifactWidget.ScreenToBodies(new Vector2(-WallWidth, WallBottom)) / 16);
            Vertices.Add(XULArtifactWidget.ScreenToBodies(new Vector2(WallWidth, WallBottom)) / 16);
            Vertices.Add(XULArtifactWidget.ScreenToBodies(new Vector2(WallWidth, WallTop)) / 16);
            Vertices.Add(XULArtifactWidget.ScreenToBodies(new Vector2(-WallWidth, WallTop)) / 16);
            FarseerPhysics.Factories.FixtureFactory.AttachLoopShape(Vertices, WallBody);
   
            WallBody.CollidesWith = FarseerPhysics.Dynamics.Category.All;
            WallBody.CollisionCategories = FarseerPhysics.Dynamics.Category.Cat1;
            WallBody.BodyType = FarseerPhysics.Dynamics.BodyType.Static;
            WallBody.Position = Vector2.Zero;
            WallBody.IsStatic = true;
        }


        /// <summary>
        /// Streets 14 and 15 count as tutorials. DeleteTown treats street numbers 0 through 15 as
        /// valid.
        /// </summary>
        public bool IsTutorial()
        {
            return CurrentStreet == 14 || CurrentStreet == 15;
        }

        public int GetStreetsCompleted()
        {
            int i = 0;
            foreach (StreetInfo Info in Streets)
            {
                if (Info.IsCompleted)
                    i++;
            }
            return i;
        }


        /// <summary>
        /// A null artifact is ignored. Otherwise the artifact is released from the hand, loses its
        /// physics body and is unlinked from its parent widget.
        /// </summary>
        public void RemoveArtifactFromSim(XULArtifactWidget Artifact)
        {
            if (Artifact == null) return;

            Artifact.IsHeld = false;
            Artifact.JitterFrame = 0;

            Artifact.RemoveBody();

            if (Artifact.Parent != null)
                Artifact.Parent.RemoveChild(Artifact);
        }



        public PlayingStreet Street;
        public int PurchaseOrder = 1;
        /// <summary>
        /// Fixed seed, so present order repeats until OnStartStreet or DeterministicRand replaces
        /// the generator.
        /// </summary>
        public Random RandPresentOrder = new Random(5430);

        public int DemoPurplesOpened;
        public int DemoOrangesOpened;

        /// <summary>
        /// Milliseconds accumulated while the ending is shown. It drives the nutcracker rotation.
        /// </summary>
        int EndGameCircle;

        public Texture2D CursorTextureRed;
        public Texture2D CursorTextureGreen;
        public Texture2D CursorMiniTexture;

        /// <summary>
        /// True while either a recording or a playback stream is open.
        /// </summary>
        public bool UseFixedTimestep()
        {
            if (PlaybackStream != null || RecordStream != null)
                return true;
            return false;
        }

        /// <summary>
        /// Converts the last update's elapsed milliseconds into 60 Hz frames. For example, 16 ms
        /// gives 16 * 60 / 1000 = 0.96.
        /// </summary>
        public float FrameTime()
        {
            return Game.LastUpdateGameTime.ElapsedGameTime.Milliseconds * 60.0f / 1000.0f;
        }


        /// <summary>
        /// Sorts the level widgets on the map each frame. GetClosestStreet returns the first match
        /// in that order.
        /// </summary>
        IComparer<XULWidget> MapComparer = new MapComparer();




        GamePadState LastGamePadState = GamePad.GetState(PlayerIndex.One);


        public BinaryWriter RecordStream;
        public BinaryReader PlaybackStream;

        /// <summary>
        /// Projects source onto the line of target. For source (3,4) and target (2,0), the dot
        /// product is 6 and the squared length is 4, so the result is 1.5 * (2,0) = (3,0). A
        /// zero-length target divides by zero.
        /// </summary>
        static public Vector2 ProjectOnto(Vector2 source, Vector2 target)
        {
            return Vector2.Dot(source, target) / target.LengthSquared() * target;
        }

        /// <summary>
        /// Sign of the 2D cross product of AB and APoint. With A=(0,0) and B=(1,0), Point (0,-1)
        /// gives -1, so true, and (0,1) gives false. Points exactly on the line return false.
        /// </summary>
        bool LeftOf(Vector2 A, Vector2 B, Vector2 Point)
        {
            return (B.X - A.X) * (Point.Y - A.Y) - (B.Y - A.Y) * (Point.X - A.X) < 0;
        }

        /// <summary>
        /// Rotates in place, (x,y) to (-y,x). For example, (1,0) becomes (0,1).
        /// </summary>
        public static void PerpLeft(ref Vector2 V)
        {
            float x = V.Y;
            V.Y = V.X;
            V.X = -x;
        }

        /// <summary>
        /// Rotates in place, (x,y) to (y,-x). For example, (1,0) becomes (0,-1).
        /// </summary>
        public static void PerpRight(ref Vector2 V)
        {
            float x = V.Y;
            V.Y = -V.X;
            V.X = x;
        }

        /// <summary>
        /// Tests every barrier shifted horizontally by XOffset. If the avatar crossed the segment's
        /// line since LastPosition, the avatar is snapped onto the line and nudged 0.1 toward the
        /// side the offset points to.
        /// </summary>
        public void CheckBarrior(float XOffset)
        {
            foreach (MapBarrior Barrior in Barriors)
            {

 
                Vector2 A = Barrior.A;
                Vector2 B = Barrior.B;

                A.X += XOffset;
                B.X += XOffset;

                // Closest point on the infinite line through A and B. The check below limits it to
                // the segment.
                Vector2 ClosestPoint = ProjectOnto(AvatarMapPosition - A, B - A) + A;

                float ab2 = Vector2.DistanceSquared(A, B);
                float abap = Vector2.Dot(ClosestPoint - A, B - A);
                const float Margin = 0.04f;
                // abap runs from 0 at A to ab2 at B. For the first barrier, ab2 = 90² + 45² =
                // 10125, so projections up to 10530 (4% past B) still count. Before A, the margin
                // is an absolute 0.04.
                if (abap < -Margin || abap > ab2 * (1.0f + Margin))
                    continue;



                bool OldState = LeftOf(A, B, LastPosition);
                bool NewState = LeftOf(A, B, AvatarMapPosition);
                if (OldState != NewState)
                {
                    AvatarMapPosition = ClosestPoint;
                    if (XOffset > 0)
                        AvatarMapPosition.X += 0.1f;
                    else
                        AvatarMapPosition.X -= 0.1f;
                }
            }
        }

        /// <summary>
        /// Returns the first len characters: ("Gingerbread", 4) gives "Ging". A zero len or an
        /// empty string gives "", and a shorter string is returned whole. A negative len reaches
        /// Substring and throws.
        /// </summary>
        public static string Left(string s, int len)
        {
            if (len == 0 || s.Length == 0)
            {
                return "";
            }
            if (s.Length <= len)
            {
                return s;
            }
            else
            {
                return s.Substring(0, len);
            }
        }


        /// <summary>
        /// Per-frame driver. Widget visibility updates run on every screen. Fading or an open Guide
        /// stops the frame there. The menu stops after input sampling, the map handles movement and
        /// selection, and gameplay handles recording or playback and then updates the street.
        /// </summary>
        public void Update()
        {
            if (Street.SnowballFightMode)
            {
                // Snowball mode reads points from avatars 0 to 3, so Street.Avatars needs at least
                // four entries.
                XULPoints.String = string.Format("{0}   {1}   {2}   {3} ", Street.Avatars[0].Points, Street.Avatars[1].Points, Street.Avatars[2].Points, Street.Avatars[3].Points);
            }
            else {
                XULWidget WantBubble1 = Game.XULBase.GetWidget("wantpresent1");
                
                if (WantBubble1 != null)
                {
                    // Bubble n shows when more than n-1 presents are wanted. For example,
                    // WantPresents of 2 shows bubbles 1 and 2.
                    WantBubble1.Visible = Street.WantPresents() > 0;
                }

                WantBubble1 = Game.XULBase.GetWidget("wantpresent2");
                if (WantBubble1 != null)
                {
                    WantBubble1.Visible = Street.WantPresents() > 1;
                }

                WantBubble1 = Game.XULBase.GetWidget("wantpresent3");
                if (WantBubble1 != null)
                {
                    WantBubble1.Visible = Street.WantPresents() > 2;
                }
            }

            XULWidget Avatar = Game.XULBase.GetWidget("avatar");
            if (Avatar != null)
            {
                // Centers the widget on the map position, then moves it so that Position.Y plus
                // its height equals AvatarMapPosition.Y. The proximity test in GetClosestStreet
                // uses the same height.
                Avatar.SetCenterPosition(AvatarMapPosition);
                Avatar.Position.Y = AvatarMapPosition.Y - Avatar.Size.Y;
            }

            if (Screen == Screens.Map)
            {
                int CompleteCount = 0;

                foreach (StreetInfo Info in Streets)
                {
                    if (Info.IsCompleted)
                        CompleteCount++;
                }

                XULWidget Ending = Game.XULBase.GetWidget("ending");
                if (Ending != null && CompleteCount >= TotalLevels)
                {
                    EndGameCircle += Game.LastUpdateGameTime.ElapsedGameTime.Milliseconds;
                    Ending.Visible = true;
                    int NutcrackerCount = 6;
                    for (int i = 0; i < NutcrackerCount; i++)
                    {
                        XULWidget Nutcracker = Game.XULBase.GetWidget("gb" + i);
                        if (Nutcracker != null)
                        {
                            Nutcracker.Visible = true;
                            // Six nutcrackers spaced 2*3.14/6 apart rotate once about every 18.8
                            // s, since EndGameCircle/3000 grows by 1 per 3 s. The radius of 30 is
                            // squashed to 12 vertically and shifted 18 down. For i=0 at time 0,
                            // the offset is (30,18).
                            float Angle = i * 2 * 3.14f / (float)NutcrackerCount + EndGameCircle / 3000.0f;
                            float Radius = 180.0f / 6.0f;
                            Vector2 OffsetCenter = new Vector2((float)Math.Cos(Angle) * Radius, (float)Math.Sin(Angle) * Radius);
                            OffsetCenter.Y *= 0.4f;
                            OffsetCenter.X += 0;
                            OffsetCenter.Y += 18;
                            Nutcracker.SetCenterPosition(Ending.GetCenter() + OffsetCenter);
                        }
                    }
                }


                XULWidget Levels = Game.XULBase.GetWidget("levelfiles");
                if (Levels != null)
                {
                    Levels.Widgets.Sort(MapComparer);
                }
            }




            // Nothing below runs while fading or while the system guide is open. That covers
            // saving, button edge detection, map movement and street updates.
            if (Game.IsFading || Guide.IsVisible)
            {
                
                return;
            }

            if (NeedsSave)
            {
                SaveTown();
                NeedsSave = false;
            }

            if (GPUParticles.ParticleProperties.EnableMouse)
            {
                Game.Cursor[0].CursorEnabled = true;
            }


            GamePadState CurrentGamePadState = GamePad.GetState(Game.PrimaryPlayer);

            Vector2 LeftThumbStick = CurrentGamePadState.ThumbSticks.Left;

            // Edge detection against the previous sampled state. LastGamePadState is updated only
            // here, so a button held across an early return registers once when sampling resumes.
            NewRShoulder = CurrentGamePadState.Buttons.RightShoulder == ButtonState.Pressed && LastGamePadState.Buttons.RightShoulder != ButtonState.Pressed;
            NewLShoulder = CurrentGamePadState.Buttons.LeftShoulder == ButtonState.Pressed && LastGamePadState.Buttons.LeftShoulder != ButtonState.Pressed;

            NewX = CurrentGamePadState.Buttons.X == ButtonState.Pressed && LastGamePadState.Buttons.X != ButtonState.Pressed;

            NewB = CurrentGamePadState.Buttons.B == ButtonState.Pressed && LastGamePadState.Buttons.B != ButtonState.Pressed;
            NewY = CurrentGamePadState.Buttons.Y == ButtonState.Pressed && LastGamePadState.Buttons.Y != ButtonState.Pressed;
            NewA = CurrentGamePadState.Buttons.A == ButtonState.Pressed && LastGamePadState.Buttons.A != ButtonState.Pressed;
            NewBack = CurrentGamePadState.Buttons.Back == ButtonState.Pressed && LastGamePadState.Buttons.Back != ButtonState.Pressed;
            NewStart = CurrentGamePadState.Buttons.Start == ButtonState.Pressed && LastGamePadState.Buttons.Start != ButtonState.Pressed;

            LastGamePadState = CurrentGamePadState;

            XULTownNumber.String = CurrentTown + "";

            if (Screen == Screens.Map)
            {
                // TownName is also written from the keyboard callback on another thread, so reads
                // and writes go through this lock.
                lock (TownNameLock)
                {
                    // Copies the name into the bound XUL string only when it differs, reading it
                    // under the same lock the keyboard callback uses.
                    if (XULTownName.String != TownName)
                    {
                        XULTownName.String = TownName;
                    }
                }
            }

            if (Screen == Screens.Menu)
            {


                return;
            }

            if (Screen == Screens.Map)
            {
                // Street under the avatar, or null. It decides the button and lock hints and what
                // the select buttons do.
                XULHolidayLevel Level = GetClosestStreet(AvatarMapPosition);



                XULWidget StreetButton = Game.XULBase.GetWidget("StreetButton");
                if (StreetButton != null)
                {
                    StreetButton.Visible = Level != null && !Level.IsLocked();
                }

                StreetButton = Game.XULBase.GetWidget("Locked");
                if (StreetButton != null)
                {
                    StreetButton.Visible = Level != null && Level.IsLocked();
                }

                XULWidget LoggedIn = Game.XULBase.GetWidget("LoggedIn");
                if (LoggedIn != null)
                {
                    LoggedIn.Visible = Gamer.SignedInGamers[Game.PrimaryPlayer] != null && Gamer.SignedInGamers[Game.PrimaryPlayer].Privileges.AllowPurchaseContent;
                }

                // Back or B leaves the map: title music plays, Screen becomes Menu, and the town
                // select screen appears once the fade ends.
                if (NewBack || NewB)
                {
                    Game.Audio.PlayMusic("MusicTitle");
                    OnScreenChange(Screens.Menu);
                    Game.FadeOut(null, delegate
                    {
                        Game.ActiveScreen = new TownSelectScreen();
                    });
                    return;
                }

                if (NewY)
                {
                    string CurrentName;
                    lock (TownNameLock)
                    {
                        CurrentName = TownName;
                    }
                    try
                    {
                        // The callback runs when the keyboard closes. A null or incomplete result,
                        // a throwing EndShowKeyboardInput, or a cancel all leave the name
                        // unchanged.
                        Guide.BeginShowKeyboardInput(Game.PrimaryPlayer, "Town Name", "What would you like your town to be named?", CurrentName, delegate(IAsyncResult Result)
                        {
                            if (Result == null || !Result.IsCompleted)
                            {
                                return;
                            }

                            string Name = null;
                            try
                            {
                                Name = Guide.EndShowKeyboardInput(Result);

                            }
                            catch { }
                            // EndShowKeyboardInput returns null when the user cancels, and the
                            // stored name is then left unchanged, as it is when the call throws.
                            if (Name == null)
                                return;
                            // Keeps only characters the XUL font can draw, then truncates to 20. A
                            // 25-character name of drawable characters keeps its first 20.
                            string NonNullString = "";
                            foreach (char c in Name)
                            {
                                if (Game1.GetGame().XULBase.Renderer.Font.Characters.Contains(c))
                                {
                                    NonNullString += c;
                                }
                            }

                            lock (TownNameLock)
                            {
                                TownName = Left(NonNullString, 20);
                                NeedsSave = true;
                            }
                            
                        }, null);
                    }
                    catch (Exception Ex)
                    {
                        // Any exception from opening the keyboard is stored rather than thrown.
                        Game.LastException = Ex.ToString();
                    }
                }



                // Movement: the stick's Y is flipped because stick up is positive while map Y
                // grows downward. Movement below a 0.1 magnitude is ignored, and otherwise the
                // avatar moves 1.2 units per axis at full tilt. The position is then clamped to
                // the map rectangle from (77,246) to (590,460).
                LastPosition = AvatarMapPosition;
                LeftThumbStick.Y = -LeftThumbStick.Y;
                Vector2 VelocityScale = new Vector2(1.2f, 1.2f);
                if (LeftThumbStick.LengthSquared() > 0.1f * 0.1f)
                    AvatarMapPosition += LeftThumbStick * VelocityScale;

                AvatarMapPosition = Vector2.Clamp(AvatarMapPosition, new Vector2(77, 246), new Vector2(590, 460));

                // Each barrier is tested at two horizontal offsets, 13 left and 10 right, so a
                // crossing is caught on either copy of the line.
                CheckBarrior(-13);
                CheckBarrior(10);

                // Vertical divider at x=244. Starting at or right of 249, the avatar cannot pass
                // left of 249. Starting at or left of 239, it cannot pass right of 239. Within the
                // band it moves freely.
                float BarriorHackOffset = 5;
                float BarriorHackLeft = 244 + BarriorHackOffset;
                float BarriorHackRight = 244 - BarriorHackOffset;
                if (LastPosition.X >= BarriorHackLeft && AvatarMapPosition.X < BarriorHackLeft)
                    AvatarMapPosition.X = BarriorHackLeft;
                if (LastPosition.X <= BarriorHackRight && AvatarMapPosition.X > BarriorHackRight)
                    AvatarMapPosition.X = BarriorHackRight;

                for (int i = 0; i < 4; i++)
                {
                    Game.Cursor[i].CursorEnabled = false;
                }

                // X, A or Start on a locked street opens the marketplace, and failures are
                // ignored. On an unlocked street, the game fades and then loads and starts the
                // street.
                if ((NewX || NewA || NewStart) && Level != null)
                {
                    if (Level.IsLocked())
                    {

                        try
                        {
                            Guide.ShowMarketplace(Game.PrimaryPlayer);
                        }
                        catch { }
                        
                    }
                    else
                    {
                        Vector2 LevelCenter = Level.GetCenter();
                        // Stores the chosen level's center as the map position to return to.
                        LastMapPosition = LevelCenter;
                        Game.FadeOut(null, delegate
                        {
                            CurrentStreet = Level.StreetNumber;
                            LoadStreet(Level.StreetNumber);
                            // The avatars start on the left edge when the map avatar stood left of
                            // the level center. When the delegate runs it reads the NewX and
                            // NewStart fields: X replays a recording and Start records one, each
                            // only if Game.AllowPlayback. Both run after OnStartStreet, so their
                            // fixed seeds replace its generators.
                            OnStartStreet(Level.StreetNumber, AvatarMapPosition.X < LevelCenter.X);
                            if (NewX && Game.AllowPlayback)
                            {
                                StartPlayback();
                            }
                            if (NewStart && Game.AllowPlayback)
                            {
                                StartRecording();
                            }
                        });
                    }
                }

                return;
            }

            
            
            // Playback consumes one Game.Rand value to keep the sequence aligned with the
            // recording. It skips the recorded int and overwrites each avatar's position and
            // velocity. A read failure, such as the end of the stream, is swallowed, and the
            // avatars are then left to the simulation.
            if (PlaybackStream != null)
            {
                try
                {
                    Game.Rand.Next();

                    PlaybackStream.ReadInt32();

                    foreach (GingerbreadAvatar StreetAvatar in Street.Avatars)
                    {
                        NetworkSync.DeserializeVector3(ref StreetAvatar.Position, PlaybackStream);
                        NetworkSync.DeserializeVector3(ref StreetAvatar.Velocity, PlaybackStream);
                    }
                }
                catch
                {
                }
            }
            // Per-frame record layout: one Game.Rand int, then position and velocity for each
            // avatar in order. The playback block above reads the same layout.
            if (RecordStream != null)
            {
                try
                {
                    RecordStream.Write(Game.Rand.Next());

                    foreach (GingerbreadAvatar StreetAvatar in Street.Avatars)
                    {
                        NetworkSync.SerializeVector3(ref StreetAvatar.Position, RecordStream);
                        NetworkSync.SerializeVector3(ref StreetAvatar.Velocity, RecordStream);
                    }
                }
                catch
                {
                }
            }
            
            

            SandV3.WorldCursor.ResetNewParticles();
            if (Screen == Screens.GamePlay || Screen == Screens.AvatarSelect)
            {
                // Update street
                Street.Update();
            }
        }

        

        /// <summary>
        /// Scans the visible holiday levels under "levelfiles" in their sorted order. The target
        /// point is the level's horizontal center at its bottom edge, raised by the avatar's
        /// height. A level matches when the avatar is within 15 vertically and within half the
        /// level's width overall.
        /// </summary>
        private XULHolidayLevel GetClosestStreet(Vector2 AvatarMapPosition)
        {
            XULWidget AvatarWidget = Game.XULBase.GetWidget("avatar");
            XULWidget Levels = Game.XULBase.GetWidget("levelfiles");
            if (Levels == null)
                return null;
            foreach (XULWidget Widget in Levels.Widgets)
            {
                if (Widget.Visible == false)
                    continue;
                XULHolidayLevel Level = Widget as XULHolidayLevel;
                if (Level != null)
                {
                    Vector2 LevelCenter = Level.GetCenter();
                    LevelCenter.Y = Level.Position.Y + Level.Size.Y;
                    if (AvatarWidget != null)
                        LevelCenter.Y -= AvatarWidget.Size.Y;
                    // For example, a level at (300,380) with size (60,40) and an avatar 20 high
                    // gives the target (330,400). Map position (320,395) is 5 off vertically and
                    // about 11.2 away in total, which is under 30, so it matches.
                    if (MathHelper.Distance(LevelCenter.Y, AvatarMapPosition.Y) < 15 &&
                        Vector2.Distance(LevelCenter, AvatarMapPosition) < Level.Size.X / 2.0f)
                    {
                        return Level;
                    }
                }
            }

            return null;
        }







        /// <summary>
        /// Gives each subsystem a fresh unseeded generator. In trial mode the present order uses a
        /// fixed seed, and otherwise it shares the SandV3 generator. Completion state is captured
        /// after Street.Start, and avatars are reset, placed and clamped before the scroll is
        /// computed.
        /// </summary>
        public void OnStartStreet(int StreetNumber, bool CameFromLeft)
        {
            SandV3.Rand = new Random();
            if (Guide.IsTrialMode)
                RandPresentOrder = new Random(15663541);
            else
                RandPresentOrder = SandV3.Rand;
            SandV3.GPUParticles.Rand = new Random();
            Game.Rand = new Random();
            Street.Start();

            Street.PreviouslyCompleted = Street.IsCompleted();

            Street.CameFromLeft = CameFromLeft;
            SandV3.Paused = false;
            foreach (GingerbreadAvatar Avatar in Street.Avatars)
            {
                Avatar.Reset();
                if (CameFromLeft)
                {
                    // Coming from the left, player 0 starts at x=-1700 and each further player 90
                    // to the right, so player 3 starts at -1430.
                    Avatar.Position.X = -1700 + (int)Avatar.PlayerIndex * 90;
                }
                Avatar.ClampScroll();
            }
            Street.CalculateScroll();
        }


        /// <summary>
        /// Event 16 reloads the static layout of the current street but restores LastSaveFile, so
        /// later saves still go to the player's street file. Ids 1 and 2 and all others do nothing.
        /// </summary>
        public void GingerbreadEvent(int Id, string Data)
        {
            switch (Id)
            {
                case 16:
                    string SaveFile = Game.SandV3.LastSaveFile;
                    Game.SandV3.Load("StaticLevels\\" + CurrentStreet + ".st", true);
                    Game.SandV3.LastSaveFile = SaveFile;
                    break;
                case 1:
                    break;
                case 2:
                    break;
            }




        }

        /// <summary>
        /// Entering GamePlay drops every avatar at y=-800, x=1600 plus 5 per player index.
        /// LoadStreet sets Screen directly and so skips this placement.
        /// </summary>
        public void OnScreenChange(Screens NewScreenMode)
        {
            Screen = NewScreenMode;
            switch (Screen)
            {
                case Screens.GamePlay:
                    {
                        foreach (GingerbreadAvatar Avatar in Street.Avatars)
                        {
                            Avatar.Position = new Vector3(1600 + (int)Avatar.PlayerIndex * 5, -800, 0);
                        }
                        break;
                    }
            }
        }

        /// <summary>
        /// The signed-in gamer's avatar fills the slot matching their PlayerIndex. On the avatar
        /// select screen it becomes active but not ready.
        /// </summary>
        void SignedInGamer_SignedIn(object sender, SignedInEventArgs e)
        {
            Street.Avatars[(int)e.Gamer.PlayerIndex].LoadAvatar(e.Gamer);
            Street.Avatars[(int)e.Gamer.PlayerIndex].PlayAnimation(Avatar.AnimationType.Jump);

            if (Screen == Screens.AvatarSelect)
            {
                Street.Avatars[(int)e.Gamer.PlayerIndex].Ready = false;
                Street.Avatars[(int)e.Gamer.PlayerIndex].Active = true;
            }
        }

        /// <summary>
        /// A signed-out slot gets a random avatar and becomes inactive on the avatar select screen.
        /// </summary>
        void SignedInGamer_SignedOut(object sender, SignedOutEventArgs e)
        {
            Street.Avatars[(int)e.Gamer.PlayerIndex].LoadRandomAvatar();

            if (Screen == Screens.AvatarSelect)
            {
                Street.Avatars[(int)e.Gamer.PlayerIndex].Ready = false;
                Street.Avatars[(int)e.Gamer.PlayerIndex].Active = false;
            }
        }


        /// <summary>
        /// For example, town 3 gives "T3.twn".
        /// </summary>
        string GetTownFileString(int TownNumber)
        {
            return "T" + TownNumber + ".twn";
        }

        /// <summary>
        /// Writes the whole town through Serialize and returns true. On any failure, the error text
        /// is stored, the title screen shows a storage error, the stream is closed if possible, and
        /// the method returns false.
        /// </summary>
        public bool SaveTown()
        {

            Stream stream = null;
            string TownFileString = null;

            try
            {
                TownFileString = GetTownFileString(CurrentTown);
                stream = SandV3.OpenSaveStream(TownFileString);
                BinaryWriter writer = new BinaryWriter(stream);
                Serialize(writer);
                stream.Close();
                return true;
            }
            catch (Exception ex)
            {
                Game1.GetGame().LastException = ex.ToString();

                Game.ActiveScreen = new TitleScreen("Storage Device Error");


                try
                {
                    if (stream != null)
                        stream.Close();
                    stream.Dispose();
                }
                catch
                {

                }

            }

            return false;

        }

        /// <summary>
        /// Deletes the town file and the level and image files of streets 0 to 15. If opening the
        /// container fails, nothing is deleted. CurrentTown is switched first because GetStreetFile
        /// and GetStreetImage build names from it.
        /// </summary>
        public void DeleteTown(int TownNumber)
        {
            string TownFileString = GetTownFileString(TownNumber);
            StorageContainer StorageContainer = null;
            try
            {
                StorageContainer = Game1.OpenContainer(Game1.GetGame().StorageContainerName);
            }
            catch
            {
                return;
            }

            try
            {
                StorageContainer.DeleteFile(TownFileString);
            }
            catch
            {

            }

            CurrentTown = TownNumber;

            for (int i = 0; i <= 15; i++)
            {
                try
                {
                    // Both deletes share one try, so if the .st delete throws, that street's .png
                    // is not attempted.
                    StorageContainer.DeleteFile(GetStreetFile(i));
                    StorageContainer.DeleteFile(GetStreetImage(i));
                }
                catch
                {

                }
            }



            Game.CloseStorageContainer();
        }


        public bool IsNewTown;
        /// <summary>
        /// Clears the street and every StreetInfo before reading, so a failed load leaves a cleared
        /// town. On success the loaded name is published to XUL. On failure the town is named "New
        /// Town", IsNewTown is set and false is returned.
        /// </summary>
        public bool LoadTown(int TownNumber)
        {
            Street.Clear();

            foreach (StreetInfo Info in Streets)
            {
                Info.Clear();
            }

            Stream stream = null;
            try
            {
                IsNewTown = false;
                string TownFileString = GetTownFileString(TownNumber);
                stream = SandV3.OpenLoadStream(TownFileString);
                BinaryReader reader = new BinaryReader(stream);
                Deserialize(reader);
                stream.Close();

                lock (TownNameLock)
                {
                    XULTownName.String = TownName;
                }
                return true;

            }
            catch (Exception ex)
            {
                Game1.GetGame().LastException = ex.ToString();
                if (stream != null) stream.Close();

                SetTownName("New Town");
                IsNewTown = true;

                return false;
            }

            
        }

        /// <summary>
        /// Updates the stored name and its XUL binding together under TownNameLock.
        /// </summary>
        public void SetTownName(string NewName)
        {

            lock (TownNameLock)
            {
                TownName = NewName;
                XULTownName.String = NewName;
            }
        }

        /// <summary>
        /// For example, town 3, street 7 gives "T3_7.st". StartPlayback and StartRecording append
        /// ".rec" to it.
        /// </summary>
        public string GetStreetFile(int StreetNumber)
        {
            return "T" + CurrentTown + "_" + StreetNumber + ".st";
        }

        public string GetStreetImage(int StreetNumber)
        {
            return "T" + CurrentTown + "_" + StreetNumber + ".png";
        }


        public void Reset()
        {


        }

        /// <summary>
        /// Switches to the gameplay screen and loads the player's copy of the street. The built-in
        /// StaticLevels copy is loaded only when no player file exists. Either failure shows the
        /// storage error screen.
        /// </summary>
        public void LoadStreet(int LevelNumber)
        {
            Reset();
            Game1.GetGame().Audio.PlayMusic("MusicS" + LevelNumber);
            Screen = Screens.GamePlay;
            Game.ActiveScreen = new GamePlayScreen();
            for (int i = 0; i < 4; i++)
            {
                Game.Cursor[i].CursorEnabled = false;
            }
            string StreetFile = GetStreetFile(LevelNumber);
            Street.Reset();
            try
            {
                if (!Game.SandV3.Load(StreetFile))
                {
                    // A player file that exists but fails to load is an error rather than a reason
                    // to fall back.
                    if (Game.FileExists)
                    {
                        throw new Exception("StorageError");
                    }
                    if (!Game.SandV3.Load("StaticLevels\\" + LevelNumber + ".st", true))
                    {
                        throw new Exception("StorageError");
                    }
                }
            }
            catch (Exception Ex)
            {
                Game.LastException = Ex.ToString();
                Game.ActiveScreen = new TitleScreen("Storage Device Error");
            }

            // Set even after a static load, so saves always target the player's street file.
            Game.SandV3.LastSaveFile = StreetFile;
            GPUParticles.Scroll.Y = -710;
        }


        /// <summary>
        /// Opens the street's .rec file and keeps the reader open as PlaybackStream. The header is
        /// read in write order: four active flags, the SandV3 state, then the four avatar
        /// positions, after the deterministic seed and Street.Start. Any failure closes both
        /// streams.
        /// </summary>
        public void StartPlayback()
        {
            try
            {
                Streets[CurrentStreet].WantsPresents = 3;
                string StreetFile = GetStreetFile(CurrentStreet);
                StreetFile += ".rec";
                Stream stream = SandV3.OpenLoadStream(StreetFile);
                BinaryReader reader = new BinaryReader(stream);
                PlaybackStream = reader;
                SandV3.ClearAll();

                Street.Avatars[0].Active = reader.ReadBoolean();
                Street.Avatars[1].Active = reader.ReadBoolean();
                Street.Avatars[2].Active = reader.ReadBoolean();
                Street.Avatars[3].Active = reader.ReadBoolean();

                SandV3.Deserialize(reader);

                Streets[CurrentStreet].WasCompleted = false;
                Streets[CurrentStreet].IsCompleted = false;

                DeterministicRand();
                Street.Start();

                for (int i = 0; i < 4; i++)
                {
                    Street.Avatars[i].HasArtifact = null;
                    NetworkSync.DeserializeVector3(ref Street.Avatars[i].Position, reader);
                }
            }
            catch
            {
                // A recording that cannot be read is not played.
                StopRecordingPlayback();
            }

        }

        /// <summary>
        /// Writes the same header that StartPlayback reads and keeps the writer as RecordStream.
        /// The world is serialized to "temp", cleared and reloaded from it, so the live simulation
        /// starts from exactly the state playback rebuilds. Failures are swallowed.
        /// </summary>
        public void StartRecording()
        {
            try
            {
                Streets[CurrentStreet].WantsPresents = 3;
                string StreetFile = GetStreetFile(CurrentStreet);
                StreetFile += ".rec";
                Stream stream = SandV3.OpenSaveStream(StreetFile);
                BinaryWriter writer = new BinaryWriter(stream);
                RecordStream = writer;
                writer.Write(Street.Avatars[0].Active);
                writer.Write(Street.Avatars[1].Active);
                writer.Write(Street.Avatars[2].Active);
                writer.Write(Street.Avatars[3].Active);

                SandV3.Serialize(writer);

                Stream stream2 = SandV3.OpenSaveStream("temp");
                BinaryWriter writer2 = new BinaryWriter(stream2);
                SandV3.Serialize(writer2);
                stream2.Close();

                SandV3.ClearAll();
                stream2 = SandV3.OpenLoadStream("temp");
                BinaryReader reader2 = new BinaryReader(stream2);
                SandV3.Deserialize(reader2);
                stream2.Close();

                Streets[CurrentStreet].WasCompleted = false;
                Streets[CurrentStreet].IsCompleted = false;

                DeterministicRand();
                Street.Start();

                for (int i = 0; i < 4; i++)
                {
                    Street.Avatars[i].HasArtifact = null;
                    NetworkSync.SerializeVector3(ref Street.Avatars[i].Position, writer);
                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// SandV3 and GPUParticles share one generator. The present order and Game.Rand get
        /// separate generators with the same seed.
        /// </summary>
        public void DeterministicRand()
        {
            int Seed = 125251;
            SandV3.Rand = new Random(Seed);
            RandPresentOrder = new Random(Seed);
            SandV3.GPUParticles.Rand = SandV3.Rand;
            Game1.GetGame().Rand = new Random(Seed);
        }

        /// <summary>
        /// Closes and clears whichever of the playback and record streams is open, ignoring errors
        /// from each.
        /// </summary>
        public void StopRecordingPlayback()
        {
            if (PlaybackStream != null)
            {
                try
                {
                    PlaybackStream.Close();
                    PlaybackStream.Dispose();
                    PlaybackStream = null;
                }
                catch
                {

                }
            }
            if (RecordStream != null)
            {
                try
                {
                    RecordStream.Close();
                    RecordStream.Dispose();
                    RecordStream = null;
                }
                catch
                {

                }
            }
        }
    }
}
