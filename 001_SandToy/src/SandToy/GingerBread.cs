/*
 * Gingerbread agents move an ArtifactRock each frame. They turn its queued NextVelocity into
 * per-frame motion, apply gravity, and snap it onto terrain or the street ground. Some also throw
 * snowballs at players on a randomized countdown. The base GingerAgent handles physics, facing,
 * hits and throwing, and the subclasses add walking, hopping or throwing on top of base.Update.
 * Each subclass checks IsDying after the base update so a hit agent falls without acting.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
namespace SandToy
{
    public class GingerAgent : ITarget
    {
        protected float Direction;
        protected int AnimationFrame;
        public ArtifactRock Artifact = null;
        protected Game1 Game;
        private SandV3 SandV3;

        /// <summary>
        /// Once set by OnHit, further hits are ignored and Update skips collision, so the agent
        /// falls through the ground.
        /// </summary>
        protected bool IsDying = false;
        protected bool CreateEnemyOnHit = false;
        protected float AvatarSpeed;
        protected Vector2 Velocity = Vector2.Zero;
        protected float RunSpeed = 14.0f;
        protected float Gravity = -1.8f;
        protected float JumpVelocity = 34.0f;
        protected bool OnGround;
        protected bool WantsToDrop = false;
        /// <summary>
        /// Distance from the artifact's position down to its feet for the street-ground check;
        /// TerrainFootOffset is the shorter offset used for terrain.
        /// </summary>
        private Vector2 FootOffset = new Vector2(0.0f, -200.0f);
        private Vector2 TerrainFootOffset = new Vector2(0.0f, -100.0f);
        public GingerAgent(ArtifactRock Artifact)
        {
            this.Artifact = Artifact;
            this.Game = Game1.GetGame();
            this.SandV3 = ((SandGameClass)Game).SandV3;
            this.Velocity = Artifact.NextVelocity;
        }
        /// <summary>
        /// A point goes to the projectile's last player only when it is in 0 to 3 and the goal
        /// layer is not completing. Agent snowballs carry Lastplayer -1, so they never score.
        /// </summary>
        public void OnHit(ArtifactRock Projectile)
        {
            if (this.IsDying) return;
            Game1.GetGame().Audio.PlayCue("ElfHit");
            if (Projectile != null)
            {
                if (((SandGameClass)Game1.GetGame()).SandV3.GingerbreadHoliday.Street.GoalLayer.Completing == 0)
                {
                    if (Projectile.Lastplayer >= 0 && Projectile.Lastplayer < 4) SandV3.Avatars.Avatars[Projectile.Lastplayer].Points++;
                }
            }
            IsDying = true;
            ((SandGameClass)Game).SandV3.GingerbreadHoliday.Street.GingerAnger++;
        }
        /// <summary>
        /// Speed is 50 plus the distance to the target capped at 150, and then an upward lift of 3%
        /// of the horizontal distance plus 30 is added. Example: a target 100 units to the right at
        /// the same height gives a speed of 150 and then Y = 100 * 0.03 + 30 = 33, so the velocity
        /// is (150, 33).
        /// </summary>
        public void AimSnowball(ArtifactRock Rock, Vector2 Target)
        {
            Rock.NextVelocity = Target - Rock.Position;
            Rock.NextVelocity.Normalize();
            Rock.NextVelocity *= (50f + MathHelper.Min(Vector2.Distance(Target, Rock.Position), 150f));
            Rock.NextVelocity.Y += MathHelper.Distance(Rock.Position.X, Target.X) * 0.03f + 30f;
        }
        /// <summary>
        /// Makes up to eight random picks among the four avatar slots and returns the first active
        /// one; if none is found, it falls back to the primary player.
        /// </summary>
        public int ChooseRandomTarget()
        {
            int I = (int)Game1.GetGame().PrimaryPlayer;
            
            for (int i = 0; i < 8; i++)
            {
                I = Game1.GetGame().Rand.Next(4);
                if (((SandGameClass)Game1.GetGame()).SandV3.Avatars.Avatars[I].Active) return I;
            }
            return (int)Game1.GetGame().PrimaryPlayer;
        }
        /// <summary>
        /// Activated is a countdown. At 0 it is reloaded with 180 to 599 frames, the snowball is
        /// thrown on the call that brings it down to 1, and the next call takes it to 0 and reloads
        /// it. Nothing counts down while the goal is completing.
        /// </summary>
        public void ThrowSnowball()
        {
            if (((SandGameClass)Game1.GetGame()).SandV3.GingerbreadHoliday.Street.GoalLayer.Completing > 0) return;
            if (Artifact.Activated > 0) Artifact.Activated--;
            if (Artifact.Activated == 1)
            {
                Game.Audio.PlayCue("Swipe4", Artifact.Emitter);
                ParticleProperties PP = SandV3.GPUParticles.ParticleProperties;
                PP.NextPosition = Artifact.Position;
                ArtifactRock A = PP.CreateArtifact("Snowball", false) as ArtifactRock;
                if (A == null) return;
                A.Lastplayer = -1;
                A.Activated = 1;
                ((SandGameClass)Game1.GetGame()).SandV3.ArtifactLayer.ArtifactsToAdd.Add(A);
                AimSnowball(A, SandV3.Avatars.Avatars[ChooseRandomTarget()].Position2D());
            }
            if (Artifact.Activated == 0) Artifact.Activated = 180 + Game.Rand.Next(420);
        }
        /// <summary>
        /// Only checked while not moving upward, so a jump can pass up through terrain. The
        /// position is snapped so the feet rest on the body's top edge, scaled by BodyScale plus
        /// 31.99.
        /// </summary>
        private bool TerrainCollide()
        {
            if (Velocity.Y > 0.0) return false;
            BodyProxy BP = ((SandGameClass)Game).SandV3.TerrainLayer.GetTerrainData(new Vector2(Artifact.Position.X, Artifact.Position.Y) + TerrainFootOffset);
            if (BP != null)
            {
                float TerrainTop = BP.GetPosition().Y * XULArtifactWidget.BodyScale + 31.99f;
                Artifact.Position.Y = (TerrainTop - TerrainFootOffset.Y);
                return true;
            }
            return false;
        }
        /// <summary>
        /// On street 9, X between -335 and 700 has no ground at all. X between -435 and 800 has
        /// none below Y -1160, and anywhere below Y -1360 has none either, so agents fall there.
        /// </summary>
        private bool GroundCollide()
        {
            if (((SandGameClass)Game1.GetGame()).SandV3.GingerbreadHoliday.Town.CurrentStreet == 9)
            {
                if ((Artifact.Position.X > -335.0) && (Artifact.Position.X < 700.0)) return false;
                if (((Artifact.Position.X > -435.0) && (Artifact.Position.X < 800.0) && (Artifact.Position.Y < -1160.0)) || (Artifact.Position.Y < -1360.0)) return false;
            }
            float ground = AvatarBasic2D.GetGroundPosition();
            if (Artifact.Position.Y + FootOffset.Y < ground)
            {
                Artifact.Position.Y = ground - FootOffset.Y;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Vertical speed is 34 to 43 and horizontal speed is 0.7 * 14 = 9.8 with a random sign,
        /// and the rock is raised by 30.
        /// </summary>
        public void Jump()
        {
            Velocity.Y = JumpVelocity + Game.Rand.Next(10);
            Velocity.X = RunSpeed * 0.7f;
            Artifact.Position.Y += 30;
            if (Game.Rand.Next(2) == 0)
            {
                Velocity.X = -Velocity.X;
            }
        }
        /// <summary>
        /// The sprite is mirrored by flipping the sign of Size.X to match Direction. A queued
        /// NextVelocity is converted once to per-frame units (times BodyScale, divided by 60) and
        /// then cleared. Fall speed is capped at -32, landing zeroes all velocity, and UseAlt shows
        /// the airborne frame. Living agents are kept within X of ±2000.
        /// </summary>
        public virtual void Update()
        {
            AnimationFrame++;
            if ((Direction < 0 && Artifact.Size.X > 0.0) || (Direction > 0 && Artifact.Size.X < 0.0)) Artifact.Size.X = -Artifact.Size.X;
            if (Artifact.NextVelocity != Vector2.Zero)
            {
                Velocity.Y = Artifact.NextVelocity.Y * XULArtifactWidget.BodyScale / 60f;
                Velocity.X = Artifact.NextVelocity.X * XULArtifactWidget.BodyScale / 60f;
                Artifact.NextVelocity = Vector2.Zero;
            }
            if (Velocity.Y < -32.0) Velocity.Y = -32f;
            Artifact.Position += Velocity;
            OnGround = false;
            if (!IsDying)
            {
                if (!WantsToDrop) OnGround |= TerrainCollide();
                OnGround |= GroundCollide();
            }
            if (OnGround) Velocity = Vector2.Zero;
            Artifact.UseAlt = !OnGround;
            // Gravity is added after the landing check, so a grounded agent still carries one
            // frame of downward speed into the next collision test.
            Velocity.Y += Gravity * Game.FrameTime();
            Artifact.Rotation = 0f;
            if (IsDying) return;
            if (Artifact.Position.X < -2000f || Artifact.Position.X > 2000f) Velocity.X = 0f;
            Artifact.Position.X = MathHelper.Clamp(Artifact.Position.X, -2000f, 2000f);
        }
    }
    public class WalkingAgent : GingerAgent
    {
        /// <summary>
        /// Rand.Next(4) - 1 gives -1, 0, 1 or 2, and 2 becomes 0. So standing still has odds of
        /// 1/2, and each direction has odds of 1/4.
        /// </summary>
        private void ChangeDirection()
        {
            Direction = (float)(Game.Rand.Next(4) - 1.0);
            AnimationFrame = 0;
            if (Direction > 1f) Direction = 0f; 
        }
        public WalkingAgent(ArtifactRock Artifact) : base(Artifact)
        {
            AvatarSpeed = 8f;
            ChangeDirection();
        }
        /// <summary>
        /// On the ground, each frame has a 1 in 1140 chance to jump and a 1 in 120 chance to change
        /// direction. The walk alternates frames: UseAlt is on for animation frames 0 to 9, and the
        /// counter restarts after 20. At ±2000 the agent turns back toward the middle.
        /// </summary>
        public override void Update() 
        {
            base.Update();
            if (IsDying) return;
            if (OnGround && Game.Rand.Next(1140) == 0)
            {
                Jump();
                AnimationFrame = 0;
            }
            if (OnGround && Game.Rand.Next(120) == 0) ChangeDirection();
            if (OnGround)
            {
                Artifact.Position.X += Direction * AvatarSpeed;
                Artifact.UseAlt = (AnimationFrame < 10);
                if (AnimationFrame > 20) AnimationFrame = 0;
                if (Direction == 0) Artifact.UseAlt = false;
                if (Artifact.Position.X <= -2000 && Direction == -1) Direction = 1;
                if (Artifact.Position.X >= 2000 && Direction == 1) Direction = -1;
            }
        }
    }
    public class WalkingEnemyAgent : WalkingAgent
    {
        /// <summary>
        /// Walks slightly faster than the base walker and also throws snowballs.
        /// </summary>
        public WalkingEnemyAgent(ArtifactRock Artifact) : base(Artifact){this.AvatarSpeed = 9f;}
        public override void Update()
        {
            base.Update();
            if (IsDying) return;
            ThrowSnowball();
        }
    }
    public class JumpingAgent : GingerAgent
    {
        public JumpingAgent( ArtifactRock Artifact ) : base( Artifact ) { }
        /// <summary>
        /// Stays in place apart from jumps, throws snowballs, and jumps with 1 in 300 odds per
        /// frame on the ground.
        /// </summary>
        public override void Update() 
        {
            base.Update();
            if (IsDying) return;
            ThrowSnowball();
            if (OnGround && Game.Rand.Next(300) == 0) Jump();
        }                
    }
    public class HappyAgent : GingerAgent
    {
        public HappyAgent(ArtifactRock Artifact) : base(Artifact) { }
        /// <summary>
        /// Hops straight up with 1 in 30 odds per frame on the ground. Setting Direction to -X only
        /// affects facing, so the agent always faces toward X = 0.
        /// </summary>
        public override void Update() 
        {
            base.Update();
            if (IsDying) return;
            if (OnGround && Game.Rand.Next(30) == 0)
            {
                Jump();
                Velocity.X = 0;
            }
            Direction = -Artifact.Position.X;
        }
    }
}
