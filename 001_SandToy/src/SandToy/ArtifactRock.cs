/*
 * Runs one physics-backed scene object. It reads settings and saved state, keeps a body in the
 * physics interface in step with its own position and rotation, and applies per-frame game effects
 * chosen by its artifact specification. Deserialize reads the saved fields and then builds the
 * body through AddBody. Update builds a body whenever it is missing and the object is neither
 * dragged nor held, and removes the body while it is; between rebuilds the body drives Position
 * and Rotation. Effects such as snowball hits, burning coal, ornaments and icing queue the object
 * in ArtifactsToRemove rather than deleting it during the update.
 */
using System;
using System.IO;
using Microsoft.Xna.Framework;
using PolyLibNetwork;
using XUL;

namespace SandToy
{
    public class ArtifactRock : XULArtifactWidget
    {
        /// <summary>
        /// Body shape codes held in MyBodyType; they are written to and read back from saved state
        /// as plain ints.
        /// </summary>
        private const int Circle = 1;
        private const int Rectangle = 2;
        public BodyProxy Body;
        /// <summary>
        /// Awake state given to the next body that AddBody builds; only Deserialize sets it to
        /// anything but true.
        /// </summary>
        private bool IsAwake = true;
        public bool IsStatic;
        /// <summary>
        /// When set, the next Update makes the existing body static and clears the flag, so it acts
        /// once.
        /// </summary>
        public bool IsUnmovable;

        /// <summary>
        /// Extra linear and angular velocity added to the velocities passed to AddBody when the
        /// body is next built.
        /// </summary>
        public Vector2 NextVelocity = Vector2.Zero;
        /// <summary>
        /// Cleared in AddBody; once a snowball finds this true, its Update removes it.
        /// </summary>
        public bool Collided = false;
        public float NextAngularVelocity = 0.0f;
        /// <summary>
        /// Passed to the body proxy; set from the density parameter or from a saved file of version
        /// 1 or later, otherwise 1.
        /// </summary>
        private float Density = 1.0f;
        private int MyBodyType;

        /// <summary>
        /// Player index of the avatar that last threw this object. A value of -1 means no player,
        /// which changes snowball collisions and scoring; a value of 0 or above is used as an index
        /// into the street's avatars.
        /// </summary>
        public int Lastplayer;
        public int LastTouchedFrame = 0;

        public ArtifactRock()
        {
            // Objects are rectangles until a bodytype parameter says circle.
            MyBodyType = Rectangle;
        }

        public static XULWidget Factory()
        {
            return new ArtifactRock();
        }

        public override void LoadContent()
        {
            base.LoadContent();
        }

        /// <summary>
        /// Handles isstatic, density and bodytype, and passes any other name to the base class.
        /// Density is parsed with Convert.ToSingle, so it follows the current culture and throws on
        /// text that is not a number. A bodytype value other than circle or rectangle leaves the
        /// shape unchanged but still reports the parameter as handled.
        /// </summary>
        public override bool SetParameter(string Name, string Value)
        {
            if (Name == "isstatic")
            {
                IsStatic = ToBool(Value);
                return true;
            }

            if (Name == "density")
            {
                Density = Convert.ToSingle(Value);
                return true;
            }

            if (Name == "bodytype")
            {
                switch (Value)
                {
                    case "circle":
                        MyBodyType = Circle;
                        break;

                    case "rectangle":
                        MyBodyType = Rectangle;
                        break;
                }
                return true;
            }

            return base.SetParameter(Name, Value);
        }

        /// <summary>
        /// Writes a fixed-order record: the constant 2, IsStatic, body shape, density, angular
        /// velocity, linear velocity, and the body's awake and static flags, then the base record.
        /// Without a body it writes zero velocities, awake true and static false, so the layout is
        /// the same either way. The return value is whatever the base Serialize returns.
        /// </summary>
        public override uint Serialize(BinaryWriter PacketWriter)
        {
            const int instanceID = 2;
            PacketWriter.Write(instanceID);
            PacketWriter.Write(IsStatic);
            PacketWriter.Write(MyBodyType);
            PacketWriter.Write(Density);

            if (Body != null)
            {
                PacketWriter.Write(Body.GetAngularVelocity());
                Vector2 lin = Body.GetLinearVelocity();
                NetworkSync.SerializeVector2(ref lin, PacketWriter);
                PacketWriter.Write(Body.Awake());
                PacketWriter.Write(Body.IsStatic());
            }
            else
            {
                float angVel = 0;
                PacketWriter.Write(angVel);
                Vector2 linVel = Vector2.Zero;
                NetworkSync.SerializeVector2(ref linVel, PacketWriter);
                bool awake = true;
                bool stat = false;
                PacketWriter.Write(awake);
                PacketWriter.Write(stat);
            }

            return base.Serialize(PacketWriter);
        }

        /// <summary>
        /// Starts with IsStatic; the constant that Serialize writes before it is not read here.
        /// Fields a saved file lacks are skipped: before version 1 there is no density or awake
        /// flag, so density keeps its value and awake stays true, and only version 2 or later
        /// supplies IsUnmovable. The body is built only after base.Deserialize has read its part,
        /// and the method always returns 1.
        /// </summary>
        public int Deserialize(BinaryReader PacketReader)
        {
            IsStatic = PacketReader.ReadBoolean();
            MyBodyType = PacketReader.ReadInt32();

            if (Game1.GetGame().LoadFileVersion >= 1)
            {
                Density = PacketReader.ReadSingle();
            }

            float angVel = PacketReader.ReadSingle();

            Vector2 linVel = new Vector2();
            // The vector written here is the linear velocity from Serialize.
            NetworkSync.DeserializeVector2(ref linVel, PacketReader);
            IsAwake = true;
            if (Game1.GetGame().LoadFileVersion >= 1)
            {
                IsAwake = PacketReader.ReadBoolean();
            }

            if (Game1.GetGame().LoadFileVersion >= 2)
            {
                IsUnmovable = PacketReader.ReadBoolean();
            }

            base.Deserialize(PacketReader);
            AddBody(angVel, linVel);
            return 1;
        }

        /// <summary>
        /// Builds a physics body from the current size, position, rotation, flags and the given
        /// velocities, and stores it in Body. World units are divided by BodyScale to get body
        /// units, and a circle's width is its radius, half of Size.X. Update removes the body
        /// through RemoveBody while the object is dragged or held, and calls this again once it is
        /// free.
        /// </summary>
        private void AddBody(float AngularVelocity, Vector2 LinearVelocity)
        {
            Game1 myGame = Game1.GetGame();

            // FrameAdded is set Stickyness frames ahead of the current frame, and Stickyness is
            // then consumed so it applies to one build only.
            FrameAdded = myGame.SandV3.FrameNumber + Stickyness;
            Stickyness = 0;

            BodyProxyData Proxy = myGame.SandV3.PhysicsInterface.GetBodyProxy();

            if (MyBodyType == Circle)
            {
                Proxy.IsCircle = true;
                Proxy.Width = Size.X / 2f / BodyScale;
            }
            else
            {
                Proxy.IsCircle = false;
                Proxy.Width = Size.X / BodyScale;
                Proxy.Height = Size.Y / BodyScale;
            }

            Proxy.Position = Position / BodyScale;
            Proxy.Density = Density;
            Proxy.IsUnmovable = IsUnmovable;
            // Every rock is in category 2; what it collides with depends on the artifact name.
            Proxy.CollisionCategories = FarseerPhysics.Dynamics.Category.Cat2;

            if (this.ArtifactSpecification != null)
            {
                // A snowball hits categories 1 and 2, but only category 1 when no player threw it,
                // so an unthrown snowball passes through other rocks. Its FrameAdded is set 5
                // frames in the past, replacing the Stickyness offset.
                if (this.ArtifactSpecification.Name == "Snowball")
                {
                    Proxy.CollidesWith = FarseerPhysics.Dynamics.Category.Cat1 | FarseerPhysics.Dynamics.Category.Cat2;

                    if (this != null && Lastplayer == -1)
                    {
                        Proxy.CollidesWith = FarseerPhysics.Dynamics.Category.Cat1;
                    }

                    FrameAdded = myGame.SandV3.FrameNumber - 5;

                }
                else
                {
                    Proxy.CollidesWith = FarseerPhysics.Dynamics.Category.All;
                }
            }

            Proxy.Rotation = Rotation;
            Proxy.AngularVelocity = AngularVelocity;
            Proxy.LinearVelocity = LinearVelocity;
            Proxy.IsStatic = IsStatic;
            Proxy.UserData = this;
            // The loaded awake state is used once; a later rebuild starts awake.
            Proxy.IsAwake = IsAwake;
            IsAwake = true;

            // NextVelocity and NextAngularVelocity are added to the arguments assigned just above,
            // and NextVelocity is then reset so a later rebuild does not reuse it.
            Proxy.LinearVelocity = LinearVelocity + NextVelocity;
            Proxy.AngularVelocity = AngularVelocity + NextAngularVelocity;
            NextVelocity = Vector2.Zero;
            Collided = false;

            //Finally, create body
            Body = myGame.SandV3.PhysicsInterface.AddBody(Proxy);
        }


        /// <summary>
        /// Removes the body from the simulation and nulls Body, which is what Update checks to
        /// build a new one once the object is free.
        /// </summary>
        public override void RemoveBody()
        {
            if (Body != null)
            {
                Game1.GetGame().SandV3.RemoveBody(Body);
                Body = null;
            }
        }

        /// <summary>
        /// Applies the artifact's special ability first, then keeps the body in step with the
        /// object. A snowball that hits something returns early and skips the body sync and the
        /// base update; other abilities that queue removal carry on.
        /// </summary>
        public override void Update(GPUParticles PEngine)
        {
            if (this.ArtifactSpecification != null)
            {
                GingerbreadHoliday h = Game1.GetGame().SandV3.GingerbreadHoliday;
                // Vertical shift from an avatar's Position to its hit circles; 270 is added to
                // both circle offsets below.
                float yoffset = 270;

                switch (this.ArtifactSpecification.SpecialAbility)
                {
                    case ArtifactSpecification.SpecialAbilities.Snowball:
                        // Snowballs act only once Activated is above zero.
                        if (Activated > 0)
                        {
                            if (Collided)
                            {
                                Game1.GetGame().SandV3.GingerbreadHoliday.Street.SnowballSplatter(Position);

                                RemoveBody();
                                Game1.GetGame().SandV3.ArtifactsToRemove.Add(this);
                                return;
                            }
                            // Each avatar has two hit circles of radius 180, centred at its Y +
                            // 100 + 270 = Y + 370 and at Y - 110 + 270 = Y + 160. A snowball whose
                            // centre lies within either circle hits that avatar.
                            var hitBoxWidth = 180f;
                            foreach (var E in h.Street.Avatars)
                            {
                                if (E.Active)
                                {
                                    if (Vector2.DistanceSquared(this.GetCenter(), new Vector2(E.Position.X, E.Position.Y + 100 + yoffset)) <= hitBoxWidth * hitBoxWidth ||
                                        Vector2.DistanceSquared(this.GetCenter(), new Vector2(E.Position.X, E.Position.Y - 110 + yoffset)) <= hitBoxWidth * hitBoxWidth)
                                    {
                                        // A snowball never hits the avatar that threw it.
                                        if (Lastplayer != (int)E.PlayerIndex)
                                        {
                                            // Scores change only while Completing is zero. The hit
                                            // avatar loses a point, and when a player threw the
                                            // snowball, that thrower gains one. The star goes to
                                            // the thrower if none of avatars 0 to 3 has it, and
                                            // moves from the victim to the thrower if the victim
                                            // had it.
                                            if (h.Street.Completing == 0)
                                            {
                                                E.Points -= 1;
                                                if (Lastplayer >= 0)
                                                {
                                                    if (!h.Street.Avatars[0].HasStar && !h.Street.Avatars[1].HasStar && !h.Street.Avatars[2].HasStar && !h.Street.Avatars[3].HasStar)
                                                    {
                                                        h.Street.Avatars[Lastplayer].HasStar = true;
                                                    }
                                                    if (E.HasStar)
                                                    {
                                                        E.HasStar = false;
                                                        h.Street.Avatars[Lastplayer].HasStar = true;
                                                    }
                                                    h.Street.Avatars[Lastplayer].Points += 1;
                                                }
                                            }

                                            // The snowball's current body velocity is passed to
                                            // Hit, or zero if it has no body.
                                            var vel = Vector2.Zero;
                                            if (Body != null)
                                            {
                                                vel = Body.GetLinearVelocity();
                                            }
                                            
                                            E.Hit(Position, vel);
                                            Game1.GetGame().SandV3.GingerbreadHoliday.Street.SnowballSplatter(Position);

                                            RemoveBody();
                                            Game1.GetGame().SandV3.ArtifactsToRemove.Add(this);
                                            return;
                                        }
                                    }
                                }
                            }
                            // Only snowballs thrown by a player can hit candy men. The hit circle
                            // uses the candy man's CollisionRadius and is centred 60 below its
                            // position; a hit sends the candy man after the thrower.
                            if (Lastplayer >= 0)
                            {
                                foreach (var E in h.Street.CandyMen)
                                {
                                    float hitBoxWidth2 = E.CollisionRadius;
                                    if (Vector2.DistanceSquared(this.GetCenter(), new Vector2(E.Position.X, E.Position.Y + 60)) <= hitBoxWidth2 * hitBoxWidth2)
                                    {
                                        E.Velocity.Y = 25f;
                                        E.IsHit = true;
                                        E.HitSound();
                                        E.PlayerTarget = Lastplayer;

                                        Game1.GetGame().SandV3.GingerbreadHoliday.Street.SnowballSplatter(Position);
                                        RemoveBody();
                                        Game1.GetGame().SandV3.ArtifactsToRemove.Add(this);
                                        return;
                                    }
                                }
                            }
                        }
                    
                        break;
                    case ArtifactSpecification.SpecialAbilities.Bumper:
                    case ArtifactSpecification.SpecialAbilities.Bounce:
                        // Near fire, sampled at a random point within a spread of 400, a bumper or
                        // bounce darkens by 2 per channel each update until red is 70 or below,
                        // counting the steps in Activated.
                        if (Color.R > 70 && Game1.GetGame().SandV3.IsNearFire(Position + Game1.GetGame().RandomSpread(400f)))
                        {
                            Color.R -= 2;
                            Color.G -= 2;
                            Color.B -= 2;
                            Activated++;
                        }
                        // Red at 255 means the colour was reset to white, as Update does after
                        // building a body, so the darkening is reapplied in one step: with
                        // Activated 10, each channel goes from 255 to 235.
                        if (Activated > 0 && Color.R == 255)
                        {
                            Color.R -= (byte)(Activated * 2);
                            Color.G -= (byte)(Activated * 2);
                            Color.B -= (byte)(Activated * 2);
                        }
                        
                        // Only a static bumper or bounce pushes avatars.
                        if (Body != null && Body.IsStatic())
                        {
                            
                            var hitBoxWidth2 = 150f;
                            foreach (var E in h.Street.Avatars)
                            {
                                // The test uses the avatar's position plus 0.15 of its velocity,
                                // with two hit circles of radius 150 at the same offsets as for
                                // snowballs. After a push, JitterFrame is set 50 frames ahead, so
                                // JitterFrame <= frame + 40 fails for the next 10 frames and each
                                // object pushes at most once per 10 frames.
                                if (E.Active && JitterFrame<=Game1.GetGame().SandV3.FrameNumber+40 && E.WantsTerrainCollide())
                                {
                                    var next = new Vector2(E.Position.X, E.Position.Y);
                                    next += new Vector2(E.Velocity.X, E.Velocity.Y) * 0.15f;

                                    if (Vector2.DistanceSquared(this.GetCenter(), new Vector2(next.X, next.Y + 100 + yoffset)) <= hitBoxWidth2 * hitBoxWidth2 ||
                                        Vector2.DistanceSquared(this.GetCenter(), new Vector2(next.X, next.Y - 110 + yoffset)) <= hitBoxWidth2 * hitBoxWidth2)
                                    {
                                        if (this.ArtifactSpecification.SpecialAbility == ArtifactSpecification.SpecialAbilities.Bumper)
                                        {
                                            E.Bumper(Position, Vector2.Zero);
                                        }
                                        else
                                        {
                                            E.Bounce(Position, Vector2.Zero);
                                        }

                                        JitterFrame = Game1.GetGame().SandV3.FrameNumber + 50;
                                        // A push leaves the avatar with one jump.
                                        E.JumpsRemaining = 1;
                                        Game1.GetGame().Audio.PlayCue("Jump", Emitter);
                                    }
                                }
                            }
                        }
                        break;
                    case ArtifactSpecification.SpecialAbilities.Open:
                        switch (this.ArtifactSpecification.Name)
                        {
                            case "Ornament":
                            case "Ornament2":
                            case "Ornament3":
                            case "Ornament4":
                                // An ornament opens and is queued for removal as soon as a random
                                // point within 36 of it is near fire.
                                if (Game1.GetGame().SandV3.IsNearFire(Position + Game1.GetGame().RandomSpread(36)))
                                {
                                    GingerbreadAvatar.OpenArtifact(this, Emitter);
                                    Game1.GetGame().SandV3.ArtifactsToRemove.Add(this);
                                }
                                break;
                            case "Star":
                                // Sparkle count grows with squared body speed: speed² / 30 - 4,
                                // capped at 8, so below about 150 it is zero or negative. A star
                                // wider than 120 scales the count by 5/3 after the cap, up to 13;
                                // it also gets 1.6 times the size and spawns further back along
                                // its velocity. Example: speed² 300 gives 6, or 10 for a large
                                // star.
                                if (Body != null)
                                {
                                    Vector2 vel = Body.GetLinearVelocity();
                                    float lV = vel.LengthSquared();
                                    var sparkles = (int)(lV / 30);
                                    sparkles -= 4;
                                    if (sparkles > 8)
                                        sparkles = 8;

                                    var sandV3 = Game1.GetGame().SandV3;
                                    Vector2 position = Position;
                                    float size = 28f;
                                    if (Size.X > 120)
                                    {
                                        sparkles = sparkles * 5 / 3;
                                        position -= vel * .4f;
                                        size *= 1.6f;
                                    }


                                    sandV3.WorldCursor.CreateParticles(sandV3.GPUParticles, position, Game1.Stars, size, sparkles, true, GingerbreadAvatar.RandomColor(), 0.0f, Vector2.Zero);
                                }
                                break;
                        }
                        break;
                    case ArtifactSpecification.SpecialAbilities.Coal:

                        // Coal ignites once a random point within 42 of it is near fire. From then
                        // on, each update turns on the flames sound and emits 15 flame particles,
                        // and Activated counts the burning updates.
                        if (Activated == 0 && Game1.GetGame().SandV3.IsNearFire(Position + Game1.GetGame().RandomSpread(42)))
                        {
                            Activated = 1;
                        }
                        if (Activated > 0)
                        {

                            Game1 g = Game1.GetGame();
                            g.Audio.FlamesOn = true;

                            var sandV3 = g.SandV3;
                            int rnd = 15;

                            sandV3.WorldCursor.CreateParticles(sandV3.GPUParticles, Position, Game1.Flame, rnd * 1.5f, rnd, true, Color.Transparent, 0.0f, Vector2.Zero);
                                
                            
                            Activated++;
                        }
                        // After more than 60 * 40 = 2400 counted updates, the coal is queued for
                        // removal.
                        if (Activated > 60*40)
                        {
                            Game1.GetGame().SandV3.ArtifactsToRemove.Add(this);
                        }

                        break;
                    default:
                        // Icing emits only while JitterFrame is ahead of the current frame.
                        // Particles start tempSize away along the facing given by Rotation (Size.X
                        // 100 gives 64) and are thrown in that direction. When a player threw it,
                        // that player's icing colours are re-randomised and used; otherwise the
                        // colour is white. The icing is removed after more than 2400 emitting
                        // updates.
                        if (this.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Icing && JitterFrame > Game1.GetGame().SandV3.FrameNumber)
                        {
                            Color color = Color.White;
                            if (Lastplayer >= 0)
                            {
                                GingerbreadAvatar g = h.Street.Avatars[Lastplayer];
                                g.IcingFromColor = GingerbreadAvatar.RandomColor();
                                g.IcingToColor = GingerbreadAvatar.RandomColor();
                                color = g.GetIcingColor(this);
                            }
                            float tempSize = (Size.X * .54f) + 10f;
                            Vector2 randVel = new Vector2((float)Math.Cos(Rotation), (float)Math.Sin(Rotation));
                            Game1.GetGame().SandV3.WorldCursor.CreateParticles(Game1.GetGame().SandV3.GPUParticles, Position + randVel * tempSize, Game1.WetIcing, 10f, 3, true, color, 80.0f, randVel * 9000f);
                            Activated++;
                            if (Activated > 60 * 40)
                            {
                                Game1.GetGame().SandV3.ArtifactsToRemove.Add(this);
                            }
                        }
                        break;
                }
            }
            

            // The body is rebuilt with zero velocity plus any pending NextVelocity; the reset to
            // white is what retriggers the bumper darkening above.
            if (Body == null && IsDragging == false && !IsHeld)
            {
                AddBody(0f, Vector2.Zero);
                Color = Color.White;
            }
            else
            {
                if (IsUnmovable)
                {
                    Body.SetStatic(true);
                    IsUnmovable = false;
                }
                // Dragging or holding removes the body; the first branch builds a fresh one after
                // release.
                if (IsDragging || IsHeld)
                {
                    RemoveBody();
                }
                else
                {
                    //Check for weird exploding body positions.
                    if (float.IsNaN(Body.GetPosition().X) || float.IsNaN(Body.GetPosition().Y) || float.IsNaN(Body.GetRotation()))
                    {
                        //NaN BODY!
                        Color = new Color(70, 70, 70, 255);
                        // A body with a NaN position or rotation is removed, the object is made
                        // static, and the physics interface is flagged for reset. With Body null,
                        // the next update rebuilds it as a static body and resets the colour to
                        // white.
                        RemoveBody();
                        IsStatic = true;
                        Game1.GetGame().SandV3.PhysicsInterface.NeedsReset = true;
                    }
                    else
                    {
                        // Body units are scaled back to world units by BodyScale, the inverse of
                        // AddBody.
                        Position = Body.GetPosition() * BodyScale;
                        Rotation = Body.GetRotation();
                    }
                }
            }

            base.Update(PEngine);
        }

        /// <summary>
        /// Draws the object as a wall for the particle simulation while it is neither dragged nor
        /// held and Position.Y is greater than -1100.
        /// </summary>
        public override void UpdateWalls(GPUParticles PEngine)
        {
            if (IsDragging == false && IsHeld == false
                && Position.Y > -1100f)
            {
                PEngine.DrawWall(ScreenToBodies(CenterPosition()), Rotation,false, GetSize(), Texture);
            }
        }
    }
}
