/*
 * Tracks one collection goal: how many candies, nuts and stars must rest still inside a zone above
 * Position, with their placed colors tallied. Update is meant to run each frame. It rebuilds the
 * icon lists when the targets change, recounts the static rocks in the zone, and emits shimmer
 * particles while a jitter is pending. It also watches avatars crossing the goal and plays cues on
 * progress and completion. Draw reads the counts and jitter state that Update leaves behind.
 * Serialize and Deserialize exchange the targets, Position and Width in a fixed binary order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;
using System.IO;
namespace SandToy
{
    public class GingerbreadGoal
    {
        public byte TargetCandies { get; set; }
        public byte TargetNuts { get; set; }
        public byte TargetStars { get; set; }
        public byte TargetToys { get; set; }
        public byte PickyID { get; set; }
        /// <summary>
        /// Half-width of the zone: a widget counts only if its X is within Width of Position.X.
        /// </summary>
        public float Width { get; set; }

        public List<GoalItem> Candies = new List<GoalItem>();
        public List<GoalItem> Nuts = new List<GoalItem>();
        public List<GoalItem> Stars = new List<GoalItem>();
        GingerbreadHoliday Holiday;

        /// <summary>
        /// Sum of Colors, refreshed by Update; also drives jitter length and particle density.
        /// </summary>
        public int TotalColors;
        /// <summary>
        /// Frame number at which the current jitter ends; jitter is active while it is ahead of the
        /// current frame.
        /// </summary>
        public int JitterFrame;
        public int QueryFrame;
        public bool IsCompleted;
        public Vector2 Position;
        public int ActualCandies;
        public int ActualNuts;
        public int ActualStars;
        public int ActualToys;

        /// <summary>
        /// One entry per player, holding which side of Position that player's avatar was on last
        /// frame, so Update can detect crossings.
        /// </summary>
        public PlayerTracker[] PlayerTracker = new PlayerTracker[4];

        /// <summary>
        /// Count of counted rocks per color, indexed by the ColorTypes value cast to int.
        /// </summary>
        public int[] Colors = new int[10];

        static Vector2 CandySize = new Vector2(70, 70);
        static Vector2 NutSize = new Vector2(60, 48);
        static Vector2 StarGoalSize = new Vector2(80, 80);
        static Vector2 StarSize = new Vector2(100, 100);

        public Color LastColor = Color.White;

        static float Spacing = 80;

        public GingerbreadGoal(GingerbreadHoliday Holiday)
        {
            this.Holiday = Holiday;
            Width = 300;
        }
        public void Draw()
        {
            Vector2 Jitter = Vector2.Zero;

            // Frames of jitter left. Amplitude J*0.4 shrinks to zero as the jitter runs out, and
            // vertical motion is damped to a fifth. For example, J=30 gives a 12-unit swing.
            float J = JitterFrame - Game1.GetGame().SandV3.FrameNumber;
            if (J > 0)
            {
                float P = J / 3.0f;
                float A = J * 0.4f;
                float X = (float)Math.Cos(P) * A;
                float Y = (float)Math.Sin(P) * A * 0.2f;
                Jitter = new Vector2(X, Y);
            }

            GPUParticles GPUParticles = Holiday.GPUParticles;
            // Half the span of the widest row, used to center each row on Position. With 3 items
            // in the widest row: 80 * (3 - 1) * 0.5 = 80, so items sit at -80, 0 and 80.
            var width = Spacing * (Math.Max(Math.Max(TargetCandies, TargetNuts), TargetStars) - 1f);
            width *= 0.5f;
            var C = Position;

            if (IsCompleted)
            {
                var R = Game1.GetGame().Rand;
                var StarColor = new Color(195 + R.Next(30), 195 + R.Next(30), 195 + R.Next(30), 125 + R.Next(30));
                // Shown in place of the star row once complete; the color is re-rolled every draw,
                // so the star flickers around a light grey.
                GPUParticles.RenderArtifactSequence(C + Jitter + new Vector2(0, 100), 0, StarSize, Holiday.StarTexture, StarColor);
            }

            int Index = 0;

            foreach (GoalItem G in Candies)
            {
                // The first ActualCandies icons are drawn as filled, so list order decides which
                // ones light up.
                G.Draw(C + new Vector2(Spacing * Index - width, 0), Index < ActualCandies);
                ++Index;
            }

            if (TargetCandies > 0)
            {
                // Each non-empty row moves the next row to a smaller Y.
                C.Y -= CandySize.Y + 2;
            }

            Index = 0;

            foreach (GoalItem G in Nuts)
            {
                G.Draw(C + new Vector2(Spacing * Index - width, 0), Index < ActualNuts);
                ++Index;
            }

            if (TargetNuts > 0)
            {
                C.Y -= NutSize.Y + 12;
            }

            Index = 0;

            if (!IsCompleted)
            {
                foreach (GoalItem G in Stars)
                {
                    G.Draw(C + new Vector2(Spacing * Index - width, 0), Index < ActualStars);
                    ++Index;
                }
            }

            if (TargetStars > 0)
            {
                C.Y -= StarGoalSize.Y + 12;
            }

            // Outlines the counting zone: X within ±Width and Y from Position.Y to -1050, matching
            // the horizontal test in IsOutsideGoal. The texture loads lazily on first use.
            if (GPUParticles.ParticleProperties.EditToolMode == true)
            {
                if (Holiday.DebugTexture == null)
                {
                    Holiday.DebugTexture = Game1.GetGame().Content.Load<Texture2D>("Holiday/DebugSquare");
                }
                var P0 = new Vector2(Position.X - Width, Position.Y);
                var P1 = new Vector2(Position.X + Width, -1050);
                var X = (byte)50;
                var Color = new Microsoft.Xna.Framework.Color(X, X, X, X);
                GPUParticles.RenderArtifactSequence(0.5f * (P0 + P1), 0, P1 - P0, Holiday.DebugTexture, Color);
            }
        }
        /// <summary>
        /// Rebuilds the three icon lists with one GoalItem per target unit, each with its kind's
        /// size, texture and completed color. Update calls it whenever a list length differs from
        /// its target, for example after Deserialize changes the targets.
        /// </summary>
        public void CreateGoalItems()
        {
            Candies.Clear();
            Nuts.Clear();
            Stars.Clear();

            for (int i = 0; i < TargetCandies; ++i)
            {
                GoalItem G = new GoalItem(this);
                G.Size = CandySize;
                G.Texture = Holiday.CandyTexture;
                G.CompletedColor = Color.DeepPink;
                Candies.Add(G);
            }
            for (int i = 0; i < TargetNuts; ++i)
            {
                GoalItem G = new GoalItem(this);
                G.Size = NutSize;
                G.Texture = Holiday.NutTexture;
                G.CompletedColor = Color.SaddleBrown;
                Nuts.Add(G);
            }
            for (int i = 0; i < TargetStars; ++i)
            {
                GoalItem G = new GoalItem(this);
                G.Size = StarGoalSize;
                G.Texture = Holiday.StarOutlineTexture;
                G.CompletedColor = Color.Yellow;
                Stars.Add(G);
            }
        }

        public bool IsJittering()
        {
            return (JitterFrame - Game1.GetGame().SandV3.FrameNumber) > 0;
        }
        public void Jitter()
        {
            // Default length grows with the colors placed; for example, 5 colors gives 46 frames.
            Jitter(36 + TotalColors * 2);
        }
        public void Jitter(int Amount)
        {
            JitterFrame = Holiday.SandV3.FrameNumber + Amount;
        }
        /// <summary>
        /// Weighted pick by color count. For example, with two colors counted 2 and 1 (total 3), a
        /// Pick of 0 or 1 lands on the first and a Pick of 2 on the second. With nothing counted,
        /// Pick is 0, no running total exceeds it, and white is returned.
        /// </summary>
        Color GetRandomColorOpaque()
        {
            int Check = 0;
            int Pick = Game1.GetGame().Rand.Next(TotalColors);
            for (int i = 0; i < Colors.Count(); ++i)
            {
                Check += Colors[i];
                if (Check > Pick)
                {
                    switch ((ArtifactSpecification.ColorTypes)i)
                    {
                        case ArtifactSpecification.ColorTypes.None: return Color.White;
                        case ArtifactSpecification.ColorTypes.Red: return Color.Red;
                        case ArtifactSpecification.ColorTypes.Green: return Color.Green;
                        case ArtifactSpecification.ColorTypes.Blue: return Color.Blue;
                        case ArtifactSpecification.ColorTypes.Orange: return Color.Orange;
                        case ArtifactSpecification.ColorTypes.Purple: return Color.Purple;
                        case ArtifactSpecification.ColorTypes.Yellow: return Color.Yellow;
                        case ArtifactSpecification.ColorTypes.White: return Color.White;
                        case ArtifactSpecification.ColorTypes.Black: return Color.Black;
                        case ArtifactSpecification.ColorTypes.Rainbow:
                            var R = Game1.GetGame().Rand;
                            // Next(255) yields 0 to 254 per channel.
                            return new Color((int)(byte)R.Next(255), (byte)R.Next(255), (byte)R.Next(255), 255);
                    }
                }
            }
            return Color.White;
        }
        /// <summary>
        /// Dims the picked color to 80% and makes it translucent; for example, a channel of 255
        /// becomes 204, with alpha 100.
        /// </summary>
        Color GetRandomColor()
        {
            var C = GetRandomColorOpaque();
            C.R = (byte)(C.R * 80 / 100);
            C.G = (byte)(C.G * 80 / 100);
            C.B = (byte)(C.B * 80 / 100);
            C.A = (byte)100;
            return C;
        }

        /// <summary>
        /// Only P above 1 is clamped. For example, P=0.25 with C1.R=200 and C2.R=0 gives R=150.
        /// </summary>
        public static Color LerpColor(float P, Color C1, Color C2)
        {
            if (P > 1) P = 1;
            var nP = 1 - P;
            return new Color((byte)(P * C2.R + nP * C1.R), (byte)(P * C2.G + nP * C1.G), (byte)(P * C2.B + nP * C1.B), (byte)(P * C2.A + nP * C1.A));
        }
        public void Update()
        {
            var G = Game1.GetGame();
            var GPUParticles = G.SandV3.GPUParticles;

            // Keeps the icon lists in step with the targets before counting and drawing use them.
            if (Candies.Count != TargetCandies || Nuts.Count != TargetNuts || Stars.Count != TargetStars)
            {
                CreateGoalItems();
            }

            var WasComplete = IsCompleted;


            // Previous counts are kept so the collect cues below fire only when a count rises.
            var LastCandies = ActualCandies;
            var LastNuts = ActualNuts;
            var LastStars = ActualStars;

            ActualCandies = 0;
            ActualNuts = 0;
            ActualStars = 0;
            ActualToys = 0;
            TotalColors = 0;
            for (int i = 0; i < Colors.Count(); ++i)
            {
                Colors[i] = 0;
            }
            // Only static ArtifactRock widgets inside the zone with a specification are counted.
            // Ornaments, presents, gingerbread and any other kind skip the color tally as well.
            // Toys are counted but play no part in completion.
            foreach (XULArtifactWidget W in Holiday.SandV3.GetArtifacts().Widgets)
            {
                if (IsOutsideGoal(W) == false)
                {
                    var A = W as ArtifactRock;
                    if (A != null && A.Body != null && A.Body.IsStatic() && W.ArtifactSpecification != null)
                    {
                        switch (W.ArtifactSpecification.CandyType)
                        {
                            case ArtifactSpecification.CandyTypes.Ornament:
                                continue;
                            case ArtifactSpecification.CandyTypes.Present:
                                continue;
                            case ArtifactSpecification.CandyTypes.GingerBread:
                                continue;
                            case ArtifactSpecification.CandyTypes.Candy:
                            case ArtifactSpecification.CandyTypes.BigCandy:
                                ActualCandies++;
                                break;
                            case ArtifactSpecification.CandyTypes.NutShell:
                            case ArtifactSpecification.CandyTypes.Nut:
                                ActualNuts++;
                                break;
                            case ArtifactSpecification.CandyTypes.Star:
                                ActualStars++;
                                break;
                            case ArtifactSpecification.CandyTypes.Toy:
                                ActualToys++;
                                break;
                            default: continue;
                        }// Count the colors
                        // Color value 0 and values past the array end are not tallied.
                        if ((int)W.ArtifactSpecification.ColorType > 0 && (int)W.ArtifactSpecification.ColorType < Colors.Count())
                        {
                            Colors[(int)W.ArtifactSpecification.ColorType]++;
                            TotalColors++;
                        }
                    }
                }
            }

            var DeltaJitter = JitterFrame - G.SandV3.FrameNumber;
            if (DeltaJitter > 0)
            {
                var C0 = LastColor;
                var C1 = GetRandomColor();
                // Particle count is the remaining jitter frames plus half the colors, capped at
                // 70. For example, 40 frames and 10 colors give 45. Colors ramp from LastColor to
                // a new random color, and saving it makes the next frame continue from there.
                var Density = DeltaJitter + TotalColors / 2;
                if (Density > 70) Density = 70;
                for (int i = 0; i < Density; ++i)
                {
                    var C = LerpColor((float)i / (float)Density, C0, C1);
                    G.SandV3.WorldCursor.CreateParticles(GPUParticles, Position + new Vector2(0, 100), Game1.Stars, 30, 1, true, C, 10000, Vector2.Zero);
                }
                LastColor = C1;
            }

            // Assumes Street holds at least four avatars.
            for (int i = 0; i < 4; ++i)
            {
                bool LeftOf = false, Above = false;
                var Avatar = Holiday.Street.Avatars[i];
                var A = Avatar.GetCenterPosition();
                // Tests a point 270 units toward smaller Y from the avatar's center.
                A.Y -= 270;
                LeftOf = (A.X < Position.X);
                Above = (A.Y < Position.Y);

                if (Holiday.SandV3.FrameNumber > 30 && IsCompleted && Avatar.Active)
                {
                    // Fires when the avatar crosses either axis through Position since last frame,
                    // within radius 135 (squared distances compared). It restarts the jitter only
                    // when fewer than 10 frames remain, so a running shimmer is not cut short.
                    if (PlayerTracker[i].LeftOf != LeftOf || PlayerTracker[i].Above != Above)
                    {
                        var R = 135.0f;
                        if (Vector2.DistanceSquared(A, Position) < (R * R))
                        {
                            if ((JitterFrame - G.SandV3.FrameNumber) < 10)
                            {
                                Jitter(22 + (int)(TotalColors * 1.5f));
                                G.Audio.PlayCue("EndGameStar");
                            }
                        }
                    }
                }
                // Updated every frame, even when inactive, so crossings are measured only between
                // consecutive frames.
                PlayerTracker[i].LeftOf = LeftOf;
                PlayerTracker[i].Above = Above;
            }

            // A zero target is met at once; toys are not required.
            IsCompleted = ((ActualCandies >= TargetCandies) && (ActualNuts >= TargetNuts) && (ActualStars >= TargetStars));

            // The frame guard keeps cues silent while the first frames fill the counts from zero.
            if (WasComplete == false && IsCompleted && G.SandV3.FrameNumber > 10)
            {
                Game1.GetGame().Audio.PlayCue("CompleteStar");
                Jitter();
                LastColor = GetRandomColor();
            }

            if ((Game1.GetGame().SandV3.FrameNumber > 10) && IsCompleted == false)
            {
                // The cue plays only while that kind was still short of its target and its count
                // went up.
                if (LastCandies < TargetCandies && ActualCandies > LastCandies)
                {
                    Game1.GetGame().Audio.PlayCue("CollectCandy");
                }
                if (LastNuts < TargetNuts && ActualNuts > LastNuts)
                {
                    Game1.GetGame().Audio.PlayCue("CollectNut");
                }
                if (LastStars < TargetStars && ActualStars > LastStars)
                {
                    Game1.GetGame().Audio.PlayCue("CollectOrnament");
                }
            }
        }
        /// <summary>
        /// Outside if the horizontal distance exceeds Width or the widget's Y is greater than
        /// Position.Y; squares avoid taking an absolute value.
        /// </summary>
        bool IsOutsideGoal(XULArtifactWidget Artifact)
        {
            var DX = Position.X - Artifact.Position.X;
            if (DX * DX > Width * Width)
            {
                return true;
            }
            if (Artifact.Position.Y > Position.Y)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// Writes 18 bytes: five target/ID bytes, a mask byte, then Position.X, Position.Y and
        /// Width as floats. Deserialize must read the same order.
        /// </summary>
        public uint Serialize(BinaryWriter PacketWriter)
        {
            byte DataMask = 0;

            PacketWriter.Write(TargetCandies);
            PacketWriter.Write(TargetNuts);
            PacketWriter.Write(TargetStars);
            PacketWriter.Write(TargetToys);
            PacketWriter.Write(PickyID);
            PacketWriter.Write(DataMask);
            PacketWriter.Write(Position.X);
            PacketWriter.Write(Position.Y);
            PacketWriter.Write(Width);

            return 0;
         }
        /// <summary>
        /// Reads the layout written by Serialize. Changing targets here makes the next Update
        /// rebuild the icon lists.
        /// </summary>
        public uint Deserialize(BinaryReader PacketReader)
        {
            TargetCandies = PacketReader.ReadByte();
            TargetNuts = PacketReader.ReadByte();
            TargetStars = PacketReader.ReadByte();
            TargetToys = PacketReader.ReadByte();
            PickyID = PacketReader.ReadByte();
            byte DataMask  = PacketReader.ReadByte();
            Position.X = PacketReader.ReadSingle();
            Position.Y = PacketReader.ReadSingle();
            Width = PacketReader.ReadSingle();

            return 0;
        }
    }
}
