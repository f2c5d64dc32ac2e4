/*
 * Runs a sandbox world that combines GPU particles, physics bodies and two collections of artifact
 * widgets, fountains and ordinary artifacts. Update drives each frame: it redraws the density grid
 * from the artifacts, steps the particles, applies cursor input, moves and prunes artifacts,
 * rebuilds static terrain bodies from the density copy every tenth frame, and steps physics.
 * Presents are opened through seeded random tables that spawn named artifacts through
 * ParticleProperties. Save and Load write and read a versioned binary layout of particles,
 * fountains, artifacts and street goals; Load clears everything first and rebuilds terrain
 * afterwards. Drawing stacks parallax backgrounds, then fountains, particles and artifacts, in
 * that order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework.Net;
using System.IO;
using XUL;
using FarseerPhysics.Factories;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Controllers;
using System.Threading;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;

namespace SandToy
{
    public class SandV3 : SandBase
    {
        /// <summary>
        /// Horizontal offset added to the far background layer's position in BackgroundView,
        /// alongside the term of minus 9 times LastMapPosition.X.
        /// </summary>
        public float BGOffset = 3300;
        public Color BackgroundColor = Color.White;
        /// <summary>
        /// Captured once when the object is built; Draw, Update, Load and Clear fetch
        /// Game1.GetGame() again into locals instead of using this field.
        /// </summary>
        private Game1 Game = Game1.GetGame();

        #region Fields

        public GingerbreadHoliday GingerbreadHoliday;
        public Texture2D SkyImage;
        public Texture2D BackgroundImage;
        public Texture2D MidgroundImage;
        public Texture2D ForegroundImage;
        public Texture2D ForegroundRiverImage;
        GraphicsDevice GraphicsDevice;
        /// <summary>
        /// Deletion queue: artifacts are added here while collections are being enumerated and are
        /// deleted afterwards in UpdateArtifactPositions, which then empties the list; Clear also
        /// empties it.
        /// </summary>
        public List<XULArtifactWidget> ArtifactsToRemove = new List<XULArtifactWidget>();
        public string LastArtifactType = "Artifacts/Pedestal5.xml";
        public string LastSaveFile = "2.sav";
        /// <summary>
        /// Advanced once per unpaused Update and reset to zero by Clear; it drives the ten-frame
        /// terrain schedule, the retouch windows, jitter decay and highlight pulsing.
        /// </summary>
        public int FrameNumber;
        bool DebugTerrain;
        /// <summary>
        /// Fountain and artifact containers, created once in the constructor and returned by
        /// GetFountains and GetArtifacts; ClearAll empties them, while Clear leaves their widgets
        /// in place.
        /// </summary>
        XULArtifactWidget Fountains;
        XULArtifactWidget Artifacts;


        public PhysicsInterface PhysicsInterface;

        /// <summary>
        /// Per-player cursor slots indexed by the player byte from game packets; Clear replaces the
        /// array with 256 empty slots, and CursorAction fills a slot the first time its player
        /// sends a packet.
        /// </summary>
        public SCursor[] Cursor;
        public SCursor WorldCursor = new SCursor(0);

        AutoResetEvent DoStep = new AutoResetEvent(false);

        /// <summary>
        /// Static terrain body for each of the 64 by 64 density cells, indexed [x, y]; a null entry
        /// means the cell currently has no body.
        /// </summary>
        public BodyProxy[,] SolidParticleBodies;
        public GPUParticles GPUParticles;
        Texture2D TerrainDebugImage;
        /// <summary>
        /// Counts BackgroundView calls since the last Update, which resets it to zero; on the
        /// avatar select screen each call uses it to pick a different horizontal view column.
        /// </summary>
        int ViewEncounter;

        #endregion

        /// <summary>
        /// Best comes back as a squared distance, so it is compared with MaxDistance squared: with
        /// MaxDistance 10, a nearest widget at squared distance 120 yields null while one at 81 is
        /// returned. Rock is also null when the nearest widget is not an ArtifactRock, or when
        /// nothing qualified and Best stayed at positive infinity.
        /// </summary>
        public void FindClosestArtifactRock(Vector2 Position, ref float Best, ref ArtifactRock Rock,
                                           bool FindStatic, float MaxDistance, int IgnorePlayer)
        {
            XULArtifactWidget Artifact = null;

            FindClosestArtifact(Position, ref Best, ref Artifact, FindStatic, IgnorePlayer);

            if (Best > MaxDistance * MaxDistance)
            {
                Rock = null;
            }
            else
            {
                Rock = Artifact as ArtifactRock;
            }
        }

        /// <summary>
        /// Linear search over fountains (only while EditFountains is set) and then artifacts,
        /// keeping the widget with the smallest squared distance to Position. Best is reset on
        /// entry, so the caller's value is ignored, but Artifact is not: if no widget qualifies,
        /// Artifact keeps whatever the caller passed in and Best stays at positive infinity.
        /// </summary>
        public void FindClosestArtifact(Vector2 Position, ref float Best, ref XULArtifactWidget Artifact,
                                        bool FindStatic, int IgnorePlayer)
        {
            FindStatic = true;
            Best = float.PositiveInfinity;
            XULWidget Artifacts = Game.SandV3.GetArtifacts();
            XULWidget Fountains = Game.SandV3.GetFountains();

            if (Fountains != null && GPUParticles.ParticleProperties.EditFountains)
            {
                foreach (XULArtifactWidget Widget in Fountains.Widgets)
                {
                    ArtifactRock Rock = Widget as ArtifactRock;

                    if (Rock != null)
                    {
                        if (Rock.IsStatic && !FindStatic)
                        {
                            continue;
                        }

                        // A fountain rock last touched by IgnorePlayer is passed over for 20
                        // frames; for example, touched at frame 100, it is skipped through frame
                        // 119 and can be found again at frame 120.
                        if (Rock.Lastplayer == IgnorePlayer &&
                            FrameNumber - Rock.LastTouchedFrame < 20)
                        {
                            continue;
                        }
                    }

                    if (Widget.IsHeld)
                    {
                        continue;
                    }

                    // Squared distance avoids a square root; the strict comparison means that on a
                    // tie the earlier widget wins, so a fountain beats an equally close artifact.
                    float Distance = Vector2.DistanceSquared(Widget.Position, Position);

                    if (Distance < Best)
                    {
                        Artifact = Widget;
                        Best = Distance;
                    }
                }
            }
            
            if (Artifacts == null)
            {
                return;
            }

            foreach (XULArtifactWidget Widget in Artifacts.Widgets)
            {
                ArtifactRock Rock = Widget as ArtifactRock;

                if (Rock != null)
                {
                    if (Rock.IsStatic && !FindStatic)
                    {
                        continue;
                    }

                    // Unlike the fountain loop, the retouch window here comes from
                    // ParticleProperties.RetouchFrames rather than a fixed 20 frames.
                    if (Rock.Lastplayer == IgnorePlayer &&
                        FrameNumber - Rock.LastTouchedFrame < GPUParticles.ParticleProperties.RetouchFrames)
                    {
                        continue;
                    }
                }

                // Held widgets are never candidates, whatever their type.
                if (Widget.IsHeld)
                {
                    continue;
                }

                float Distance = Vector2.DistanceSquared(Widget.Position, Position);

                if (Distance < Best)
                {
                    Artifact = Widget;
                    Best = Distance;
                }

            }
        }

        /// <summary>
        /// Maps a present artifact's image name to the numeric present type used by the seeded
        /// OpenPresent overload: Holiday/Present1 through Holiday/Present8 give 1 to 8, and any
        /// other image name gives 0.
        /// </summary>
        public int GetPresentType(XULArtifactWidget Artifact)
        {
            int Type = 0;

            switch(Artifact.ImageName)
            {
                    case "Holiday/Present1":
                        Type = 1;
                        break;
                        
                    case "Holiday/Present2":
                        Type = 2;
                        break;

                    case "Holiday/Present3":
                        Type = 3;
                        break;

                    case "Holiday/Present4":
                        Type = 4;
                        break;

                    case "Holiday/Present5":
                        Type = 5;
                        break;

                    case "Holiday/Present6":
                        Type = 6;
                        break;

                    case "Holiday/Present7":
                        Type = 7;
                        break;

                    case "Holiday/Present8":
                        Type = 8;
                        break;
                
            }
 
           return Type;
        }

        public Vector2 MouseToScreen(Vector2 Position)
        {
            return GPUParticles.XULMouseToGame(Position);
        }


        #region MySandbox

        /// <summary>
        /// Type 0 returns a random value from Rand, type 1 returns a checksum of the full
        /// serialized state, and any other type returns 1.
        /// </summary>
        public override uint GetHash(byte Type)
        {
            switch (Type)
            {
                case 0:
                    return (uint)Rand.Next();
                case 1:
                    {
                        // The world is serialized into the packet writer's in-memory stream, which
                        // is then rewound, and every byte is added to an unsigned sum that wraps
                        // on overflow. For example, the leading version integer 5 is written
                        // little-endian as bytes 5, 0, 0, 0 and adds 5 to Code. Any change to the
                        // layout written by Serialize changes this value.
                        PacketWriter MD5_Pass = new PacketWriter();
                        Serialize(MD5_Pass);
                        MD5_Pass.Position = 0;
                        uint Code = 0;

                        while (true)
                        {
                            int data = MD5_Pass.BaseStream.ReadByte();
                            if (data == -1)
                                break;
                            Code += (uint)data;
                        }

                        MD5_Pass.Close();
                        return Code;
                    }
                default:
                    return 1;
            }
        }

        public XULWidget LoadIntoWidget(string WidgetName, string File)
        {
            return null;
        }

        #endregion

        #region Fountain Artifacts

        /// <summary>
        /// Each component is uniform in [-Power, Power): with Power 5 and NextDouble 0.25, the
        /// component is 0.25 * 10 - 5 = -2.5. The two components are drawn independently, so the
        /// results fill a square rather than a circle.
        /// </summary>
        private Vector2 RandomVelocity(float Power)
        {
            float XVel = (float)Rand.NextDouble() * Power * 2 - Power;
            float YVel = (float)Rand.NextDouble() * Power * 2 - Power;

            return new Vector2(XVel, YVel);
        }

        #endregion

        /// <summary>
        /// Reaction tables are initialised in ParticleProperties before GPUParticles.SetReactions
        /// is called, so the GPU side receives the freshly built tables.
        /// </summary>
        private void SetReactions()
        {
            GPUParticles.ParticleProperties.InitializeReactions();
            GPUParticles.SetReactions();
        }

        /// <summary>
        /// Order matters here: GPUParticles must exist before SetReactions, and PhysicsInterface
        /// before Clear, because Clear calls both PhysicsInterface.Clear and GPUParticles.Clear.
        /// </summary>
        public SandV3(ContentManager C, GraphicsDevice GraphicsDevice)
        {
            Content = C;

            this.GraphicsDevice = GraphicsDevice;

            GPUParticles = new GPUParticles(Content, GraphicsDevice);

            SetReactions();

            PhysicsInterface = new PhysicsInterface();

            Clear();


            GingerbreadHoliday = new GingerbreadHoliday(Game);

            // The handler is added to the XUL event table under the gingerbread key, so XUL events
            // with that name reach GingerbreadHoliday.GingerbreadEvent.
            Game.XULBase.EventHandlers.Add("gingerbread", GingerbreadHoliday.GingerbreadEvent);


            // Both containers share the game's XUL base; the rest of this class reaches them
            // through GetFountains and GetArtifacts.
            Fountains = new XULArtifactWidget();
            Fountains.Base = Game.XULBase;

            Artifacts = new XULArtifactWidget();
            Artifacts.Base = Game.XULBase;
        }

        /// <summary>
        /// Runs after construction: it prepares particle vertices and images, sets gravity to -90
        /// and the walls to 2048, then selects the starting background through the same path XUL
        /// event 1 uses.
        /// </summary>
        public void LoadContent()
        {
            GPUParticles.InitializeVertices();

            GPUParticles.InitializeParticleImages();
            GPUParticles.SetParameter("Gravity", -90.0f);
            GPUParticles.SetWalls(2048);

            HandleXULEvent(1, "Winter Wonderland");
            GingerbreadHoliday.LoadContent();
        }

        public void Initialize()
        {
            GingerbreadHoliday.Initialize();
        }

        #region Cursor

        /// <summary>
        /// The first packet byte picks the cursor slot. The bounds check compares it with the array
        /// length, and with the 256 slots Clear allocates it admits every byte value. A missing
        /// slot is created on demand before the rest of the packet goes to that cursor.
        /// </summary>
        public override bool CursorAction(BinaryReader Reader)
        {
            byte PlayerId = Reader.ReadByte();

            if (PlayerId >= Cursor.Count())
            {
                throw new Exception("Invalid Player");
            }

            if (Cursor[PlayerId] == null)
            {
                Cursor[PlayerId] = new SCursor(PlayerId);
            }

            Cursor[PlayerId].ProcessGamePacket(Reader);

            return true;
        }

        #endregion

        #region Backgrounds

        /// <summary>
        /// Only the far background comes from the specification; the foreground, river foreground,
        /// sky and midground are always loaded from fixed holiday textures. A null specification
        /// leaves every image and the background color unchanged.
        /// </summary>
        public void SetBackground(BackgroundSpecification Background)
        {
            if (Background == null)
            {
                return;
            }

            BackgroundImage = Content.Load<Texture2D>(Background.Image);
            ForegroundImage = Content.Load<Texture2D>(@"Holiday\WinterWonderlandBottom");
            ForegroundRiverImage = Content.Load<Texture2D>(@"Holiday\RiverBottom");
            SkyImage = Content.Load<Texture2D>(@"Holiday\WinterWonderlandSky");
            MidgroundImage = Content.Load<Texture2D>(@"Holiday\WinterWonderlandMid");

            BackgroundColor = Background.BackColor;
        }

        #endregion

        #region Body Code

        public void RemoveBody(BodyProxy Body)
        {
            PhysicsInterface.RemoveBody(Body);
        }

        #endregion

        #region Present Opening

        /// <summary>
        /// Spawns Count copies of one artifact type at the present's position. NextPosition, and on
        /// street 13 also a NextScale of 1.6, is set again before every CreateArtifact call, so
        /// each spawned artifact sees those values.
        /// </summary>
        public void OpenPresent(Vector2 PresentPosition, int Count, string ArtifactType)
        {
            for (int i = 0; i < Count; i++)
            {
                if (GingerbreadHoliday.CurrentStreet == 13)
                {
                    GPUParticles.ParticleProperties.NextScale = 1.6f;
                }

                GPUParticles.ParticleProperties.NextPosition = PresentPosition;
                GPUParticles.ParticleProperties.CreateArtifact(ArtifactType);
            }
        }

        /// <summary>
        /// Chooses a present's contents deterministically from Seed, so the same seed and game
        /// state always produce the same artifacts. Each present type has its own weighted table
        /// built from Generator.Next; for example, type 1 draws Next(9), and 1, 2 and 3 all lead to
        /// gumdrops, which gives them a 3 in 9 chance.
        /// </summary>
        public void OpenPresent(Vector2 PresentPosition, int PresentType, int Seed)
        {
            Random Generator = new Random(Seed);

            // IcingNotFound counts consecutive openings made while the street reports zero icing
            // bags, and resets as soon as a bag is reported. This runs on every call, including
            // nested presents opened from type 4.
            if (GingerbreadHoliday.Street.IcingBagCount == 0)
            {
                GingerbreadHoliday.Street.IcingNotFound++;
            }
            else
            {
                GingerbreadHoliday.Street.IcingNotFound = 0;
            }

            // The common present can be swapped for a single white icing bag. LocalPlayers is
            // ActivePlayers minus IcingBagCount, plus one on street 14: with 2 active players and
            // 1 bag it is 1, so the swap is considered; with 2 players and 2 bags it is 0, and the
            // swap is skipped.
            if (PresentType == GingerbreadHoliday.Street.CommonPresentName)
            {
                int LocalPlayers = GingerbreadHoliday.ActivePlayers - GingerbreadHoliday.Street.IcingBagCount;

                if (GingerbreadHoliday.CurrentStreet == 14)
                {
                    LocalPlayers++;
                }

                if (LocalPlayers > 0)
                {
                    bool HaveNotOpened = true;

                    if (GingerbreadHoliday.CurrentStreet == 14 || Guide.IsTrialMode)
                    {
                        HaveNotOpened = false;
                    }

                    // Generator.Next(2) is always drawn first here, so whenever this test runs it
                    // uses up one number and shifts every later roll. The swap happens on a 1 in 2
                    // roll, or when FreeNutCount is 0 on street 14 or in trial mode, or after 5 or
                    // more openings without an icing bag.
                    if (Generator.Next(2) == 0 || (GingerbreadHoliday.Street.FreeNutCount == 0 && HaveNotOpened == false) ||
                        GingerbreadHoliday.Street.IcingNotFound >= 5)
                    {
                        OpenPresent(PresentPosition, 1, "WhiteIcingBag");
                        return;
                    }
                }
            }

            // Types 1, 2 and 3 return after their table. Types 4 to 8 fall through to the checks
            // below, but PresentType matches only one of them, so only one table runs.
            if (PresentType == 1)
            {
                int Choice = Generator.Next(9);

                switch (Choice)
                {
                    case 0:
                        OpenPresent(PresentPosition, 2, "Nut1");
                        break;
                    case 1:
                    case 2:
                    case 3:
                        for (int i = 0; i < 2; i++)
                        {
                            // The two colour rolls are independent, so a present can yield two
                            // gumdrops of the same colour.
                            int ChoiceI = Generator.Next(4);
                            switch (ChoiceI)
                            {
                                case 0:
                                    OpenPresent(PresentPosition, 1, "Gumdrop Red");
                                    break;
                                case 1:
                                    OpenPresent(PresentPosition, 1, "Gumdrop Yellow");
                                    break;

                                case 2:
                                    OpenPresent(PresentPosition, 1, "Gumdrop Green");
                                    break;
                                case 3:
                                    OpenPresent(PresentPosition, 1, "Gumdrop Purple");
                                    break;
                            }
                        }
                        break;
                    case 4:
                        OpenPresent(PresentPosition, 1, "Peppermint");
                        break;
                    case 5:
                        OpenPresent(PresentPosition, 1, "Peppermint Green");
                        break;
                    case 6:
                        OpenPresent(PresentPosition, 2, "Acorn");
                        break;
                    case 7:
                        if (Generator.Next(2) == 0)
                        {
                            OpenPresent(PresentPosition, 1, "Acorn");
                        }
                        else
                        {
                            OpenPresent(PresentPosition, 1, "Peppermint");
                        }
                        break;
                    case 8:
                        if (Generator.Next(2) == 0)
                        {
                            OpenPresent(PresentPosition, 1, "WhiteIcingBag");
                        }
                        else
                        {
                            OpenPresent(PresentPosition, 1, "Candy Cane");
                        }
                        break;
                }

                return;
            }

            if (PresentType == 2)
            {
                int Choice = Generator.Next(7);

                switch (Choice)
                {
                    case 0:
                        OpenPresent(PresentPosition, 1, "Marshmallow");
                        break;
                    case 1:
                        OpenPresent(PresentPosition, 1, "Candy Cane");
                        break;
                    case 2:
                    case 3:
                        for (int i = 0; i < 1; i++)
                        {
                            int ChoiceI = Generator.Next(4);
                            switch (ChoiceI)
                            {
                                case 0:
                                    OpenPresent(PresentPosition, 1, "Big Gumdrop Red");
                                    break;
                                case 1:
                                    OpenPresent(PresentPosition, 1, "Big Gumdrop Yellow");
                                    break;

                                case 2:
                                    OpenPresent(PresentPosition, 1, "Big Gumdrop Green");
                                    break;
                                case 3:
                                    OpenPresent(PresentPosition, 1, "Big Gumdrop Purple");
                                    break;
                            }
                        }
                        break;
                    case 4:
                        OpenPresent(PresentPosition, 2, "Pretzel Stick");
                        break;
                    case 5:
                        OpenPresent(PresentPosition, 1, "Peanut");
                        break;
                    case 6:
                        OpenPresent(PresentPosition, 2, "Acorn");
                        break;
                }

                return;
            }

            if (PresentType == 3)
            {
                int Choice = Generator.Next(5);

                switch (Choice)
                {
                    case 0:
                        // Three ornaments, each one Ornament3 or Ornament4 on its own 1 in 2 roll.
                        for (int i = 0; i < 3; i++)
                        {
                            if (Generator.Next(2) == 0)
                            {
                                OpenPresent(PresentPosition, 1, "Ornament3");
                            }
                            else
                            {
                                OpenPresent(PresentPosition, 1, "Ornament4");
                            }
                        }
                        break;
                    case 1:
                        OpenPresent(PresentPosition, 1, "Wreath");
                        break;
                    case 2:
                        int ChoiceLocal = Generator.Next(4);
                        switch (ChoiceLocal)
                        {
                            case 0:
                                OpenPresent(PresentPosition, 1, "Gingerbread Man");
                                break;
                            case 1:
                                OpenPresent(PresentPosition, 1, "Gingerbread Lady");
                                break;

                            case 2:
                                OpenPresent(PresentPosition, 1, "Gingerbread Son");
                                break;
                            case 3:
                                OpenPresent(PresentPosition, 1, "Gingerbread Daughter");
                                break;
                        }
                        break;
                    case 3:
                        OpenPresent(PresentPosition, 1, "Walnut");
                        break;

                    case 4:
                    case 5:
                        int ChoiceI = Generator.Next(3);

                        switch (ChoiceI)
                        {
                            case 0:
                                OpenPresent(PresentPosition, 1, "GreenIcingBag");
                                break;
                            case 1:
                                OpenPresent(PresentPosition, 1, "YellowIcingBag");
                                break;

                            case 2:
                                OpenPresent(PresentPosition, 1, "PinkIcingBag");
                                break;
                        }
                        break;
                }

                return;
            }

            if (PresentType == 4)
            {
                int Choice = Generator.Next(8);

                switch (Choice)
                {
                    case 0:
                        OpenPresent(PresentPosition, 1, "Green Nut Cracker");
                        break;
                    case 1:
                        OpenPresent(PresentPosition, 1, "Red Nut Cracker");
                        break;
                    case 2:
                        OpenPresent(PresentPosition, 1, "Winter Wand");
                        break;

                    case 3:
                        OpenPresent(PresentPosition, 1, "Holiday Candle");
                        break;
                    case 4:
                    case 5:
                        // One in four of these openings scatters 3 to 6 random ornaments; the rest
                        // open 2 to 5 nested presents.
                        if (Generator.Next(4) == 0)
                        {
                            int Count = 3 + Generator.Next(4);

                            for (int i = 0; i < Count; i++)
                            {
                                int ChoiceLocal = Generator.Next(4);
                                switch (ChoiceLocal)
                                {
                                    case 0:
                                        OpenPresent(PresentPosition, 1, "Ornament");
                                        break;
                                    case 1:
                                        OpenPresent(PresentPosition, 1, "Ornament2");
                                        break;

                                    case 2:
                                        OpenPresent(PresentPosition, 1, "Ornament3");
                                        break;
                                    case 3:
                                        OpenPresent(PresentPosition, 1, "Ornament4");
                                        break;
                                }
                            }
                            return;
                        }
                        int ItemCount = 2 + Generator.Next(4);

                        for (int i = 0; i < ItemCount; i++)
                        {
                            // NestedSeed is the seed of the nested opening, so each nested
                            // present rolls on its own generator.
                            int NestedSeed = Generator.Next();

                            // Each nested present is type 1 on rolls 0 and 1 and type 2 or 3 on
                            // rolls 2 and 3, so type 1 is twice as likely. Nested types are
                            // limited to 1 to 3, whose tables never open further presents, so
                            // nesting stops after one level.
                            int ChoiceI = Generator.Next(4);

                            switch (ChoiceI)
                            {
                                case 0:
                                case 1:
                                    OpenPresent(PresentPosition, 1, NestedSeed);
                                    break;
                                case 2:
                                    OpenPresent(PresentPosition, 2, NestedSeed);
                                    break;
                                case 3:
                                    OpenPresent(PresentPosition, 3, NestedSeed);
                                    break;
                            }
                        }
                        break;
                    case 6:
                        for (int i = 0; i < 2; i++)
                        {
                            // Next(11) covers six icing colours. Each colour has two roll values
                            // except blue, which has one, so blue comes up 1 time in 11 per draw
                            // and each other colour 2 times in 11.
                            int ChoiceI = Generator.Next(11);

                            switch (ChoiceI)
                            {
                                case 0:
                                case 1:
                                    OpenPresent(PresentPosition, 1, "GreenIcingBag");
                                    break;
                                case 2:
                                case 3:
                                    OpenPresent(PresentPosition, 1, "YellowIcingBag");
                                    break;

                                case 4:
                                case 5:
                                    OpenPresent(PresentPosition, 1, "WhiteIcingBag");
                                    break;
                                case 6:
                                case 7:
                                    OpenPresent(PresentPosition, 1, "PinkIcingBag");
                                    break;
                                case 8:
                                case 9:
                                    OpenPresent(PresentPosition, 1, "RainbowIcingBag");
                                    break;
                                case 10:
                                    OpenPresent(PresentPosition, 1, "BlueIcingBag");
                                    break;
                            }
                        }
                        break;
                    case 7:
                        // The rolls are checked in order: a 1 in 4 chance of a rainbow icing bag,
                        // then on the remaining 3 in 4 a 1 in 3 chance of a star (1 in 4 overall),
                        // and otherwise two present artifacts are spawned as items rather than
                        // opened.
                        if (Generator.Next(4) == 0)
                        {
                            OpenPresent(PresentPosition, 1, "RainbowIcingBag");
                            return;
                        }

                        if (Generator.Next(3) == 0)
                        {
                            OpenPresent(PresentPosition, 1, "Star");
                            return;
                        }

                        for (int i = 0; i < 2; i++)
                        {
                            int ChoiceI = Generator.Next(7);

                            switch (ChoiceI)
                            {
                                case 0:
                                    OpenPresent(PresentPosition, 1, "Present1");
                                    break;
                                case 1:
                                    OpenPresent(PresentPosition, 1, "Present2");
                                    break;

                                case 2:
                                    OpenPresent(PresentPosition, 1, "Present3");
                                    break;
                                case 3:
                                    OpenPresent(PresentPosition, 1, "Present5");
                                    break;
                                case 4:
                                    OpenPresent(PresentPosition, 1, "Present6");
                                    break;
                                case 5:
                                    OpenPresent(PresentPosition, 1, "Present7");
                                    break;
                                case 6:
                                    OpenPresent(PresentPosition, 1, "Present8");
                                    break;
                            }
                        }
                        break;
                }
            }

            if (PresentType == 5)
            {
                int Choice = Generator.Next(7);

                switch (Choice)
                {
                    case 0:
                        OpenPresent(PresentPosition, 1, "Peanut");
                        break;
                    case 1:
                        OpenPresent(PresentPosition, 1, "Nut3");
                        break;
                    case 2:
                    case 3:
                        for (int i = 0; i < 2; i++)
                        {
                            int ChoiceI = Generator.Next(6);
                            switch (ChoiceI)
                            {
                                case 0:
                                    OpenPresent(PresentPosition, 1, "Bean Green");
                                    break;
                                case 1:
                                    OpenPresent(PresentPosition, 1, "Bean Red");
                                    break;

                                case 2:
                                    OpenPresent(PresentPosition, 1, "Bean Yellow");
                                    break;
                                case 3:
                                    OpenPresent(PresentPosition, 1, "Bean White");
                                    break;
                                case 4:
                                    OpenPresent(PresentPosition, 1, "Bean Orange");
                                    break;
                                case 5:
                                    OpenPresent(PresentPosition, 1, "Bean Purple");
                                    break;
                            }
                        }
                        break;
                    case 4:
                        OpenPresent(PresentPosition, 1, "Pink Marshmallow");
                        break;
                    case 5:
                        OpenPresent(PresentPosition, 1, "Pop2");
                        break;
                    case 6:
                        for (int i = 0; i < 3; i++)
                        {
                            if (Generator.Next(2) == 0)
                            {
                                OpenPresent(PresentPosition, 1, "Ornament");
                            }
                            else
                            {
                                OpenPresent(PresentPosition, 1, "Ornament2");
                            }
                        }
                        break;

                }
            }

            if (PresentType == 6)
            {
                int Choice = Generator.Next(7);

                switch (Choice)
                {
                    case 0:
                    case 1:
                        for (int i = 0; i < 2; i++)
                        {
                            int ChoiceI = Generator.Next(2);
                            switch (ChoiceI)
                            {
                                case 0:
                                    OpenPresent(PresentPosition, 1, "White Foil");
                                    break;
                                case 1:
                                    OpenPresent(PresentPosition, 1, "Green Foil");
                                    break;
                            }
                        }
                        break;
                    case 2:
                        OpenPresent(PresentPosition, 1, "Pop");
                        break;
                    case 3:
                        // NextScale is set before this opening, so the hard candy gets a scale
                        // uniform in [1, 2.2); for example, NextDouble 0.5 gives 1.6. On street 13
                        // the spawning loop overwrites it with 1.6.
                        GPUParticles.ParticleProperties.NextScale = 1 + (float)Generator.NextDouble() * 1.2f;
                        OpenPresent(PresentPosition, 1, "Hard Candy");
                        break;
                    case 4:
                        OpenPresent(PresentPosition, 2, "Candy Cherry");
                        break;

                    case 5:
                        OpenPresent(PresentPosition, 1, "BlueIcingBag");
                        break;
                    case 6:
                        for (int i = 0; i < 3; i++)
                        {
                            if (Generator.Next(2) == 0)
                            {
                                OpenPresent(PresentPosition, 1, "Ornament");
                            }
                            else
                            {
                                OpenPresent(PresentPosition, 1, "Ornament3");
                            }
                        }
                        break;

                }
            }

            if (PresentType == 7)
            {
                // Choices 0 and 1 both give a peppermint, and 7 and 8 both give two candies, so
                // each of those outcomes has odds of 2 in 9.
                int Choice = Generator.Next(9);

                switch (Choice)
                {
                    case 0:
                    case 1:
                        OpenPresent(PresentPosition, 1, "Peppermint");
                        break;
                    case 2:
                        int ChoiceI = Generator.Next(2);

                        switch (ChoiceI)
                        {
                            case 0:
                                OpenPresent(PresentPosition, 1, "WhiteIcingBag");
                                break;
                            case 1:
                                OpenPresent(PresentPosition, 1, "RedIcingBag");
                                break;

                        }
                        break;
                    case 3:
                        OpenPresent(PresentPosition, 1, "Candy Cane");
                        break;
                    case 4:
                        int ChoiceI2 = Generator.Next(2);

                        switch (ChoiceI2)
                        {
                            case 0:
                                OpenPresent(PresentPosition, 1, "Pink Marshmallow");
                                break;
                            case 1:
                                OpenPresent(PresentPosition, 1, "Marshmallow");
                                break;

                        }
                        break;

                    case 5:
                        int ChoiceI3 = Generator.Next(2);

                        switch (ChoiceI3)
                        {
                            case 0:
                                OpenPresent(PresentPosition, 1, "Nut3");
                                break;
                            case 1:
                                OpenPresent(PresentPosition, 2, "Nut1");
                                break;

                        }
                        break;
                    case 6:
                        OpenPresent(PresentPosition, 1, "Bow");
                        break;
                    case 7:
                    case 8:
                        for (int i = 0; i < 2; i++)
                        {
                            int ChoiceLocal = Generator.Next(2);
                            switch (ChoiceLocal)
                            {
                                case 0:
                                    OpenPresent(PresentPosition, 1, "Candy Raspberry");
                                    break;
                                case 1:
                                    OpenPresent(PresentPosition, 1, "Candy Blackberry");
                                    break;
                            }
                        }
                        break;

                }
            }

            if (PresentType == 8)
            {
                // Coal can come from choice 1 followed by a 1 in 3 roll, or directly from choice
                // 6; both paths spawn two pieces.
                int Choice = Generator.Next(7);

                switch (Choice)
                {
                    case 0:
                        for (int i = 0; i < 2; i++)
                        {
                            int ChoiceI = Generator.Next(2);
                            switch (ChoiceI)
                            {
                                case 0:
                                    OpenPresent(PresentPosition, 1, "White Foil");
                                    break;
                                case 1:
                                    OpenPresent(PresentPosition, 1, "Green Foil");
                                    break;
                            }
                        }
                        break;
                    case 1:
                        int ChoiceI2 = Generator.Next(3);
                        switch (ChoiceI2)
                        {
                            case 0:
                                OpenPresent(PresentPosition, 1, "BlackIcingBag");
                                break;
                            case 1:
                                OpenPresent(PresentPosition, 1, "PurpleIcingBag");
                                break;
                            case 2:
                                OpenPresent(PresentPosition, 2, "Coal");
                                break;

                        }
                        break;
                    case 2:
                        OpenPresent(PresentPosition, 2, "Candy Blackberry");
                        break;
                    case 3:
                    case 4:
                        OpenPresent(PresentPosition, 2, "Liquorice");
                        break;
                    case 5:
                        OpenPresent(PresentPosition, 1, "Walnut");
                        break;

                    case 6:
                        OpenPresent(PresentPosition, 2, "Coal");
                        break;

                }
            }
        }

        #endregion

        /// <summary>
        /// Returns true for vine, wax, metal and raw type 16; every other byte value counts as not
        /// solid.
        /// </summary>
        private bool IsSolidType(byte Value)
        {
            switch (Value)
            {
                case Game1.Vine:
                case Game1.Wax:
                case Game1.Metal:
                case 16: /*Wall*/
                    return true;
            }

            return false;
        }

        #region Collision

        /// <summary>
        /// Maps a world coordinate in [-2048, 2048) onto the 64-cell density grid, 64 world units
        /// per cell: 0 gives 32, -2048 gives 0 and 2047 gives 63. The cast truncates toward zero,
        /// so -2050 gives 0 rather than -1, while 2048 gives 64, which callers must reject.
        /// </summary>
        int GameToDensity(float V)
        {
            return (int)(((V + 2048) / 4096) * 64);
        }

        /// <summary>
        /// Looks up the density cell under Position and reports true only when that cell's red
        /// channel is exactly 1; positions off the 64 by 64 grid give false. It reads the CPU-side
        /// array GPUParticles.DensityCopy.
        /// </summary>
        public bool IsNearFire(Vector2 Position)
        {
            // For example, a point at X = 32 becomes 0 and lands in column 32.
            Position.X -= 32;

            int X = GameToDensity(Position.X);
            int Y = GameToDensity(Position.Y);

            if (X < 0 || Y < 0)
            {
                return false;
            }

            if (X >= 64 || Y >= 64)
            {
                return false;
            }

            Color[] DensityGrid = GPUParticles.DensityCopy;

            if (DensityGrid[X + Y * 64].R == 1)
            {
                return true;
            }

            return false;
        }


        /// <summary>
        /// This converts the GPUParticles fire density into solid terrain.
        /// It is an expensive algorithm, and is throttled to run every tenth frame.
        /// </summary>
        /// <param name="IsLoading">True if we are loading a file or playback, which eliminates terrain disassembly</param>
        public void GenerateTerrainFromDensity(bool IsLoading)
        {
            BodyProxy Body = null;

            const float Scale = 16;
            // With Pixels at 1, every density cell is visited and XF, YF equal XI, YI, so each
            // cell maps to its own body slot.
            int Pixels = 1;
            int ChunkSize = Pixels / 2;


            Color[] DensityGrid = GPUParticles.DensityCopy;

            for (int XI = 0; XI < 64; XI += Pixels)
            {
                for (int YI = 0; YI < 64; YI += Pixels)
                {
                    int XF = XI / Pixels;
                    int YF = YI / Pixels;

                    int Offset = XI + YI * 64;

                    byte DData = DensityGrid[Offset].R;
                    byte MData = DensityGrid[Offset].G;
                    byte TData = DensityGrid[Offset].B;

                    // Alpha 255 marks a cell as part of the world; a cell without it loses any
                    // existing body and is otherwise skipped.
                    bool IsInWorld = DensityGrid[Offset].A == 255;

                    if (IsInWorld == false && SolidParticleBodies[XF, YF] == null)
                    {
                        continue;
                    }

                    if (IsInWorld == false)
                    {
                        RemoveBody(SolidParticleBodies[XF, YF]);
                        SolidParticleBodies[XF, YF] = null;
                        continue;
                    }

                    // An existing body is kept, and its integer UserData is counted down by one
                    // per pass until it reaches 0. This runs every tenth frame during play, so a
                    // body created with 120 reaches 0 after 120 passes, about 1200 frames.
                    Body = SolidParticleBodies[XF, YF];
                    if (Body != null)
                    {
                        if (Body.Body != null)
                        {
                            if ((int)Body.Body.UserData > 0)
                            {
                                Body.Body.UserData = (int)Body.Body.UserData - 1;
                            }
                        }
                        continue;
                    }

                    // Width is 8 / 16 = 0.5 physics units, and the circle is given 0.8 of that,
                    // 0.4.
                    float Width = 8 * Pixels / Scale;

                    BodyProxyData Data = PhysicsInterface.GetBodyProxy();

                    Data.IsCircle = true;
                    Data.Width = Width * 0.8f;
                    Data.Density = 1;
                    Data.IsStatic = true;
                    Data.IsUnmovable = false;

                    // Cell indices are converted to world units, 64 per cell plus a small offset,
                    // then divided by Scale 16: cell (32, 32) gives (8, 12) / 16 = (0.5, 0.75),
                    // and cell (0, 0) gives (-127.5, -127.25).
                    Data.Position = new Vector2((XI - 32) * 64 + 8, (YI - 32) * 64 + 12) / Scale;

                    // Terrain bodies go in category 3 and collide with every category.
                    Data.CollisionCategories = Category.Cat3;
                    Data.CollidesWith = Category.All;

                   


                    // Terrain built while loading starts with UserData 0, while terrain formed
                    // during play starts at 120 and is counted down by later passes.
                    if (IsLoading)
                    {
                      
                        Data.UserData = 0;
                    }
                    else
                    {
                        Data.UserData = 120;
                    }
                    Data.Rotation = 0;
                    Data.AngularVelocity = 0;
                    Data.LinearVelocity = Vector2.Zero;

                    SolidParticleBodies[XF, YF] = PhysicsInterface.AddBody(Data);
                }
            }
        }

        #endregion

        /// <summary>
        /// Draws fountains first, then the particle system, then ordinary artifacts, so artifacts
        /// appear over particles and particles over fountains. Each artifact group is wrapped in
        /// its own BeginArtifactSequence.
        /// </summary>
        public void Draw()
        {
            Game1 Game = Game1.GetGame();
            XULWidget Artifacts = Game.SandV3.GetArtifacts();
            XULWidget Fountains = Game.SandV3.GetFountains();

            GPUParticles.BeginArtifactSequence();
            foreach (XULArtifactWidget Artifact in Fountains.Widgets)
            {
                Color Color = Artifact.Color;

                Texture2D Texture = Artifact.Texture;
                // A fountain shows its alternate image only when UseAlt is set and that image is
                // loaded. Fountain positions go through BodiesToScreen, while artifact positions
                // below are passed as they are.
                if (Artifact.UseAlt && Artifact.AltImage != null)
                {
                    Texture = Artifact.AltImage;
                }

                GPUParticles.RenderArtifactSequenceWDropShadow(XULArtifactWidget.BodiesToScreen(Artifact.CenterPosition()),
                    -Artifact.Rotation, Artifact.GetSize(), Texture);
            }
            GPUParticles.Draw();

            GPUParticles.BeginArtifactSequence();
            foreach (XULArtifactWidget Artifact in Artifacts.Widgets)
            {
                bool DebugSettle = GPUParticles.ParticleProperties.DebugStaticArtifacts;


                Color Color = Artifact.Color;
                Vector2 JitterOffset = Vector2.Zero;

                // JitterFrame is a future frame; until it is reached, the artifact shakes
                // horizontally with an amplitude that shrinks to zero. For example, 15 frames
                // early the offset is sin(5) * 6, about -5.75 units.
                int DetectFrame = Artifact.JitterFrame - FrameNumber;
                if (DetectFrame > 0)
                {
                    JitterOffset = new Vector2((float)Math.Sin((DetectFrame / 3.0f)) * (DetectFrame * 0.4f), 0);

                }

                Color DrawColor = Color.White;

                ArtifactSpecification.SpecialAbilities SpecialAbility = Artifact.ArtifactSpecification.SpecialAbility;
                // Bumpers and bounce artifacts are tinted with their own colour; all other
                // artifacts are drawn untinted.
                if (SpecialAbility == ArtifactSpecification.SpecialAbilities.Bumper ||
                    SpecialAbility == ArtifactSpecification.SpecialAbilities.Bounce)
                {
                    DrawColor = Artifact.Color;
                }

                // Highlight overrides any tint with a grey that pulses between 182 and 238 with a
                // period of about 31 frames, then clears itself, so it must be set again every
                // frame to stay visible.
                if (Artifact.Highlight)
                {
                    DrawColor = Artifact.Color;

                    byte Color2 = (byte)(210 + (int)(Math.Cos(FrameNumber * 0.2f) * 28));
                    DrawColor = new Color((int)Color2, Color2, Color2, 255);
                    Artifact.Highlight = false;
                }


                // White draws use the overload without a colour argument.
                if (DrawColor != Color.White)
                {
                    GPUParticles.RenderArtifactSequence(Artifact.CenterPosition() + JitterOffset,
                        -Artifact.Rotation, Artifact.GetSize(), Artifact.Texture, DrawColor);
                }
                else
                {

                    GPUParticles.RenderArtifactSequence(Artifact.CenterPosition() + JitterOffset,
                        -Artifact.Rotation, Artifact.GetSize(), Artifact.Texture);
                }
            }
        }

        /// <summary>
        /// Draws the layered backdrop with parallax: the sky moves at 0.6 of the scroll, the far
        /// background at 0.3 and the midground at 0.2, while the foreground strip and the density
        /// shadow are placed at fixed world positions.
        /// </summary>
        public void BackgroundView(BoxRenderer Renderer)
        {
            float Height = 1;
            float ScrollY = 0;

            // On the avatar select screen each call frames its own 1024-wide column at zoom 0.2:
            // calls 0, 1, 2 and 3 since the last Update centre on X = -1536, -512, 512 and 1536.
            // LastMapPosition.X is set to 400 plus 10 per call, which shifts the far background.
            if (GingerbreadHoliday.Screen == GingerbreadHoliday.Screens.AvatarSelect)
            {
                const float Width = 1024;

                GPUParticles.Scroll = new Vector2(ViewEncounter * Width - 2048 + Width * 0.5f, -740);
                GPUParticles.Zoom = 0.2f;
                GingerbreadHoliday.LastMapPosition.X = 400 + 10 * ViewEncounter;

                Height = 0.55f;
                ScrollY = -150;

                ViewEncounter++;
            }
            else
            {
                // Outside avatar select, the current zoom is constrained and the XUL offset
                // recalculated before drawing.
                GPUParticles.ConstrainZoom();
                GPUParticles.CalculateXULOffset();
            }


            // Layer sizes are fractions of a world just under 4096 units square.
            Vector2 WorldSize = new Vector2(4096 - 2, 4096 - 2);

            GPUParticles.BeginArtifactSequence();

            GPUParticles.RenderArtifactSequence(GPUParticles.Scroll * 0.6f - new Vector2(0, -1000), 0, WorldSize * 1.2f, SkyImage);

            Vector2 MidgroundSize = new Vector2(WorldSize.X * 0.63f * 3, WorldSize.Y * 0.4f);
            // The far background shifts left 9 units for every unit of LastMapPosition.X and is
            // offset by BGOffset. On avatar select its height is scaled by 0.55 and it is moved
            // vertically by ScrollY * 1.9, which is -285 units there.
            GPUParticles.RenderArtifactSequence(GPUParticles.Scroll * 0.3f + new Vector2(-GingerbreadHoliday.LastMapPosition.X * 9 + BGOffset, ScrollY * 1.9f), 0,
                MidgroundSize * Height,
                             BackgroundImage);

            GPUParticles.RenderArtifactSequence(GPUParticles.Scroll * 0.2f + new Vector2(0, 200) + new Vector2(0, -958 + ScrollY), 0,
                WorldSize * new Vector2(1, 0.19f), MidgroundImage);


            Texture2D ForegroundToUse;
            // Street 9 uses the river foreground; every other street uses the standard one.
            if (GingerbreadHoliday.CurrentStreet == 9)
            {
                ForegroundToUse = ForegroundRiverImage;
            }
            else
            {
                ForegroundToUse = ForegroundImage;
            }

            // The position factor 0.69643 and the height factor 0.30357 add up to 1, so the
            // strip's position sits 1426 units below zero and its height is about 1243 units.
            GPUParticles.RenderArtifactSequence(new Vector2(0, -0.69643f) * 2048, 0, WorldSize * new Vector2(1, 0.30357f), ForegroundToUse);


            GPUParticles.RenderDensityShadow(new Vector2(0, -0.69643f) * 2048 + new Vector2(0, 700), 0, 
                            false, WorldSize * new Vector2(1, -.30357f),
                            GPUParticles.DensityGrid, new Color(0, 3, 10, 80));

        }

        /// <summary>
        /// Draws the world, then optionally overlays the terrain bodies for debugging. The debug
        /// loops step by 8 over 0 to 511, so X2 and Y2 cover 0 to 63, matching the terrain array;
        /// body positions are multiplied by 16 to undo the division by Scale used when the bodies
        /// were created.
        /// </summary>
        public void GameView(BoxRenderer Renderer)
        {
            Draw();

            Vector2 Scale = Vector2. One * 8 * 2;
            Color MaterialColor = Color.Wheat * 0.65f;
            if (DebugTerrain)
            {
              
                int ChunkSize = 8;
        
                    for (int X = 0; X < 64 * 8; X += ChunkSize)
                    {
                        for (int Y = 0; Y < 64 * 8; Y += ChunkSize)
                        {
                            int X2 = X / ChunkSize;
                            int Y2 = Y / ChunkSize;

                            BodyProxy Proxy = SolidParticleBodies[X2, Y2];
                            if(Proxy != null)
                            {

                                GPUParticles.RenderArtifact(Proxy.GetPosition() * 16, 0, false, Scale,  TerrainDebugImage, MaterialColor);
                            }


                        }
                    }

                
            }
        }

        private void ResetZoom()
        {
            GPUParticles.ResetScales();
            GPUParticles.Scroll = Vector2.Zero;
        }


        /// <summary>
        /// Renders the world into the SavePreview target with scroll at zero and zoom 1, restores
        /// the previous zoom and scroll, then writes the target as a 256 by 256 PNG into the game's
        /// storage container. The render target is unset before saving so that its texture can be
        /// read.
        /// </summary>
        private void GeneratePreview(string FileName)
        {
            GraphicsDevice.SetRenderTarget(GPUParticles.SavePreview);
            float LastZoom = GPUParticles.Zoom;
            Vector2 LastPosition = GPUParticles.Scroll;

            ResetZoom();
            GPUParticles.Zoom = 1;

        
            GraphicsDevice.Clear(Color.Transparent);
            Draw();

            GraphicsDevice.SetRenderTarget(null);



            GPUParticles.Zoom = LastZoom;
            GPUParticles.Scroll = LastPosition;

            StorageContainer Container = Game1.OpenContainer(Game1.GetGame().StorageContainerName);

            Stream PreviewStream = Container.OpenFile(FileName, FileMode.OpenOrCreate);
            try
            {
                GPUParticles.SavePreview.SaveAsPng(PreviewStream, 256, 256);
            }
            finally
            {
                // The stream is closed even if SaveAsPng throws; the exception then reaches Save,
                // whose catch handles it.
                PreviewStream.Close();
            }

        }

        /// <summary>
        /// Dispatches XUL event ids in two switch statements, and an id matches at most one case
        /// across both. Id 1 sets the background by name, 20 clears a named widget, 9 saves, 21 to
        /// 24 toggle debug flags, 10 loads from storage, 12 reloads the last save file, 14 loads a
        /// static content file and remembers its name, and 15 sets weather severity.
        /// </summary>
        public void HandleXULEvent(int Id, string Data)
        {
            XULWidget wid;

            switch (Id)
            {

                case 1:
                    SetBackground(GPUParticles.ParticleProperties.FindBackground(Data));
                    break;
                case 20:
                    wid = Game.XULBase.GetWidget(Data);
                    if (wid != null)
                    {
                        wid.Clear();
                    }
                    break;
                case 9:
                    LastSaveFile = Data;
                    Save(Data);
                    break;
                case 21://Toggle density debug
                    GPUParticles.DebugDensity = !GPUParticles.DebugDensity;
                    break;
                case 22://toggle weird stuff
                  GPUParticles.DebugTypeData = !GPUParticles.DebugTypeData;
                    break;
                case 23://toggle weird stuff
                    DebugTerrain = !DebugTerrain;
                    break;
                case 24://toggle weird stuff
                    GPUParticles.DebugTerrainData = !GPUParticles.DebugTerrainData;
                    break;

            }

            switch (Id)
            {
                // The result of Load is ignored here; a failed load still leaves the world
                // cleared, because Load clears before reading.
                case 10:
                    Game.Audio.StopAllSounds();
                    Load(Data, false);
                    break;

                case 12:
                    Game.Audio.StopAllSounds();
                    Load(LastSaveFile, false);

                    break;
                case 14:
                    Game.Audio.StopAllSounds();
                    LastSaveFile = Data;
                    Load(Data, true);
                    break;
                    #region Weather Editing

                case 15:
                    // Convert.ToInt32 throws on text that is not an integer, and a null string
                    // gives 0.
                    GPUParticles.ParticleProperties.WeatherSeverity = Convert.ToInt32(Data);
                    break;
                    #endregion
            }
        }

        #region Artifacts
        /// <summary>
        /// Gives every occupied cursor slot one frame of processing, in slot order; the bound of
        /// 256 matches the array Clear allocates.
        /// </summary>
        private void HandleInput()
        {
            for (int PlayerI = 0; PlayerI < 256; PlayerI++)
            {
                if (Cursor[PlayerI] != null)
                {
                    Cursor[PlayerI].DoFrame(GPUParticles);
                }
            }
        }


        public XULWidget GetFountains()
        {
            return Fountains;
        }

        public XULWidget GetArtifacts()
        {
            return Artifacts;
        }

        /// <summary>
        /// Updates fountains and then artifacts, and queues any artifact that has fallen below Y =
        /// -2000. Queued artifacts are deleted only after the loop, so the collection does not
        /// change while it is being enumerated. The queue also holds any artifact that Update added
        /// for exceeding the limit.
        /// </summary>
        private void UpdateArtifactPositions()
        {
            XULWidget Artifacts = GetArtifacts();
            XULWidget Fountains = GetFountains();

            if (Artifacts == null || Fountains == null)
            {
                return;
            }

            foreach (XULArtifactWidget Fountain in Fountains.Widgets)
            {
                Fountain.Update(GPUParticles);
            }


            foreach (XULArtifactWidget Artifact in Artifacts.Widgets)
            {
                Artifact.Update(GPUParticles);
                if (Artifact.Position.Y < -2000)
                {

                    ArtifactsToRemove.Add(Artifact);
                }
            }

            foreach (XULArtifactWidget Artifact in ArtifactsToRemove)
            {
                Artifact.Delete();
            }

            ArtifactsToRemove.Clear();
        }

        /// <summary>
        /// Rebuilds the density grid from scratch on each call: fountains are drawn onto it in
        /// shadow mode, ordinary artifacts in normal mode, and last the walls are updated from the
        /// particles. Nothing is drawn when either container is missing.
        /// </summary>
        private void UpdateDensityGrid()
        {
            XULWidget Artifacts = Game.SandV3.GetArtifacts();
            XULWidget Fountains = Game.SandV3.GetFountains();

            if (Artifacts == null || Fountains == null)
            {
                return;
            }

            GPUParticles.ClearDensityGrid();

            GPUParticles.BeginRenderOnDensity();



            GPUParticles.BeginRenderShadowOnDensity();
            foreach (XULArtifactWidget Artifact in Fountains.Widgets)
            {
                Artifact.UpdateWalls(GPUParticles);
            }

            GPUParticles.BeginRenderOnDensity();

            foreach (XULArtifactWidget Artifact in Artifacts.Widgets)
            {
                Artifact.UpdateWalls(GPUParticles);
            }

            GPUParticles.UpdateWallFromParticles();
        }
        #endregion

        #region Start/Stop/Update
        /// <summary>
        /// When there are more artifacts than ArtifactLimit, the last one is queued for deletion,
        /// so the excess drains one per unpaused frame: with a limit of 100 and 103 artifacts,
        /// three frames pass before the count is back to 100. The deletion itself happens in
        /// UpdateArtifactPositions, which runs only while unpaused.
        /// </summary>
        public override void Update()
        {
            ViewEncounter = 0;
            if(Artifacts.Widgets.Count() > GPUParticles.ParticleProperties.ArtifactLimit)
            {
                try
                {
                    XULArtifactWidget LastArtifact = (XULArtifactWidget)Artifacts.Widgets.Last();
                    ArtifactsToRemove.Add(LastArtifact);

                    

                }
                catch { }

            }
            
         
            UpdateStopwatch.Reset();
            UpdateStopwatch.Start();

            Game1 Game = Game1.GetGame();

            // The full simulation runs only when not paused and the game has control. Otherwise
            // the density grid, new particles and cursor input are still processed, but the frame
            // count, physics and artifact motion stand still.
            if (!Paused && Game.HasControl())
            {
                //Weather
                ParticleProperties.WeatherTypes Weather = GPUParticles.ParticleProperties.Weather;

                switch (Weather)
                {
                    case ParticleProperties.WeatherTypes.Snow:
                        // Snow spawns along the top edge at Y = 2040, with X uniform in [-2048,
                        // 2048) and a downward velocity of 3000. Each of the WeatherSeverity tries
                        // succeeds 1 time in 4, so severity 8 averages two flakes per frame.
                        for (int i = 0; i < GPUParticles.ParticleProperties.WeatherSeverity; i++)
                        {
                            if (Rand.Next(4) == 0)
                            {
                                GPUParticles.CreateParticle(
                                    new Vector2((float)(Rand.NextDouble() * 2 - 1) * 2048, 2048 - 8),
                                    Vector2.UnitY * -3000, Game1.Snow);
                            }
                        }
                        break;


                }

                // FrameNumber advances before the work below, so the frame checks in this pass see
                // the new value.
                FrameNumber++;

                UpdateDensityGrid();
                GPUParticles.DoFrame();

                HandleInput();
                UpdateArtifactPositions();

                // Terrain regeneration is limited to frames 4, 14, 24 and so on, one frame in ten.
                if (Game1.GetGame().SandV3.FrameNumber % 10 == 4)
                {
                    GenerateTerrainFromDensity(false);
                }

                
                // Physics uses a fixed step of 1/60 second, whatever the real elapsed time.
                PhysicsInterface.Step(1 / 60.0f);



                // Only while a playback or record stream is open does Update call WaitForPhysics
                // after the step.
                if (GingerbreadHoliday.PlaybackStream != null || GingerbreadHoliday.RecordStream != null)
                {
                    PhysicsInterface.WaitForPhysics();
                }


            }
            else
            {
                UpdateDensityGrid();
                GPUParticles.CreateNewParticles();

                HandleInput();
            }

            // Both paths restore the backbuffer and unbind the particle textures before the
            // holiday logic updates.
            GraphicsDevice.SetRenderTarget(null);

            GPUParticles.UnbindTextures();

            UpdateStopwatch.Stop();

            this.GingerbreadHoliday.Update();
        }

        //---------------------------- FILE STREAM

        /// <summary>
        /// Open a stream for loading either from a storage device or a static file.
        /// This method sets the FileExists flag found in the game to tell whether
        /// the file exists on the storage device.
        /// </summary>
        /// <param name="File">Filename</param>
        /// <param name="Static">True to load from a static file.</param>
        /// <returns>Open stream object.</returns>
        public static Stream OpenLoadStream(string File, bool Static)
        {
            // FileExists is preset to true, so static loads always report true. The storage path
            // overwrites it with the container's answer before opening, and opening a missing file
            // in Open mode throws, which Load catches.
            Game1.GetGame().FileExists = true;

            Stream GameStream;
            if (Static)
            {
                GameStream = TitleContainer.OpenStream(Path.Combine(Game1.GetGame().Content.RootDirectory, File));

            }
            else
            {
                StorageContainer Container = Game1.OpenContainer(Game1.GetGame().StorageContainerName);

                Game1.GetGame().FileExists = Container.FileExists(File);
                GameStream = Container.OpenFile(File, FileMode.Open, FileAccess.Read);

            }

            return GameStream;
        }
        public static Stream OpenLoadStream(string File) { return OpenLoadStream(File, false); }

        /// <summary>
        /// Open a stream for saving to a storage device.
        /// </summary>
        /// <param name="File"></param>
        /// <returns></returns>
        public static Stream OpenSaveStream(string File)
        {
            // FileMode.Create truncates an existing file of the same name.
            StorageContainer Container = Game1.OpenContainer(Game1.GetGame().StorageContainerName);

            return Container.OpenFile(File, FileMode.Create);
        }


        /// <summary>
        /// Load Data From File.
        /// </summary>
        /// <param name="File">Name of the File to Load from</param>
        public bool Load(string File, bool Static)
        {
            // The current world is cleared before the file is opened, so a failed load leaves an
            // empty world and returns false, with the exception text stored in LastException.
            ResetZoom();
            ClearAll();

            LastSaveFile = File;

            Game1 Game = Game1.GetGame();

            Stream GameStream = null;
            try
            {
                GameStream = OpenLoadStream(File, Static);
                BinaryReader Reader = new BinaryReader(GameStream);

                Deserialize(Reader);
                GameStream.Close();
                Game.CloseStorageContainer();
            }
            catch (Exception E)
            {
                Game1.GetGame().LastException = E.ToString();
                if (GameStream != null) GameStream.Close();
                Game.CloseStorageContainer();
                return false;
            }


            // After a successful read, terrain is rebuilt in this order: the density grid is
            // redrawn, rendered to the terrain buffer and copied to the CPU, and only then turned
            // into bodies, because GenerateTerrainFromDensity reads that copy. Passing true gives
            // the new bodies UserData 0.
            UpdateDensityGrid();
            GPUParticles.RenderDensityToTerrainBuffer();
            GPUParticles.GetDensityCopy();
            GenerateTerrainFromDensity(true);

            return true;
        }
        public override bool Load(string File) { return Load(File, false); }

        /// <summary>
        /// Save the Data to a File
        /// </summary>
        /// <param name="File">Name of the File to Save to</param>
        public override bool Save(string File)
        {
            // LastSaveFile is updated even when the save fails.
            LastSaveFile = File;
            Stream GameStream = null;
            try
            {
                GameStream = OpenSaveStream(File);
                BinaryWriter Writer = new BinaryWriter(GameStream);

                Serialize(Writer);
                GameStream.Close();

                // The preview uses the save name with .st replaced by .png, so level.st becomes
                // level.png; it is written after the data stream is closed.
                string TempSaveLocationPNG = File.Replace(".st", ".png");
                GeneratePreview(TempSaveLocationPNG);


                Game.CloseStorageContainer();
            }
            catch (Exception E)
            {
                // Any failure switches to the title screen with a storage error message and
                // returns false.
                Game.ActiveScreen = new TitleScreen("Storage Device Error");
                Game1.GetGame().LastException = E.ToString();
                try
                {
                    if (GameStream != null)
                    {
                        GameStream.Close();
                    }

                    GameStream.Dispose();
                }
                catch { }
                return false;
            }

            return true;
        }

        #endregion

        #region Storage

        /// <summary>
        /// Layout, in order: the int version 5, a byte that is 1 when particle data follows, the
        /// particle data, the fountain count followed by each fountain, the artifact count followed
        /// by each artifact, then the street goals. Deserialize reads in the same order and
        /// branches on the version number to read older layouts.
        /// </summary>
        public uint Serialize(BinaryWriter PacketWriter)
        {
            Game1 Game = Game1.GetGame();
            int Version = 5;

            PacketWriter.Write(Version);

            // The flag value 1 means particles are written.
            byte HasWorld = 1;

            // With SaveStatic_NoParticles set, the flag is 0 and no particle data is written.
            if (GPUParticles.ParticleProperties.SaveStatic_NoParticles)
            {
                HasWorld = 0;
            }

            PacketWriter.Write(HasWorld);

            if (HasWorld == 1)
            {
                GPUParticles.Serialize(PacketWriter);
            }

            XULWidget Artifacts = Game.SandV3.GetArtifacts();
            XULWidget Fountains = Game.SandV3.GetFountains();

            PacketWriter.Write(Fountains.Widgets.Count());
            foreach (XULArtifactWidget Artifact in Fountains.Widgets)
            {
                Artifact.Serialize(PacketWriter);
            }

            PacketWriter.Write(Artifacts.Widgets.Count());
            foreach (XULArtifactWidget Artifact in Artifacts.Widgets)
            {
                Artifact.Serialize(PacketWriter);
            }

            GingerbreadHoliday.Street.SerializeGoals(PacketWriter);

            return 0;
        }

        /// <summary>
        /// Reads into the existing containers without clearing them, so callers such as Load clear
        /// first. A version above 5 returns 1 right after the version integer, before anything else
        /// is read; otherwise the method returns 0.
        /// </summary>
        public uint Deserialize(BinaryReader PacketReader)
        {
            Game1 Game = Game1.GetGame();
            int Version = PacketReader.ReadInt32();
            Game.LoadFileVersion = Version;

            if (Version > 5)
            {
                return 1;
            }


            byte HasWorld = 1;
            // Files before version 4 have no flag byte and always contain particle data. With a
            // flag of 0, the particles are reset from Rand instead of being read.
            if (Version >= 4)
            {
                HasWorld = PacketReader.ReadByte();
            }

            if (HasWorld == 1)
            {
                GPUParticles.Deserialize(PacketReader);
            }
            else
            {
                GPUParticles.Clear(Rand);
            }

            XULWidget Artifacts = Game.SandV3.GetArtifacts();
            XULWidget Fountains = Game.SandV3.GetFountains();

            int Count = PacketReader.ReadInt32();
            for (int i = 0; i < Count; i++)
            {
                XULArtifactWidget.DeserializeUnknown(Fountains, PacketReader);
            }


            Count = PacketReader.ReadInt32();
            for (int i = 0; i < Count; i++)
            {
                XULArtifactWidget.DeserializeUnknown(Artifacts, PacketReader);
            }

            // Street goals exist only from version 3 onward; reading an older file leaves the
            // current goals as they are.
            if (Version >= 3)
            {
                GingerbreadHoliday.Street.DeserializeGoals(PacketReader);
            }

            return 0;
        }

        #endregion

        #region Clear
        /// <summary>
        /// Type 0 resets the simulation but keeps the widgets, type 1 also empties both containers,
        /// and other values do nothing.
        /// </summary>
        public override void Clear(byte Type)
        {
            switch (Type)
            {
                case 0:
                    Clear();
                    break;
                case 1:
                    ClearAll();
                    break;
            }

        }

        /// <summary>
        /// Replaces the grid with a fresh 64 by 64 array without removing the old bodies; Clear
        /// follows it with PhysicsInterface.Clear.
        /// </summary>
        public void ClearTerrain()
        {
            SolidParticleBodies = new BodyProxy[64, 64];
        }

        /// <summary>
        /// Resets the terrain slots, physics, the frame count and all 256 cursor slots, then
        /// reseeds Rand with a fixed seed before clearing the particles, so every clear starts from
        /// the same random sequence.
        /// </summary>
        public void Clear()
        {

            Game1 Game = Game1.GetGame();

            ClearTerrain();
            PhysicsInterface.Clear();
            FrameNumber = 0;

            Cursor = new SCursor[256];

            Rand = new Random(125251);
            GPUParticles.Clear(Rand);

            if (Game.XULBase != null)
            {
                if (Game.SandV3 != null)
                {
                    XULWidget Artifacts = Game.SandV3.GetArtifacts();
                    XULWidget Fountains = Game.SandV3.GetFountains();

                    if (Fountains != null)
                    {
                        // Rock artifacts lose their body references because the physics world was
                        // just cleared; the widgets themselves stay in their containers.
                        foreach (XULArtifactWidget Art in Fountains.Widgets)
                        {
                            ArtifactRock Artifact = Art as ArtifactRock;
                            if (Artifact != null)
                            {
                                Artifact.Body = null;
                            }
                        }
                    }

                    if (Artifacts != null)
                    {
                        foreach (XULArtifactWidget Art in Artifacts.Widgets)
                        {
                            ArtifactRock Artifact = Art as ArtifactRock;
                            if (Artifact != null)
                            {
                                Artifact.Body = null;
                            }
                        }
                    }
                }
            }

            ArtifactsToRemove.Clear();
        }

        /// <summary>
        /// Empties both containers, then runs Clear to reset the simulation state.
        /// </summary>
        public void ClearAll()
        {
            XULWidget Artifacts = Game.SandV3.GetArtifacts();
            XULWidget Fountains = Game.SandV3.GetFountains();

            if (Artifacts != null)
            {
                Artifacts.Clear();
            }

            if (Artifacts != null)
            {
                Fountains.Clear();
            }

            Clear();
        }

        #endregion

        #region Unprocessed XULGameEvents

        public override void DeleteAt(Vector2 Position, float Radius)
        {
        }


        public override void CreateSpout(Vector2 Position, int Type, int Size)
        {
        }

        public override void DeleteSpoutAt(Vector2 Position, float Radius)
        {
        }


        #endregion
    }
}
