/*
 * Runs a walking character on a fixed ground line that carries, drops, throws and steals artifacts
 * on the gingerbread street. Each frame, Update moves it by Velocity. Once it passes
 * GoalPosition.X, it releases what it carries: snowballs are thrown at an avatar and anything else
 * is dropped. Characters that take items also try, one frame in five, to grab a nearby artifact.
 * Past X = -3000 it wraps to X = 2400, and UpdateArtifact rolls new anger, a new carried item and
 * a new goal. A held artifact stays out of the simulation until it is released with
 * GetArtifacts().AddChild, and meanwhile Draw slides it from LastArtifactPosition into the hand.
 */
namespace SandToy
{
    using Microsoft.Xna.Framework;
    using Microsoft.Xna.Framework.Graphics;
    using Microsoft.Xna.Framework.Input;
    using System;
    using System.Linq;
    using XUL;

    public class CandyMan
    {
        /// <summary>
        /// The carried artifact, or null when empty-handed; DropItem and ThrowItem only act when
        /// this is set.
        /// </summary>
        public XULArtifactWidget HasArtifact;
        public Vector2 Position = new Vector2(0, GroundPosition);
        /// <summary>
        /// X stays at -8 in the shown code, so every character walks leftward; only Y changes,
        /// through gravity, the ramp and landing.
        /// </summary>
        public Vector2 Velocity = new Vector2(-8, 0);
        public Vector2 Size = Vector2.One * 200;
        public Texture2D Texture, BlinkTexture, HitTexture, ArtifactTexture;

        /// <summary>
        /// Frames of blink texture left, counted down in Update.
        /// </summary>
        public int Blinking;
        /// <summary>
        /// Compared with FrameNumber % 5, so each character only tries TryTakeItem on one frame in
        /// five; UpdateArtifact also compares it with TotalPlayers.
        /// </summary>
        public int ElfFrame;
        public ArtifactSpecification ArtifactSpecification;

        public float CollisionRadius = 164;

        private GingerbreadHoliday GingerbreadHoliday;

        /// <summary>
        /// TakesItems and DropsItems start from IsBad but are recomputed on every UpdateArtifact.
        /// </summary>
        public bool IsBad, TakesItems, DropsItems, IsKrampus, IsHit;
        /// <summary>
        /// PlayerTarget indexes Street.Avatars (0 to 3) for thrown snowballs; Anger drops by one
        /// per respawn, is capped at 4, and while positive makes bad characters carry snowballs.
        /// </summary>
        public int PlayerTarget, Anger;

        /// <summary>
        /// Interpolation factor from 0 to 1 between LastArtifactPosition and the hand, advanced in
        /// Draw.
        /// </summary>
        public float Slide;
        private const float GroundPosition = -1100;

        /// <summary>
        /// Only X is used: a carried item is released once Position.X falls below it, and
        /// TryTakeItem only acts after that point.
        /// </summary>
        public Vector2 GoalPosition = Vector2.Zero;
        public Vector2 LastArtifactPosition;

        /// <summary>
        /// Type 0 and 1 give 250x300 elves, and type 2 gives a 400x400 Krampus whose blink texture
        /// is its normal one; any other Type leaves the textures unset and the size at 200x200.
        /// </summary>
        public CandyMan(GingerbreadHoliday GingerbreadHoliday, bool IsBad, int Type)
        {
            this.GingerbreadHoliday = GingerbreadHoliday;
            this.IsBad = IsBad;
            TakesItems = IsBad;
            DropsItems = !IsBad;
            switch (Type)
            {
                case 0:
                    Texture = GingerbreadHoliday.ElfTexture;
                    HitTexture = GingerbreadHoliday.ElfHitTexture;
                    BlinkTexture = GingerbreadHoliday.ElfBlinkTexture;
                    Size = new Vector2(250, 300);
                    break;
                case 1:
                    Texture = GingerbreadHoliday.BadElfTexture;
                    HitTexture = GingerbreadHoliday.BadElfHitTexture;
                    BlinkTexture = GingerbreadHoliday.BadElfBlinkTexture;
                    Size = new Vector2(250, 300);
                    break;
                case 2:
                    Texture = GingerbreadHoliday.BadElf2Texture;
                    HitTexture = GingerbreadHoliday.BadElf2HitTexture;
                    BlinkTexture = GingerbreadHoliday.BadElf2Texture;
                    Size = Vector2.One * 400;
                    IsKrampus = true;
                    break;
            }
            ArtifactTexture = GingerbreadHoliday.PresentTexture;
            HasArtifact = null;
        }

        public void ClearArtifact()
        {
            HasArtifact = null;
        }

        /// <summary>
        /// Takes the artifact out of the simulation while it is carried, and records where it was
        /// so Draw slides it from there, starting at Slide 0.
        /// </summary>
        public void TakeArtifact(XULArtifactWidget Artifact)
        {
            HasArtifact = Artifact;
            GingerbreadHoliday.RemoveArtifactFromSim(Artifact);
            LastArtifactPosition = HasArtifact.Position;
            Slide = 0;
        }

        /// <summary>
        /// Next(11) returns 0..10: 5/11 common, 3/11 uncommon, 2/11 rare and 1/11 special, since
        /// cases 3 to 5 pick rare two times in three. This shares RandPresentOrder with the
        /// Activated draws, so both come from one sequence.
        /// </summary>
        private string GetPresent()
        {
            PlayingStreet street = GingerbreadHoliday.Street;
            Random rand = Game1.GetGame().SandV3.GingerbreadHoliday.RandPresentOrder;
            switch (rand.Next(11))
            {
                case 0:
                case 1:
                case 2:
                    return "Present" + street.UncommonPresentName;
                case 3:
                case 4:
                case 5:
                    if (rand.Next(3) != 0)
                    {
                        return "Present" + street.RarePresentName;
                    }
                    return "Present" + street.SpecialPresentName;
                default:
                    return "Present" + street.CommonPresentName;
            }
        }

        /// <summary>
        /// Called at each respawn. Artifact is assigned in several steps and the last one wins, so
        /// a snowball from anger replaces a present or the star.
        /// </summary>
        public void UpdateArtifact()
        {
            Slide = 0;

            if (Anger > 0)
            {
                Anger--;
            }
            TakesItems = IsBad;
            DropsItems = !IsBad;

            String Artifact = null;

            PlayingStreet street = GingerbreadHoliday.Street;

            if (IsKrampus)
            {
                TakesItems = true;
                DropsItems = false;

                // On street 13, while no star has been earned and the first goal holds at least 15
                // candies plus nuts, Krampus brings the star instead of taking items.
                if (GingerbreadHoliday.CurrentStreet == 13 && street.StarCount == 0 &&
                    street.Goals.Count > 0 && (street.Goals[0].ActualCandies + street.Goals[0].ActualNuts >= 15))
                {
                    GingerbreadHoliday.SandV3.GPUParticles.ParticleProperties.NextScale = 1.6f;
                    Artifact = "Star";
                    TakesItems = false;
                    DropsItems = false;
                }
            }

            // A calm Krampus gets angry one time in ten. Up to 8 random indices 0..3 are tried,
            // and Anger becomes 1 only on an active avatar; otherwise PlayerTarget keeps the last
            // index tried.
            if (IsKrampus && Anger == 0 && Game1.GetGame().Rand.Next(10) == 0)
            {
                for (int i = 0; i < 8; i++)
                {
                    PlayerTarget = Game1.GetGame().Rand.Next(4);
                    if (GingerbreadHoliday.Street.Avatars[PlayerTarget].Active)
                    {
                        Anger++;
                        break;
                    }
                }
            }

            // Stays 0 unless a present is rolled, and is copied onto the created artifact.
            int Activated = 0;
            // Characters that don't take items bring a present when the street has fewer than 6,
            // WantPresents beats a roll of 0..2, and the artifact count is below MaxArtifacts.
            if (GingerbreadHoliday.Street.PresentCount < 6 && !IsKrampus && !TakesItems && GingerbreadHoliday.Street.WantPresents() >
                GingerbreadHoliday.SandV3.Rand.Next(3) && GingerbreadHoliday.SandV3.GetArtifacts().Widgets.Count < GingerbreadHoliday.MaxArtifacts)
            {
                Artifact = GetPresent();
                Activated = GingerbreadHoliday.RandPresentOrder.Next();
            }
            // On frame 0 with no artifacts in play, bad characters whose ElfFrame is at most
            // TotalPlayers become droppers and bring a present.
            if (GingerbreadHoliday.SandV3.FrameNumber == 0 && IsBad && ElfFrame <= GingerbreadHoliday.Street.TotalPlayers
                && GingerbreadHoliday.SandV3.GetArtifacts().Widgets.Count() == 0)
            {
                TakesItems = false;
                DropsItems = true;
                Artifact = GetPresent();
                Activated = GingerbreadHoliday.RandPresentOrder.Next();
            }

            // A hit adds 2; with the cap below, Anger 3 becomes 5 and then 4.
            if (IsHit)
            {
                Anger += 2;
            }
            if (Anger > 4)
            {
                Anger = 4;
            }

            // The snowball overrides any earlier pick, and DropsItems makes Update release it at
            // the goal.
            if (IsBad || GingerbreadHoliday.Street.PresentCount > 3)
            {
                if (Anger > 0)
                {
                    Artifact = "Snowball";
                    DropsItems = true;
                }
            }

            // The artifact is created through the particle system and taken straight back out of
            // the simulation. LastArtifactPosition is the character itself, so the slide starts at
            // its body.
            if (Artifact != null)
            {
                if (GingerbreadHoliday.CurrentStreet == 13)
                {
                    GingerbreadHoliday.SandV3.GPUParticles.ParticleProperties.NextScale = 1.6f;
                }
                GPUParticles g = GingerbreadHoliday.SandV3.GPUParticles;
                g.ParticleProperties.CreateArtifact(Artifact);
                HasArtifact = g.ParticleProperties.LastCreatedArtifact;
                LastArtifactPosition = Position;
                GingerbreadHoliday.RemoveArtifactFromSim(HasArtifact);
                HasArtifact.Activated = Activated;
            }

            // Next's upper bound is exclusive: takers get goals from -2000 to 2847, and droppers
            // from -2000 to 1999.
            if (TakesItems)
            {
                GoalPosition.X = GingerbreadHoliday.SandV3.Rand.Next(-2000, 2848);
            }
            else
            {
                GoalPosition.X = GingerbreadHoliday.SandV3.Rand.Next(-2000, 2000);
            }
        }

        public void HitSound()
        {
            if (IsKrampus)
            {
                Game1.GetGame().Audio.PlayCue("ElfHit2");
            }
            else
            {
                Game1.GetGame().Audio.PlayCue("ElfHit");
            }
        }

        /// <summary>
        /// Places the artifact 80 above the character's position. A rock is launched at three times
        /// the walking velocity, (-24, 0) for a character on the ground. The artifact then rejoins
        /// the simulation.
        /// </summary>
        public void DropItem()
        {
            if (HasArtifact == null)
            {
                return;
            }
            HasArtifact.Position = new Vector2(Position.X, 80 + Position.Y);
            XULWidget Artifacts = GingerbreadHoliday.SandV3.GetArtifacts();

            ArtifactRock rock = HasArtifact as ArtifactRock;
            if (rock != null)
            {
                /**
                 * Unfortunately, the elves make all of the regular artifacts
                 * fly really hard.
                 */
                rock.NextVelocity = Velocity * 3;
            }

            Artifacts.AddChild(HasArtifact);
        }

        public void ThrowItem()
        {
            if (HasArtifact == null)
            {
                return;
            }
            // Snowballs are marked Activated = 1 with Lastplayer -1 before launch.
            Game1.GetGame().Audio.PlayCue("Swipe4");
            HasArtifact.Position = new Vector2(Position.X, 80 + Position.Y + 100);
            XULWidget Artifacts = GingerbreadHoliday.SandV3.GetArtifacts();

            ArtifactRock rock = HasArtifact as ArtifactRock;
            if (rock != null)
            {
                if (rock.ArtifactSpecification.SpecialAbility == ArtifactSpecification.SpecialAbilities.Snowball)
                {
                    rock.Activated = 1;
                    rock.Lastplayer = -1;
                }
                /**
                 * Unfortunately, the elves make all of the regular artifacts
                 * fly really hard.
                 */
                rock.NextVelocity = Velocity * 3;
                /*
                 * We want to throw this at the player, not just launch
                 * in a straight line.
                 */
                Vector2 target = GingerbreadHoliday.Street.Avatars[PlayerTarget].GetCenterPosition();
                // The aimed velocity replaces the 3x velocity. Its speed is 50 + min(distance,
                // 150), so from 50 to 200; a target 1000 away gets 200. Y then gains 0.03 per unit
                // of horizontal gap, so a 1000 gap adds 30 and arcs the throw.
                rock.NextVelocity = target - Position;
                rock.NextVelocity.Normalize();
                rock.NextVelocity *= 50 + MathHelper.Min(Vector2.Distance(target, Position), 150);
                rock.NextVelocity.Y += MathHelper.Distance(rock.Position.X, target.X) * 0.03f;
            }

            Artifacts.AddChild(HasArtifact);
        }

        /// <summary>
        /// Blinking still ticks when elves are disabled; movement, releasing, taking, wrapping and
        /// gravity do not.
        /// </summary>
        public void Update()
        {
            if (Blinking > 0)
            {
                Blinking--;
            }
            // One chance in 120 per frame to blink for 5 to 10 frames.
            if (Game1.GetGame().Rand.Next(120) == 0)
            {
                Blinking = Game1.GetGame().Rand.Next(6) + 5;
            }

            if (!GingerbreadHoliday.SandV3.GPUParticles.ParticleProperties.ElvesEnabled)
            {
                return;
            }

            Position += Velocity * GingerbreadHoliday.FrameTime();

            // A hit character always drops, even a snowball; only unhit characters throw.
            if (DropsItems || IsHit)
            {
                if (HasArtifact != null && (Position.X < GoalPosition.X || IsHit))
                {
                    ArtifactRock rock = HasArtifact as ArtifactRock;
                    if (!IsHit && rock != null &&
                        rock.ArtifactSpecification.SpecialAbility == ArtifactSpecification.SpecialAbilities.Snowball)
                    {
                        ThrowItem();
                        ClearArtifact();
                    }
                    else
                    {
                        DropItem();
                        ClearArtifact();
                    }
                }
            }

            /**
             * We stagger the frame number to reduce the amount of CPU
             * taken by each Sim.
             */
            if (TakesItems && !IsHit && ElfFrame == GingerbreadHoliday.SandV3.FrameNumber % 5)
            {
                TryTakeItem();
            }

            // Wrapping clears the held artifact without releasing it, rolls new state, and revives
            // a hit character.
            if (Position.X < -3000)
            {
                ClearArtifact();
                Position.X = 2400;
                UpdateArtifact();
                IsHit = false;
            }

            /**
             * Always on the ground.
             */
            if (Position.Y > GroundPosition)
            {
                Velocity.Y -= 1.4f;
            }
            if (Position.Y < GroundPosition && !IsHit)
            {
                Position.Y = GroundPosition;
                Velocity.Y = 0;
                Game1.GetGame().Audio.PlayCue("LandJump");
            }
            // Put the dead elves off into anywhere:
            if (Position.Y < -10000 && IsHit)
            {
                Position.Y = -10000;
            }

            /**
             * Do the ramp for the pickup truck.
             */
            if (GingerbreadHoliday.CurrentStreet == 9 && !IsHit && Position.X < 1100 && Position.X > 870)
            {
                Velocity.Y += 10;
                if (Velocity.Y > 40)
                {
                    Velocity.Y = 40;
                }
            }
        }

        /// <summary>
        /// Only empty-handed characters that are past their goal try to take, and only when the
        /// street has more than 8 unstuck artifacts. The search is centred 100 units to the right
        /// of the character.
        /// </summary>
        private void TryTakeItem()
        {
            if (HasArtifact != null || Position.X >= GoalPosition.X
                || GingerbreadHoliday.Street.UnstuckArtifacts <= 8)
            {
                return;
            }
            XULArtifactWidget Artifact = null;
            Single distance = 0;
            GingerbreadHoliday.SandV3.FindClosestArtifact(Position - new Vector2(-100, 0), ref distance,
                ref Artifact, false, -1);
            ArtifactRock target = Artifact as ArtifactRock;
            // Rejects anything that is not a rock with a specification, is at most 960 in age, or
            // is a toy or a star.
            if (target == null || target.ArtifactSpecification == null
                || target.Age() <= 960 || target.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Toy
                || target.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Star)
            {
                return;
            }

            // An icing bag is left alone while IcingBagCount is exactly 1.
            if (target.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Icing &&
                GingerbreadHoliday.Street.IcingBagCount == 1)
            {
                return;
            }
            // We want to make sure that Excl. Int. presents get taken all the time
            if (target.Body == null || !target.Body.IsStatic() ||
                (target.ArtifactSpecification != null &&
                target.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Present))
            {
                // The limit is 200 squared, so distance is squared here. Setting the goal to
                // negative infinity means Position.X < GoalPosition.X can't hold, so the item is
                // kept until the wrap.
                if (distance < 200 * 200)
                {
                    // We also want the elf to take the item if it can
                    // Avoid the Sim taking the item:
                    GoalPosition.X = Single.NegativeInfinity;
                    TakeArtifact(Artifact);
                }
            }
        }

        /// <summary>
        /// Alpha is 90 - (Y + 1200) / 5 with integer division: on the ground at -1100 that is 70,
        /// and it fades as the character rises. A Krampus is measured at ground level.
        /// </summary>
        public void DrawShadow()
        {
            Vector2 EffectPos = Position;
            if (IsKrampus)
            {
                EffectPos.Y = GroundPosition;
            }
            // If we are on the ground, and hit by a krampus, the krampus shadow gets in the way, so don't draw:
            if (IsHit && (EffectPos.Y < GroundPosition))
            {
                return;
            }

            int mul = 90 - ((int)(EffectPos.Y + 1200) / 5);
            GingerbreadHoliday.GPUParticles.RenderArtifactSequence(
                new Vector2(EffectPos.X - 30, -1200), 0,
                new Vector2(Size.X * 1.5f, Size.Y * 0.9f),
                GingerbreadHoliday.Darken, new Color(0, 0, 0, mul));
        }

        /// <summary>
        /// Slide grows 0.08 per draw and reaches the clamp of 1 after 13 draws. The hit texture
        /// takes priority over the blink texture.
        /// </summary>
        public void Draw()
        {
            if (HasArtifact != null)
            {
                Slide += 0.08f;
            }
            if (Slide > 1)
            {
                Slide = 1;
            }



            Vector2 size = Size;
            Texture2D tex = Texture;
            if (Blinking > 0)
            {
                tex = BlinkTexture;
            }
            if (IsHit)
            {
                tex = HitTexture;
            }
            // A hit Krampus also draws its sleigh at ground level, and its body is drawn 266 wide.
            if (IsKrampus && IsHit)
            {
                Vector2 EffectPos = Position;
                EffectPos.Y = GroundPosition;
                GingerbreadHoliday.GPUParticles.RenderArtifactSequence(EffectPos, 0, size,
                    GingerbreadHoliday.BadElf2SleighTexture);

                size.X = 266;
            }
            GingerbreadHoliday.GPUParticles.RenderArtifactSequence(Position, 0, size, tex);
            if (HasArtifact != null)
            {
                GPUParticles gpu = Game1.GetGame().SandV3.GPUParticles;
                // The hand point is 60 left of the body; the drawn position lerps toward it from
                // LastArtifactPosition.
                HasArtifact.SetCenterPosition(Position + new Vector2(-60, 0));
                Vector2 artifactpos = HasArtifact.CenterPosition();
                artifactpos = Vector2.Lerp(LastArtifactPosition, artifactpos, Slide);
                gpu.RenderArtifactSequence(artifactpos, -HasArtifact.Rotation,
                    HasArtifact.GetSize(), HasArtifact.Texture, Color.White);
            }
        }
    }
}
