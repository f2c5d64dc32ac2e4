/*
 * Drives one player's gingerbread avatar in the holiday scene. Each frame, Update reads that
 * player's gamepad, which can be recorded to a stream or replaced by a recorded one, and turns it
 * into edge-triggered button flags. It then steps a small Action state machine that walks, jumps,
 * moves an aiming cursor around the avatar, and picks up, places, throws, gives or uses a held
 * artifact. ActivateArtifact carries out the held tool's effect, and UpdatePosition applies
 * velocity, gravity and landing using IsOnGround's checks against the solid particle grid and
 * fixed floor heights. Draw later renders the held artifact in front of or behind the body, the
 * cursor, a purchase prompt and a star, while DrawShadow draws the ground shadow separately.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.GamerServices;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Collision;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Controllers;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Factories;
using XUL;
using BelleTro;

namespace SandToy
{
    /// <summary>
    /// One instance per controller, identified by PlayerIndex. Holiday supplies the shared
    /// textures, particle system, street and purchase counters that every avatar reads and writes.
    /// </summary>
    public class GingerbreadAvatar : Avatar
    {
        /// <summary>
        /// States of the per-avatar state machine. Normal covers standing and walking on the
        /// ground, and Jump is any airborne state, including walking off an edge. PlacingCandy
        /// moves the held artifact with the cursor, PickCursor aims the cursor to choose an
        /// artifact to grab, and CreateSnowball lasts for the scooping animation.
        /// </summary>
        public enum Actions
        {
            None,
            Normal,
            Jump,
            PlacingCandy,
            PickCursor,
            CreateSnowball
        }

        /// <summary>
        /// Static, so the value is shared by every avatar, and Clear writes it back to 250. Callers
        /// compare it squared against squared distances, so the reach is 250 units (62500 squared).
        /// </summary>
        private static float MaxPickupDistance = 250.0f;
        /// <summary>
        /// Reach used both when handing an artifact to an elf and when taking one from an elf; it
        /// is compared squared, as 72900.
        /// </summary>
        private static float MaxElfPickupDistance = 270.0f;

        /// <summary>
        /// Radius of the circle the cursor offset may occupy. Update overwrites it each frame from
        /// the held tool (540 for icing bags, 580 for the other tools, 600 in the cursor modes), so
        /// the initial value matters only until then.
        /// </summary>
        private float MaxCursorDistance = 100.0f;

        /// <summary>
        /// Score counter that Reset sets back to zero.
        /// </summary>
        public int Points = 0;

        /// <summary>
        /// Current state of the Actions machine. Many branches in Update test it, and most of them
        /// also change it.
        /// </summary>
        public Actions Action = Actions.Normal;
        /// <summary>
        /// Base walking speed, in units per frame-time unit. It also bounds how far a frame's
        /// cursor push can drag the avatar, which is RunSpeed plus 2 in either direction (±16).
        /// </summary>
        float RunSpeed = 14.0f;

        /// <summary>
        /// Repositioned at the avatar every Update, so cues played through it are heard from the
        /// avatar's position.
        /// </summary>
        public AudioEmitter Emitter = new AudioEmitter();
        public PlayerIndex PlayerIndex;
        public byte NetworkPlayerIndex;
        /// <summary>
        /// Icing brush size, from 0 to 2, stepped by the D-pad. It picks the cursor size (80, 100
        /// or 120), the brush multiplier, and how much icing each moving frame uses up.
        /// </summary>
        int IcingSize = 1;
        /// <summary>
        /// Where the last icing drop landed. It is used to fill the gap to the new drop and to
        /// decide whether the cursor moved far enough to use up icing.
        /// </summary>
        Vector2 LastCursorPosition = Vector2.Zero;
        /// <summary>
        /// Remembers the artifact whose pickup was just refused. Grabbing the same artifact again
        /// pulls it loose; HighlightClosest clears it once a different artifact becomes the
        /// closest.
        /// </summary>
        public XULArtifactWidget LastShake = null;
        /// <summary>
        /// Pad state from the previous Update, used for press and release edges. Bounce and Bumper
        /// also read it to tell whether the player is holding A or pushing up.
        /// </summary>
        public GamePadState LastGamePadState = GamePad.GetState(PlayerIndex.One);
        KeyboardState LastKeyboardState = Keyboard.GetState();
        Game1 Game = Game1.GetGame();
        /// <summary>
        /// NaN means no right-stick rotation gesture is in progress; otherwise it holds the angle
        /// captured when the gesture began.
        /// </summary>
        float StartAngle = float.NaN;
        /// <summary>
        /// This frame's horizontal run velocity. It is cleared at the start of each Update, and 70%
        /// of it becomes the starting velocity of a jump or of a fall off an edge.
        /// </summary>
        Vector3 RunMovementVector = Vector3.Zero;
        public Vector3 Velocity = Vector3.Zero;

        /// <summary>
        /// Countdown of frames during which Update only runs physics and camera clamping. Landings,
        /// hits, snowball scooping, the purchase prompt and sinking all add to it.
        /// </summary>
        int DisableControl = 0;
        /// <summary>
        /// Zero means no purchase prompt. Otherwise 1 or 2 selects which prompt texture Draw shows,
        /// and it is set from Holiday.PurchaseOrder.
        /// </summary>
        int AskPurchase = 0;
        public Color CursorColor = new Color(255, 255, 255, 255);
        
        /// <summary>
        /// Frames left before another jump is allowed; a jump sets it to 8.
        /// </summary>
        int JumpDelay = 0;
        public int JumpsRemaining = 0;

        /// <summary>
        /// Floor height found by the most recent ground test. Both IsOnGround and IsOnTerrainGround
        /// overwrite it, and a landing snaps Position.Y to it.
        /// </summary>
        float GroundPosition = -840;

        /// <summary>
        /// Frames spent in the Jump state. It gates the extra mid-air jump and decides how long
        /// control is locked after a landing.
        /// </summary>
        int FallTime = 0;
        
        public Color IcingFromColor;
        public Color IcingToColor;
        /// <summary>
        /// Blend factor from IcingFromColor to IcingToColor for the rainbow bag. It advances while
        /// icing is drawn and wraps when it passes 1.1.
        /// </summary>
        float IcingP = 0;
        GingerbreadHoliday Holiday;
        GPUParticles GPUParticles;
        
        /// <summary>
        /// Frames during which GiveToElf refuses, set to 60 after taking an artifact from an elf so
        /// the same press can't hand it straight back.
        /// </summary>
        public int GiveToElfDelay = 0;
        /// <summary>
        /// Keeps Position.Z at 0 until the left stick returns to rest (length under 0.08).
        /// </summary>
        public bool ZLock = false;
        /// <summary>
        /// Cursor position relative to a point 250 above the avatar's feet. X is measured in the
        /// facing direction and is never left negative, because pulling it behind the avatar turns
        /// the avatar round instead.
        /// </summary>
        Vector2 CursorOffset = Vector2.Zero;
        public bool Active = false;

        public bool Ready = false;
        public bool PreventJump = false;
        public bool HasStar = false;
        /// <summary>
        /// Set after B cancels or drops something, so the B press isn't reused. It also stops the
        /// closest artifact being highlighted until B has been released.
        /// </summary>
        public bool LockB = false;
        public bool CursorActive = false;
        /// <summary>
        /// When true, a cursor pushed outside the circle is projected onto it. When false, it keeps
        /// its previous position instead, which is the case while icing is being squeezed.
        /// </summary>
        bool CursorProjectionClamp = false;
        /// <summary>
        /// True only while the left trigger redirects the left stick into the cursor; Draw then
        /// adds a larger faded ring.
        /// </summary>
        bool CursorMove = false;
        public XULArtifactWidget HasArtifact = null;

        float RightTrigger = 0;
        float LastRightTrigger = 0;

        /// <summary>
        /// Set by ActivateArtifact during the frame's icing stroke and cleared before the next
        /// activation. WasDrawingIcing keeps the previous frame's value so strokes can be joined
        /// up.
        /// </summary>
        bool DrawingIcing = false;
        /// <summary>
        /// True once solid icing has been chosen for the current stroke; cleared when the previous
        /// frame drew no icing.
        /// </summary>
        bool DrawingSolid = false;
        bool HasIcing = false;
        bool WasDrawingIcing = false;    

        /// <summary>
        /// Edge flags for the right trigger crossing 0.2, upwards for a press and downwards for a
        /// release. Both are forced false while ResetRTrigger holds the trigger.
        /// </summary>
        bool NewRTrigger = false;
        bool NewRTriggerRelease = false;
        public bool NewRShoulder = false;
        public bool NewLShoulder = false;
        public bool NewX = false;
        public bool NewB = false;
        public bool ReleaseB = false;
        public bool NewY = false;
        public bool NewA = false;
        public bool NewStart = false;
        public bool NewBack = false;
        /// <summary>
        /// Distance from the street centre beyond which, facing outward, pressing Y can leave the
        /// street.
        /// </summary>
        const float ExitDistance = 1830;

        /// <summary>
        /// Makes Update treat the right trigger as 0 until it is physically released below 0.05.
        /// This stops one squeeze from both grabbing an artifact and then using or dropping it.
        /// </summary>
        public bool ResetRTrigger = false;

        /// <summary>
        /// The default offset places the cursor 310 units ahead of the avatar and 60 above the
        /// point 250 over its feet.
        /// </summary>
        void ResetCursor()
        {
            // Default cursor position
            CursorOffset = new Vector2(310, 60);
        }

        /// <summary>
        /// Takes the particle system from Holiday and starts the cursor at its default offset.
        /// Reset or Clear must still run to set up position and colours.
        /// </summary>
        public GingerbreadAvatar(PlayerIndex PlayerIndex, GingerbreadHoliday Holiday, AvatarComponent AC) : base(AC)
        {
            this.PlayerIndex = PlayerIndex;
            this.Holiday = Holiday;
            this.GPUParticles = Holiday.GPUParticles;
            ResetCursor(); 
        }

        /// <summary>
        /// Draws a darkened blob at the fixed floor height beneath the avatar, fading as the avatar
        /// rises; it is skipped when inactive or below -1200.
        /// </summary>
        public void DrawShadow()
        {
            if (!Active || Position.Y < -1200) return;
            // Opacity falls by one step per 5 units of height above -1100. For example, at Y =
            // -1100 it is 60, and at the -840 walking floor it is 60 - 260/5 = 8.
            int Alpha = 60 - ((int)(Position.Y + 1100) / 5);

            Holiday.GPUParticles.RenderArtifactSequence(new Vector2(Position.X - 20, -1110), 0, new Vector2(250, 220), Holiday.Darken, new Color(0, 0, 0, Alpha));
        }

        /// <summary>
        /// Draws nothing when inactive. It calls PrepareDraw first and then layers the artifact,
        /// body, cursor, purchase prompt and star, so later items cover earlier ones.
        /// </summary>
        public void Draw(GameTime gameTime)
        {
            if (!Active) return;
            // An avatar that has sunk below -1650 is no longer drawn; IsOnTerrainGround respawns
            // it once its control lock passes 240.
            if (Position.Y < -1650) return;
            
            PrepareDraw(gameTime);

            // Draw artifacts behind the avatar
            if (AvatarForward.Z < 0.2f)
            {
                // Drawn before base.Draw, so the body covers it when forward Z is under 0.2. The
                // matching branch after the body handles Z of 0.2 or more, so exactly one of the
                // two runs each frame.
                DrawArtifact();
            }

            base.Draw(gameTime);

            // Draw artifact in front of the avatar
            if (AvatarForward.Z >= 0.2f)
            {
                DrawArtifact();
            }

            // Draw cursor
            if (CursorActive)
            {
                float CursorSize = 100;
                // Screen point computed by GetCursorPosition, the same point every cursor-based
                // action uses, so what the player sees matches where the action lands.
                Vector2 CursorPosition = GetCursorPosition();
                
                // Red cursor, indicates candy can't stick there or can't pick it up
                Texture2D CursorTexture = Holiday.CursorTextureRed;

                // While placing, the cursor turns green only if ShouldStick finds solid terrain
                // around the held artifact's current position, which DrawArtifact has just moved
                // to the cursor.
                if (Action == Actions.PlacingCandy)
                {
                    // Green cursor, indicates candy will stick there.
                    if (ShouldStick(HasArtifact))
                        CursorTexture = Holiday.CursorTextureGreen;
                }

                // The icing cursor shows the brush size: 80 for size 0, the default 100 for size
                // 1, and 120 for size 2.
                if (HasIcing)
                {
                    if (IcingSize == 0)
                        CursorSize = 80;
                    if (IcingSize == 2)
                        CursorSize = 120;
                }

                // Draw cursor
                if (CursorMove)
                {
                    Holiday.SandV3.GPUParticles.RenderArtifact(CursorPosition, 0,
                        false, Vector2.One * CursorSize * 1.7f, Holiday.CursorMove,
                        new Color(100, 100, 100, 100));
                }

                // Drawn after the optional ring so the tinted cursor sits on top of it.
                Holiday.SandV3.GPUParticles.RenderArtifact(CursorPosition, 0,
                        false, Vector2.One * CursorSize, CursorTexture, CursorColor);
            }

            // Ask for purchase
            if(AskPurchase > 0)
            {
                // Any exception while loading or drawing the prompt is recorded in
                // Game.LastException instead of ending the draw.
                try
                {
                    // Walking or running animations are swapped for an idle one while the prompt
                    // is up, because movement is frozen.
                    if (currentType == Avatar.AnimationType.Walk ||
                        currentType == Avatar.AnimationType.Run)
                    {
                        PlayRandomIdle();
                    }

                    Texture2D AskTexture = null;
                    // With no signed-in gamer, or one without the purchase privilege, the sign-in
                    // prompt is shown instead of a purchase offer. Each texture is loaded on first
                    // use and cached on Holiday.
                    if (Gamer.SignedInGamers[PlayerIndex] == null || !(Gamer.SignedInGamers[PlayerIndex].Privileges.AllowPurchaseContent))
                    {
                        if (Holiday.PurchaseSignIn == null)
                            Holiday.PurchaseSignIn = GPUParticles.Content.Load<Texture2D>("Holiday\\en\\PurchaseSignIn");

                        AskTexture = Holiday.PurchaseSignIn;
                   
                   }
                    else
                    {
                        // AskPurchase 1 and 2 alternate between the two offer textures; any other
                        // value draws no prompt.
                        switch (AskPurchase)
                        {
                            case 1:
                                if (Holiday.Purchase == null)
                                    Holiday.Purchase = GPUParticles.Content.Load<Texture2D>("Holiday\\en\\Purchase");
                                AskTexture = Holiday.Purchase;
                                break;
                            case 2:
                                if (Holiday.Purchase2 == null)
                                    Holiday.Purchase2 = GPUParticles.Content.Load<Texture2D>("Holiday\\en\\Purchase2");
                                AskTexture = Holiday.Purchase2;
                                break;
                        }
                    }

                    if(AskTexture != null)
                        Holiday.SandV3.GPUParticles.RenderArtifact(GetCursorPosition(), 0,
                        false, new Vector2(500, 430), AskTexture, Color.White);
                }
                catch(Exception E)
                {
                    Game.LastException = E.ToString();
                }
            }

            byte StarAlpha = 150;

            // The star is drawn above the head at a height derived from GetHeight, scaled by 370
            // plus 30.
            if(HasStar)
            {
                Holiday.SandV3.GPUParticles.RenderArtifact(
                    new Vector2(Position.X, Position.Y + (GetHeight() * 370) + 30), 0, false, Vector2.One * 80, Holiday.StarTexture,
                    new Color(StarAlpha, StarAlpha, StarAlpha, StarAlpha));
            }
        }

        /// <summary>
        /// Prepares a player who has just joined on the avatar-select screen. Unlike Reset, it
        /// leaves Position, Points and HasStar alone, zeroes the cursor offset instead of using the
        /// default, and sets the cursor radius to 600. It ends by starting an idle animation.
        /// </summary>
        public void Clear()
        {
            AvatarForward = Vector3.UnitZ;
            AskPurchase = 0;
            Action = Actions.Normal;
            NetworkPlayerIndex = 0;
            DisableControl = 0;
            JumpDelay = 0;
            JumpsRemaining = 0;
            FallTime = 0;
            IcingSize = 1;
            LastCursorPosition = Vector2.Zero;
            // Storing the live pad state here means the A or Start press that joined the player is
            // not seen as a new press on the next frame.
            LastGamePadState = GamePad.GetState(PlayerIndex);
            StartAngle = float.NaN;
            // These are static, so clearing one avatar also resets the reach of every other
            // avatar.
            MaxPickupDistance = 250.0f;
            MaxElfPickupDistance = 270.0f;
            GiveToElfDelay = 0;
            RunMovementVector = Vector3.Zero;
            ZLock = false;
            ResetRTrigger = false;
            Ready = false;
            Velocity = Vector3.Zero;
            LockB = false;
            CursorOffset = Vector2.Zero;
            CursorActive = false;
            CursorColor = new Color(255, 255, 255, 255);
            CursorProjectionClamp = false;
            HasArtifact = null;
            DrawingIcing = false;
            DrawingSolid = false;
            WasDrawingIcing = false;
            NewRTrigger = false;
            RightTrigger = 0;
            LastRightTrigger = 0;
            NewRTriggerRelease = false;
            MaxCursorDistance = 600;
            GroundPosition = -840;
            AnimationOffset = Vector3.Zero;
            AnimationSpeed = 1.0f;

            PlayRandomIdle();
        }

        /// <summary>
        /// Places the held artifact for this frame and renders it. It also moves the artifact's
        /// centre, which ShouldStick and the throwing code then read.
        /// </summary>
        public void DrawArtifact()
        {
            if (HasArtifact != null)
            {
                if (Action == Actions.PlacingCandy)
                {
                    // Cursor indicates candy placement, show it there.
                    HasArtifact.SetCenterPosition(GetCursorPosition());
                } else
                {
                    // Hands are apart, don't draw artifact in the middle
                    Vector2 LeftHand = GetAvatarHandPosition(49);
                    // The two hand positions come from GetAvatarHandPosition for the indices 49
                    // and 42, and the artifact is centred between them.
                    Vector2 RightHand = GetAvatarHandPosition(42);

                    // While scooping a snowball, the artifact follows the first hand only instead
                    // of the midpoint.
                    if (Action != Actions.CreateSnowball)
                    {
                        LeftHand += RightHand;
                        LeftHand *= 0.5f;
                    }

                    // Raised by 15% of the artifact's height plus 10. For example, an artifact 100
                    // tall sits 25 units above the hands.
                    LeftHand.Y += HasArtifact.Size.Y * 0.15f + 10;

                    HasArtifact.SetCenterPosition(LeftHand);
                }

                Texture2D Image = HasArtifact.Texture;

                // Tools that set UseAlt, such as a nut cracker while the trigger is squeezed, swap
                // to their alternate image if one has been loaded.
                if (HasArtifact.UseAlt && HasArtifact.AltImage != null)
                    Image = HasArtifact.AltImage;

                // Draw artifact
                Holiday.SandV3.GPUParticles.RenderArtifact(XULArtifactWidget.BodiesToScreen(HasArtifact.CenterPosition()), -HasArtifact.Rotation,
                    false, HasArtifact.GetSize(), Image, HasArtifact.Color);
            }

        }
    
        /// <summary>
        /// Runs once per Update, after input has been applied. It caps the fall speed at -32, adds
        /// velocity scaled by FrameTime, applies gravity when airborne, and settles the avatar on
        /// landing.
        /// </summary>
        public void UpdatePosition()
        {
            // Max fall speed
            if (Velocity.Y < -32)
                Velocity.Y = -32;

            Vector2 LastPos = new Vector2(Position.X, Position.Y);

            // On street 9, dropping past -1600 plays a splash once; it fires only on the frame the
            // height is crossed.
            Position += Velocity * Holiday.FrameTime();

            // Splash
            if (Holiday.CurrentStreet == 9 && LastPos.Y > -1600 && Position.Y <= -1600)
                Game.Audio.PlayCue("Splash",Emitter);

            // Gravity
            float Gravity = -3.2f;

            // Move the avatar downward whenever it is in the air.
            if (!IsOnGround())
            {
                // Walking off an edge turns Normal into Jump with two jumps left, keeping 70% of
                // the run velocity (running at 14 gives 9.8). Update later reduces the jumps to
                // one once FallTime passes 4.
                if (Action == Actions.Normal)
                {
                    FallTime = 0;
                    JumpsRemaining = 2;
                    Action = Actions.Jump;
                    Velocity = RunMovementVector * 0.7f;
                    
                }

                // Gravity of -3.2 per frame-time unit is added only while airborne. The ground
                // test is repeated afterwards, so a fall and its landing can happen in the same
                // frame.
                Velocity.Y += Gravity * Holiday.FrameTime();
            }

            // Land
            if (IsOnGround())
            {
                // Any grounded frame zeroes velocity and the jump delay, so momentum never carries
                // over along the floor.
                JumpDelay = 0;
                Velocity = Vector3.Zero;

                // Landing from Jump snaps the feet to the floor just found and sets the jump
                // animation near its end, so it finishes as a landing.
                if (Action == Actions.Jump)
                {
                    Position.Y = GroundPosition;
                    AnimationOffset = Vector3.Zero;
                    AnimationSpeed = 1;
                    SetAnimationPosition(0.97f);
                    Action = Actions.Normal;

                    if (FallTime > 6)
                        Game.Audio.PlayCue("LandJump", Emitter);

                    // DisableControl after landing.
                    FallTime -= 18;
                    // Long falls lock control: 18 frames of falling are free, then one frame is
                    // added per 4 further frames, capped at 15. For example, falling for 50 frames
                    // gives (50 - 18) / 4 = 8 frames.
                    if (FallTime > 0)
                        DisableControl += ((int)(FallTime / 4.0f));

                    if (DisableControl > 15)
                        DisableControl = 15;
                }
            }
        }

        // Update holding attribute based on flags
        public void UpdateHolding()
        {
            // Holding applies only when the artifact is in hand, not while it sits at the cursor
            // during placement.
            IsHolding = HasArtifact != null && Action != Actions.PlacingCandy;
        }

        /// <summary>
        /// Moves the avatar to a 2D point and puts it back on the Z = 0 plane.
        /// </summary>
        public void SetPosition(Vector2 NewPosition)
        {
            Position.Z = 0;
            Position.X = NewPosition.X;
            Position.Y = NewPosition.Y;
        }
        
        /// <summary>
        /// The per-frame controller. It updates the audio and timers, then reads and edge-detects
        /// the pad. Next it handles the selection screen, purchase prompt and pause, and returns
        /// early while control is locked. It then moves the cursor and the avatar, handles the
        /// grab, place, drop, use, jump, snowball and throw buttons in that order, calls
        /// UpdatePosition, and finally clamps the camera. Many steps clear the flag they consumed,
        /// so one press triggers only one action.
        /// </summary>
        public void Update()
        {
            bool Jog = false;
            bool Running = false;
            float CurrentRunSpeed = RunSpeed;

            // Each player has its own audio request. ActivateArtifact raises its looping cue
            // flags, and ResetAudio clears them.
            var Request = Game.Audio.GetRequst((int)PlayerIndex);
            Request.Emitter = Emitter;
            Emitter.Position = Position;

            UpdateHolding();

            // Don't do anything if it is disabled.
            if (Game.HasControl() == false)
            {
                // While the game has no control, only the pad state is stored, so buttons held
                // during the pause don't count as new presses when control returns.
                LastGamePadState = GamePad.GetState(PlayerIndex);
                return;
            }

            // Don't do animations in cursor mode
            if (Action == Actions.Normal)
                AnimationSpeed = 1.0f;

            // Particles follow player
            if(Active)
                Holiday.SandV3.GPUParticles.Vortex(GetCenterPosition(), 230, -400);
            
            // Disallow control
            if (DisableControl > 0)
            {
                // While control is locked the cursor is hidden, and the count drops by one per
                // Update.
                CursorActive = false;
                DisableControl--;
            }

            // Leaving trial mode dismisses the prompt. While it stays up, DisableControl is pinned
            // at 1, so later in the frame only physics runs, after the prompt's A and B handling.
            if(AskPurchase > 0)
            {
                if(!Guide.IsTrialMode)
                {
                    // Not a trial
                    AskPurchase = 0;
                }

                DisableControl = 1;
            }

            // Disallow jump delay
            if (JumpDelay > 0)
            {
                JumpDelay--;
            }

            // Disallow giving an elf an artifact
            if(GiveToElfDelay > 0)
                GiveToElfDelay--;

            // Fall time
            if (Action == Actions.Jump)
            {
                // FallTime counts frames in Jump and is zero in every other state.
                FallTime++;
            } else
            {
                FallTime = 0;
            }

            // The cursor is hidden by default each frame; the held tool or cursor mode switches it
            // back on further down.
            RunMovementVector = Vector3.Zero;
            CursorActive = false;
            
            // Get state
            GamePadState GamePadState = GamePad.GetState(PlayerIndex);
            
            // Start and Back edges come from the live pad, before any recorded playback replaces
            // it.
            NewStart = GamePadState.Buttons.Start == ButtonState.Pressed && !(LastGamePadState.Buttons.Start == ButtonState.Pressed);
            NewBack = GamePadState.Buttons.Back == ButtonState.Pressed && !(LastGamePadState.Buttons.Back == ButtonState.Pressed);

            if (Holiday.RecordStream != null)
            {
                // Recording writes the live state. Playback then swaps in the recorded state, so
                // everything below acts on the recording.
                GamePadSerializer.Serialize(Holiday.RecordStream, GamePadState);
            }

            if (Holiday.PlaybackStream != null)
            {
                GamePadState = GamePadSerializer.Deserialize(Holiday.PlaybackStream);
            }

            Vector2 LeftThumbStick = GamePadState.ThumbSticks.Left;
            Vector2 RightThumbStick = GamePadState.ThumbSticks.Right;
            RightTrigger = GamePadState.Triggers.Right;

            // New button presses
            NewRShoulder = GamePadState.Buttons.RightShoulder == ButtonState.Pressed && !(LastGamePadState.Buttons.RightShoulder == ButtonState.Pressed);
            // Each New flag is true only on the first frame a button is down, and consumers set it
            // back to false to claim the press.
            NewLShoulder = GamePadState.Buttons.LeftShoulder == ButtonState.Pressed && !(LastGamePadState.Buttons.LeftShoulder == ButtonState.Pressed);
            NewX = GamePadState.Buttons.X == ButtonState.Pressed && !(LastGamePadState.Buttons.X == ButtonState.Pressed);
            NewB = GamePadState.Buttons.B == ButtonState.Pressed && !(LastGamePadState.Buttons.B == ButtonState.Pressed);
            // True on the frame B is let go.
            ReleaseB = GamePadState.Buttons.B != ButtonState.Pressed && (LastGamePadState.Buttons.B == ButtonState.Pressed);
            NewY = GamePadState.Buttons.Y == ButtonState.Pressed && !(LastGamePadState.Buttons.Y == ButtonState.Pressed);
            NewA = GamePadState.Buttons.A == ButtonState.Pressed && !(LastGamePadState.Buttons.A == ButtonState.Pressed);

            // Reads the previous frame's state before it is overwritten, so LockB lasts until B
            // has been up for a whole frame.
            if (LastGamePadState.Buttons.B != ButtonState.Pressed)
                LockB = false;

            bool DPadUp = GamePadState.DPad.Up == ButtonState.Pressed && !(LastGamePadState.DPad.Up == ButtonState.Pressed);
            bool DPadDown = GamePadState.DPad.Down == ButtonState.Pressed && !(LastGamePadState.DPad.Down == ButtonState.Pressed);

            bool CursorFromLeftStick = false;

            // Reset right trigger because it is being used elsewhere
            if (RightTrigger < 0.05f)
                ResetRTrigger = false;

            // While ResetRTrigger holds, the trigger reads as 0 everywhere below, including in
            // LastRightTrigger, so no edges fire.
            if(ResetRTrigger)
                RightTrigger = 0;
            
            // The edges use a 0.2 threshold. For example, going from 0.1 last frame to 0.5 now
            // sets NewRTrigger; going from 0.5 back to 0.1 sets NewRTriggerRelease.
            NewRTrigger = RightTrigger > 0.2f && LastRightTrigger <= 0.2f;
            NewRTriggerRelease = RightTrigger <= 0.2f && LastRightTrigger > 0.2f;

            if (ResetRTrigger)
            {
                NewRTrigger = false;
                NewRTriggerRelease = false;
            }
 
            float LeftLength = LeftThumbStick.Length();
            float RightLength = RightThumbStick.Length();

            // Store gamepad for last update

            LastGamePadState = GamePadState;
            // Saved before the rest of the frame, so code later in this Update that reads
            // LastGamePadState sees the current state.
            LastRightTrigger = RightTrigger;

            // Unlock Z-Traveling
            
            if (LeftLength < 0.08f)
                ZLock = false;

            // In Normal with empty hands, the closest artifact within reach of the grab point is
            // highlighted each frame.
            if (Active && Action == Actions.Normal && HasArtifact == null && LockB == false)
                HighlightClosest(GetGrabPosition());

            // Only allow ability to show you are ready.
            if (Holiday.Screen == GingerbreadHoliday.Screens.AvatarSelect)
            {
                // On the selection screen, an active, not-ready player with no signed-in gamer can
                // press X to roll a random avatar look. The frame ends there.
                if(NewX && Active && Ready == false && Gamer.SignedInGamers[PlayerIndex] == null)
                {
                    LoadRandomAvatar();

                    currentType = Avatar.AnimationType.Idle2;

                    SetPosition(AvatarSelectScreen.AvatarSelectPosition((int)this.PlayerIndex));

                    Game.Audio.PlayCue("WantPresent");
                    
                    return;
                }

                // A or Start marks an active player ready and clears both flags, so the same press
                // doesn't reach the joining branch below or cause a jump.
                if (NewA || NewStart)
                {
                    if (Ready == false && Active)
                    {
                        NewStart = false;
                        NewA = false;
                        Ready = true;
                        Game.Audio.PlayCue("WantPresent");
                    }
                }

                // A non-primary player who is not yet active joins with A or Start, is cleared,
                // and is placed at their slot.
                if (NewA || NewStart)
                {
                    if (Active == false && PlayerIndex != Game.PrimaryPlayer)
                    {

                        NewStart = false;
                        NewA = false;
                        Active = true;
                        Game.Audio.PlayCue("WantPresent");

                        currentType = Avatar.AnimationType.Idle2;

                        Clear();

                        SetPosition(AvatarSelectScreen.AvatarSelectPosition((int)this.PlayerIndex));
                        return;
                    }
                }

                // B first withdraws readiness and clears NewB, so leaving the game needs a second
                // B press.
                if (NewB && Ready == true)
                {
                    NewB = false;
                    Ready = false;
                    Game.Audio.PlayCue("WantPresent");
                }

                // A non-primary player leaves with B when not ready; the primary player can't
                // deactivate.
                if (NewB && Active && PlayerIndex != Game.PrimaryPlayer)
                {
                    NewB = false;
                    Active = false;
                    Game.Audio.PlayCue("WantPresent");
                }
            }

            if(AskPurchase > 0)
            {
                // A opens the marketplace for this player; if that throws, the StickCandy cue
                // plays as feedback instead.
                if (NewA)
                {
                    try
                    {
                        Guide.ShowMarketplace(PlayerIndex);
                    }
                    catch
                    {
                        Game.Audio.PlayCue("StickCandy", Emitter);
                    }
                    NewA = false;
                }

                if(NewB)
                {
                    // Declining the prompt dismisses it and hands out two Coal artifacts through
                    // Open.
                    AskPurchase = 0;

                    // Add two extra coals to buy sunglasses
                    Open("Coal");
                    Open("Coal");


                    NewB = false;
                }
            }

            // Pause game
            if (NewStart && Active && Holiday.Screen == GingerbreadHoliday.Screens.GamePlay)
            {
                // Start during gameplay fades to an option screen and pauses the simulation. Its
                // exit action fades back to a new gameplay screen and unpauses.
                Game.FadeOut(null, () => {

                    OptionScreen Screen = new OptionScreen("Back to Game");
                    Screen.PlayerID = (int)PlayerIndex;

                    Game.ActiveScreen = Screen;
                    Game1.GetGame().SandV3.Paused = true;

                    Screen.ExitOperation =  () => {

                        Game.FadeOut(null, () =>
                        {
                            Game.ActiveScreen = new GamePlayScreen();
                            Game1.GetGame().SandV3.Paused = false;
                            return;
                        });

                        return;
                    };
                
                    return;
                });
            }

            // Inactive avatars stop here, after the selection and prompt handling above.
            if (!Active)
                return;

            // Only move up and down
            if (Holiday.SandV3.FrameNumber < 13
                || DisableControl > 0)
            {
                // During the first 13 simulation frames, or while control is locked, the avatar
                // only falls or lands and the camera is clamped.
                UpdatePosition();
                ClampScroll();
                return;
            }
            
            // While this player's on-screen cursor is enabled, the avatar stands idle and ignores
            // the rest of the input.
            if(Game.Cursor[(int)PlayerIndex].CursorEnabled)
            {
                if (currentType == Avatar.AnimationType.Walk ||
                    currentType == Avatar.AnimationType.Run)
                {
                    PlayRandomIdle();
                }

                return;
            }

            // Debug cheats
            if(Game.DebugCheats)
            {
                // Debug keys spawn artifacts, each on a key-down edge, using the keyboard state
                // saved on the previous frame.
                KeyboardState KeyboardState = Keyboard.GetState(PlayerIndex);

                if(KeyboardState.IsKeyDown(Keys.NumPad1) && !(LastKeyboardState.IsKeyDown(Keys.NumPad1)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("Present1");
                }

                if (KeyboardState.IsKeyDown(Keys.NumPad2) && !(LastKeyboardState.IsKeyDown(Keys.NumPad2)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("Present2");
                }
                if (KeyboardState.IsKeyDown(Keys.NumPad3) && !(LastKeyboardState.IsKeyDown(Keys.NumPad3)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("Present3");
                }
                if (KeyboardState.IsKeyDown(Keys.NumPad4) && !(LastKeyboardState.IsKeyDown(Keys.NumPad4)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("Present4");
                }
                if (KeyboardState.IsKeyDown(Keys.NumPad5) && !(LastKeyboardState.IsKeyDown(Keys.NumPad5)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("Present5");
                }
                if (KeyboardState.IsKeyDown(Keys.NumPad6) && !(LastKeyboardState.IsKeyDown(Keys.NumPad6)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("Present6");
                }
                if (KeyboardState.IsKeyDown(Keys.NumPad7) && !(LastKeyboardState.IsKeyDown(Keys.NumPad7)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("Present7");
                }
                if (KeyboardState.IsKeyDown(Keys.NumPad8) && !(LastKeyboardState.IsKeyDown(Keys.NumPad8)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("Present8");
                }

                // D duplicates the held rock by creating another artifact of the same
                // specification name.
                if(HasArtifact != null)
                {
                    ArtifactRock Rock = HasArtifact as ArtifactRock;
                    if (Rock != null && Rock.ArtifactSpecification != null)
                    {
                        if (KeyboardState.IsKeyDown(Keys.D) && !(LastKeyboardState.IsKeyDown(Keys.D)))
                        {
                            GPUParticles.ParticleProperties.CreateArtifact(Rock.ArtifactSpecification.Name);
                        }
                    }
                }

                if (KeyboardState.IsKeyDown(Keys.C) && !(LastKeyboardState.IsKeyDown(Keys.C)))
                {
                    GPUParticles.ParticleProperties.CreateArtifact("HolidayCandle");
                }
                

                // The previous keyboard state is only kept while debug cheats are on.
                LastKeyboardState = KeyboardState;
            }
                        
            // Icing size
            if (DPadUp && IcingSize < 2)
                IcingSize++;
            // The D-pad steps the icing size within 0 to 2; presses beyond either end are ignored.
            if (DPadDown && IcingSize > 0)
                IcingSize--;
         
            // Offset space for cursor
            float RotationOffset = 0.0f;
            // Cursor units per frame-time unit at full stick; tools and cursor modes raise it.
            float CursorSpeed = 8.0f;

            // When true, squeezing the right trigger slows the cursor. Nut crackers turn it off
            // because they are used with the trigger held.
            bool CursorBreakOffset = true;

            // HasIcing is worked out again every frame from the held artifact.
            HasIcing = false;

            // The held artifact's image name chooses the cursor behaviour for this frame.
            // Artifacts not listed leave the cursor hidden.
            if(this.HasArtifact != null)
            {
                CursorProjectionClamp = true;

                switch (this.HasArtifact.ImageName)
                {
                    case "Holiday/IcingBag":
                    case "Holiday/IcingBagGreen":
                    case "Holiday/IcingBagPink":
                    case "Holiday/IcingBagYellow":
                    case "Holiday/IcingBagRainbow":
                    case "Holiday/IcingBagGhost":
                    case "Holiday/IcingBagBlue":
                    case "Holiday/IcingBagPurple":
                    case "Holiday/IcingBagRed":
                    case "Holiday/IcingBagBlack":
                        // Icing bags show the cursor at radius 540. While the trigger is squeezed
                        // past 0.06, the cursor is held back rather than projected onto the
                        // circle, so a stroke isn't flung along its edge.
                        HasIcing = true;
                        CursorActive = true;
                        MaxCursorDistance = 540;

                        if (RightTrigger > 0.06f)
                            CursorProjectionClamp = false;

                        break;
                    case "Holiday/NutCracker2":
                    case "Holiday/NutCracker1":
                        {
                            // Nut crackers aim with a fast cursor and rotate a quarter turn to
                            // point at it. UseAlt is cleared every frame, and ActivateArtifact
                            // sets it again while the trigger is above 0.2.
                            CursorSpeed = 20;
                            CursorActive = true;
                            RotationOffset = -(float)Math.PI / 2.0f;
                            MaxCursorDistance = 580;

                            // The alternate image is loaded once, on the first frame the cracker
                            // is held.
                            if(this.HasArtifact.AltImage == null)
                            {
                                Holiday.UpdateAltImage(this.HasArtifact);
                            }

                            this.HasArtifact.UseAlt = false;
                            CursorBreakOffset = false;
                        }
                        break;
                    case "Holiday/WinterWand":
                        {
                            CursorSpeed = 24;
                            CursorActive = true;
                            MaxCursorDistance = 580;
                        }
                        break;
                    case "Holiday/HolidayCandle":
                        {
                            CursorSpeed = 24;
                            CursorActive = true;
                            RotationOffset = -(float)Math.PI / 2.0f;
                            MaxCursorDistance = 580;
                        }
                        break;
                    case "Holiday/Vacuum":
                        {
                            CursorSpeed = 24;
                            CursorActive = true;
                            MaxCursorDistance = 580;
                        }
                        break;
               }
            }

            // In PlacingCandy and PickCursor the left stick drives the cursor at speed 20 within
            // radius 600, with projection onto the circle.
            if (Action == Actions.PlacingCandy || Action == Actions.PickCursor)
            {
                CursorProjectionClamp = true;
                CursorSpeed = 20;
                CursorActive = true;
                MaxCursorDistance = 600;
                CursorFromLeftStick = true;
            }

            // ClampZ is true unless the left stick is pushed down past -0.5; downward input lets Z
            // stay at 20.
            bool ClampZ = LeftThumbStick.Y > -1 * 0.5f;
            // By default the right stick moves the cursor; the branches below may blend in or
            // switch to the left stick.
            float TargetLength = RightLength;
            Vector2 CurrentTargetThumb = RightThumbStick;

            CursorMove = false;

            // Use right thumb stick to move cursor
            if(this.HasArtifact != null)
            {
                // Applies when holding a cursor tool, or an icing bag that is not mid-stroke.
                if( (HasIcing && !DrawingIcing) ||
                   (!HasIcing && CursorActive))
                {
                    CurrentTargetThumb = RightThumbStick;

                    // The left trigger, or a cursor pulled back inside its default X of 310 with
                    // the right stick at rest, hands the whole left stick to the cursor and stops
                    // walking. For example, with the offset at X = 200 and only the left stick
                    // pushed, the cursor moves instead of the avatar.
                    if (GamePadState.Triggers.Left >= 0.2f ||
                        (CursorOffset.X < 310 && RightLength < 0.2f))
                    {
                        // Player is being a jackass.
                        if (Action != Actions.PlacingCandy && Action != Actions.Jump)
                        {
                            CurrentTargetThumb += LeftThumbStick;
                            LeftThumbStick = Vector2.Zero;
                            LeftLength = 0;

                            if (GamePadState.Triggers.Left >= 0.2f)
                                CursorMove = true;
                        }
                        else if (Action != Actions.Jump)
                            CurrentTargetThumb.Y += LeftThumbStick.Y;

                    } else
                    {
                        // Otherwise only the vertical part of the left stick is added to the
                        // cursor, and the horizontal part still walks. Airborne avatars keep both
                        // parts for steering.
                        if (Action != Actions.Jump)
                            CurrentTargetThumb.Y += LeftThumbStick.Y;
                    }

                    TargetLength = CurrentTargetThumb.Length();
                }
            }

            // During an icing stroke, both sticks add together to drive the cursor. On the ground
            // the left stick is then consumed, so the avatar doesn't walk.
            if(DrawingIcing)
            {
                TargetLength = LeftLength + RightLength;
                CurrentTargetThumb = LeftThumbStick + RightThumbStick;

                if(Action != Actions.Jump)
                {
                    LeftLength = 0;
                    LeftThumbStick = Vector2.Zero;
                }

                CursorFromLeftStick = false;
            }

            

            if(CursorActive)
            {
                // In the cursor modes the left stick becomes the cursor input and is removed from
                // walking.
                if(CursorFromLeftStick)
                {
                    TargetLength = LeftLength;
                    CurrentTargetThumb = LeftThumbStick;
                    LeftLength = 0;
                    LeftThumbStick = Vector2.Zero;
                }
             
            }

            // A dead zone of 0.06 on the chosen input. The offset is stored in facing-relative
            // form, so the input X is mirrored when facing left.
            if (TargetLength > 0.06f && CursorActive)
            {
                Vector2 OldOffset = CursorOffset;

                // Reverse cursor on x axis
                if (this.AvatarForward.X < 0)
                    CurrentTargetThumb.X = -CurrentTargetThumb.X;

                // The left trigger slows the cursor by up to 30%: at full trigger the input is
                // multiplied by 0.7.
                CurrentTargetThumb *= 1.0f - (GamePadState.Triggers.Left * 0.3f);

                // The right trigger halves the speed at full pull, so the cursor is finer while a
                // tool is squeezed.
                if(CursorBreakOffset)
                    CurrentTargetThumb *= (-RightTrigger * 0.5f) + 1.0f;

                // For example, a full stick at speed 8 and a frame time of 1 moves the offset by 8
                // units.
                CursorOffset += CurrentTargetThumb * CursorSpeed * Holiday.FrameTime();

                // Flip player
                if (CursorOffset.X < 0)
                {
                    // Pulling the cursor behind the avatar pins X at 0 and turns the avatar round.
                    // A zero facing X is nudged first so that negating it actually changes
                    // direction.
                    CursorOffset.X = 0;

                    // Face right
                    if (AvatarForward.X == 0)
                        AvatarForward.X = 0.0001f;

                    AvatarForward.X = -AvatarForward.X;
                }

                // If we are on the edge, we run too
                // When the cursor goes past the reach radius it either stays clamped (left trigger
                // or jumping) or drags the avatar along.
                if (CursorOffset.LengthSquared() > MaxCursorDistance * MaxCursorDistance)
                {
                    // Cursor wants to leave confines of circle, push player
                    bool MoveTriggerDown = GamePadState.Triggers.Left >= 0.2f || Action == Actions.Jump;

                    // With the left trigger held, or in the air, the cursor can't drag the avatar
                    // and is kept inside the circle.
                    if (MoveTriggerDown)
                    {
                        // Project onto circle
                        if (CursorProjectionClamp)
                        {
                            // For example, an offset of (600, 300) at radius 540 has length 670.8
                            // and becomes about (483, 241.5).
                            CursorOffset.Normalize();
                            CursorOffset *= MaxCursorDistance;
                        }
                        else
                        {
                            // Limit cursor to circle
                            CursorOffset = OldOffset;

                            // The previous offset can itself be outside the circle if the radius
                            // shrank when the tool changed, so it is projected as well.
                            if (CursorOffset.LengthSquared() > MaxCursorDistance * MaxCursorDistance)
                            {
                                CursorOffset.Normalize();
                                CursorOffset *= MaxCursorDistance;
                            }
                        }
                    }
                    else
                    {
                        // Prevent extreme scaling
                        if (CursorOffset.Y > (double)MaxCursorDistance - 0.01f)
                            CursorOffset.Y = MaxCursorDistance - 0.01F;
                        // Keeps |Y| just under the radius so the square root below stays real.
                        if (CursorOffset.Y < (double)-MaxCursorDistance + 0.01f)
                            CursorOffset.Y = -MaxCursorDistance + 0.01F;

                        // Analytical solution
                        float RSquared = MaxCursorDistance * MaxCursorDistance;
                        // Solves for the X where the circle meets the current Y. Any X beyond it
                        // becomes avatar movement, limited to ±16 per frame.
                        float YSquared = CursorOffset.Y * CursorOffset.Y;
                        float ToMove = 0.0f;

                        if (YSquared >= RSquared)
                        {
                            ToMove = 0.0f;
                        }
                        else
                        {
                            ToMove = (float)Math.Sqrt(RSquared - YSquared);
                            ToMove = CursorOffset.X - ToMove;
                            // For example, radius 540 with an offset of (560, 0) gives a limit of
                            // 540 and an excess of 20. That is clamped to 16, so the offset
                            // becomes 544 and the avatar moves 16.
                            ToMove = MathHelper.Clamp(ToMove, -RunSpeed - 2, RunSpeed + 2);
                            CursorOffset.X -= ToMove;

                            // Used on candy mode
                            CurrentRunSpeed = RunSpeed - MathHelper.Distance(ToMove, 0);

                            // Move player to cursor's new position
                            if (ToMove > 1)
                            {
                                // The animation follows the push: over 1 unit walks and over 8
                                // runs, but only in the ground states.
                                if (Action == Actions.Normal || Action == Actions.PlacingCandy || Action == Actions.PickCursor)
                                {
                                    Running = true;
                                    this.currentType = Avatar.AnimationType.Walk;
                                    if (ToMove > 8)
                                    {
                                        Jog = true;
                                        this.currentType = Avatar.AnimationType.Run;
                                    }
                                }
                            }

                            // Facing is snapped to straight left or right. A left-facing avatar
                            // moves in -X, because the offset is stored mirrored.
                            AvatarForward.Y = 0;
                            AvatarForward.Z = 0;
                            if (AvatarForward.X < 0)
                            {
                                ToMove = -ToMove;
                                AvatarForward.X = -1;
                            }
                            else
                            {
                                AvatarForward.X = 1;
                            }

                            Position.X += ToMove;
                        }

                        // Project onto circle
                        Vector2 Projection = CursorOffset;
                        Projection.Normalize();
                        Projection *= MaxCursorDistance;
                        // Only X is taken from the projection, so the Y the player chose is kept
                        // and the offset lands back on the circle.
                        CursorOffset.X = Projection.X;
                    }
                }
            }

            // Operate within scenes bounds
            if(Holiday.Screen == GingerbreadHoliday.Screens.GamePlay)
            {
                bool ClampToStreet = true;

                // Y in Normal tries to leave the street. Leaving is allowed outside the tutorial,
                // or once the street is completed, or when elves are disabled, or under the
                // no-particles save flag.
                if(this.Action == Actions.Normal && NewY && Holiday.Screen == GingerbreadHoliday.Screens.GamePlay)
                {
                    bool CanExit = (Holiday.IsTutorial() == false ||
                        Holiday.Street.WasCompleted() || !GPUParticles.ParticleProperties.ElvesEnabled ||
                        GPUParticles.ParticleProperties.SaveStatic_NoParticles);

                    if (CanExit)
                    {
                        // Near an exit, the avatar is kept within ±1930 and its map marker moves
                        // 45 units toward the side it left by and 30 up from the last map
                        // position. Then the street is exited and the frame ends.
                        if (NearLeftExit() || NearRightExit())
                        {
                            this.Position.X = MathHelper.Clamp(this.Position.X, -1930, 1930);

                            if (this.Position.X < 0)
                            {
                                Holiday.AvatarMapPosition.X = Holiday.LastMapPosition.X - 45;
                            } else
                            {
                                Holiday.AvatarMapPosition.X = Holiday.LastMapPosition.X + 45;
                            }

                            Holiday.AvatarMapPosition.Y = Holiday.LastMapPosition.Y + 30;
                            Holiday.Street.ExitStreet();
                            NewB = false;
                            return;
                        }

                        // Pressing Y where leaving is allowed but away from an exit lifts the
                        // ±2000 street clamp for this frame.
                        ClampToStreet = false;
                    }
                }

                if (ClampToStreet)
                {
                    // Outside the street bounds, horizontal velocity is also zeroed, so a jump
                    // doesn't keep pushing into the edge.
                    if (this.Position.X < -2000 || this.Position.X > 2000)
                        this.Velocity.X = 0;

                    this.Position.X = MathHelper.Clamp(this.Position.X, -2000, 2000);
                }
            }

            // A right stick pushed at least 0.88 rotates a held artifact when no cursor tool is
            // active, or while placing. A weaker stick ends the gesture.
            if(RightLength < 0.88f)
            {
                // Reset Rotation Angle
                StartAngle = float.NaN;
            } else
            {
                if (this.HasArtifact != null && 
                    (CursorActive == false || Action == Actions.PlacingCandy))
                {
                    // Additional rotation, only allow rotation on open hand
                    float RightStickAngle = (float)Math.Atan2(RightThumbStick.X, RightThumbStick.Y);

                    // On the first frame of a gesture, the offset between stick angle and artifact
                    // rotation is fixed. Turning the stick by an angle then turns the artifact by
                    // the same amount the other way, from where it started.
                    if (float.IsNaN(StartAngle))
                        StartAngle = RightStickAngle + HasArtifact.Rotation;

                    this.HasArtifact.Rotation = StartAngle - RightStickAngle;

                    RightLength = 0;
                }
            }


            // Back skips the rest of the frame: no actions, no physics step and no camera clamp.
            if(NewBack)
            {
                return;
            }

            if(Holiday.Screen == GingerbreadHoliday.Screens.GamePlay)
            {
                // Cursor mode and picking cursor mode
                if (NewY && this.HasArtifact == null && Action == Actions.Normal)
                {
                    // Y with empty hands in Normal enters PickCursor with the cursor at its
                    // default offset. NewY is cleared, so the same press doesn't also grab.
                    ResetCursor();
                    Action = Actions.PickCursor;
                    NewY = false;
                }

                if (Action == Actions.PickCursor)
                {
                    // In PickCursor the highlight follows the cursor instead of the grab point.
                    HighlightClosest(GetCursorPosition());
                    CursorActive = true;
                }

                if (NewY || NewX || RightTrigger > 0.4f)
                {
                    // In PickCursor, Y, X or a trigger above 0.4 grabs at the cursor, allowing
                    // stuck artifacts. Then the trigger is held off and every consumed flag is
                    // cleared.
                    if (Action == Actions.PickCursor)
                    {
                        // Grab artifact at cursor
                        ResetRTrigger = true;
                        GetArtifact(GetCursorPosition(), true);
                        ResetCursor();
                        Action = Actions.Normal;
                        NewY = false;
                        NewA = false;
                        NewX = false;
                        RightTrigger = 0;
                        NewRTrigger = false;
                        CursorActive = false;
                    }
                }

                if (NewY || NewX || NewRTrigger)
                {
                    // In PlacingCandy, a press drops the artifact at the cursor. DropArtifact
                    // returns true when it stuck, and that plays the stick cue.
                    if (Action == Actions.PlacingCandy)
                    {
                        // Drop artifact at cursor
                        ResetRTrigger = true;
                        NewY = false;
                        NewA = false;
                        NewX = false;
                        RightTrigger = 0;
                        NewRTrigger = false;
                        if (DropArtifact())
                        {
                            Game.Audio.PlayCue("StickCandy", Emitter);
                        }
                        Action = Actions.Normal;
                    }
                }

                // Y while holding in Normal starts placement; the transitions above clear NewY, so
                // one press changes only one state.
                if (NewY && this.HasArtifact != null && Action == Actions.Normal)
                {
                    Action = Actions.PlacingCandy;
                    ResetCursor();
                }

                if (Action == Actions.PlacingCandy || Action == Actions.PickCursor)
                {
                    // B cancels either cursor mode. The press is consumed and LockB is set so it
                    // isn't reused.
                    if (NewB)
                    {
                        Action = Actions.Normal;
                        NewB = false;
                        LockB = true;
                    }
                }
            }

            // Any other B while holding drops the artifact at the hand and consumes the press, so
            // the snowball code further down never sees B while something is held.
            if (NewB && this.HasArtifact != null)
            {
                // Drop artifact like a shmuck
                DropArtifact();
                Game.Audio.PlayCue("Swipe1", Emitter);
                LockB = true;
                NewB = false;
            }

            // A stroke that didn't continue from the previous frame starts over with its solid
            // flag cleared.
            if (WasDrawingIcing == false)
                DrawingSolid = false;

            // DrawingIcing is cleared here and set again only if ActivateArtifact lays icing this
            // frame.
            WasDrawingIcing = DrawingIcing;
            DrawingIcing = false;

            // The held artifact is used while the trigger is above 0.06, and once more on the
            // release edge. The size is a tenth-step of the pull, so 0.55 gives 5.
            if ((RightTrigger > 0.06f && this.HasArtifact != null) || NewRTriggerRelease)
            {
                // Use artifact 
                int Size = (byte)(RightTrigger * 10);

                ActivateArtifact(Size);             
            }

            if (LeftLength > 0.16f) 
            {
                // Movement
                bool Move = true;

                // DrawingIcing here reflects this frame's activation. While icing, walking slows
                // to 40%, and a stick that doesn't point forward cancels the move instead of
                // turning round.
                if (DrawingIcing)
                {
                    LeftLength *= 0.4f;
                    LeftThumbStick *= 0.4f;

                    // Prevent player from going off into we'll never see where
                    if (this.AvatarForward.X >= 0 && LeftThumbStick.X < 0.01f)
                    {
                        RightThumbStick.X = Math.Min(LeftThumbStick.X, RightThumbStick.X);
                        LeftThumbStick.X = 0;
                        Move = false;
                    }
                    else if (this.AvatarForward.X <= 0 && LeftThumbStick.X > -0.01f)
                    {
                        RightThumbStick.X = Math.Max(LeftThumbStick.X, RightThumbStick.X);
                        LeftThumbStick.X = 0;
                        Move = false;
                    }
                }
                
                if (Move)
                {
                    // Add movement
                    LeftThumbStick.Normalize();
                    // Facing follows the stick: stick X becomes X and stick Y becomes -Z, so
                    // pushing down gives a positive Z.
                    this.AvatarForward = new Vector3(LeftThumbStick.X, 0, -LeftThumbStick.Y);
                    
                    float MoveSpeed = 1.0f;

                    // The left trigger only locks Z; the avatar doesn't walk while the trigger is
                    // held.
                    if (GamePadState.Triggers.Left >= 0.2f)
                    {
                        ZLock = true;
                    }
                    else
                    {
                        // A nearly full push that doesn't point down past -0.5 flattens Z and
                        // locks it. The lock then persists until the stick is released.
                        if (LeftLength > 0.9f && LeftThumbStick.Y > -1 * 0.5f || ZLock)
                        {
                            Position.Z = 0;
                            ZLock = true;
                        }

                        // Airborne speed is capped at 80% of the current run speed.
                        float FinalRunSpeed = CurrentRunSpeed * 0.8f;

                        if (Action == Actions.Normal)
                        {
                            MoveSpeed = CurrentRunSpeed;
                            Running = true;
                            this.currentType = Avatar.AnimationType.Walk;
                            // On the ground, a stick past 0.53 switches the walk animation to a
                            // run.
                            if (LeftLength > 0.53f)
                            {
                                Jog = true;
                                this.currentType = Avatar.AnimationType.Run;
                            }
                        }
                        else if (Action == Actions.Jump)
                        {
                            // Air control is the gap between a target of facing × 9 plus current X
                            // velocity (clamped to the cap) and the current X velocity. For
                            // example, at Velocity.X 5 with a cap of 11.2, the target is min(14,
                            // 11.2) = 11.2 and the speed is 6.2. At the cap, the speed is 0.
                            MoveSpeed = MathHelper.Clamp(this.AvatarForward.X * 9 + this.Velocity.X, -FinalRunSpeed, FinalRunSpeed);
                            MoveSpeed -= this.Velocity.X;
                            if (MoveSpeed < 0)
                                MoveSpeed = -MoveSpeed;
                        }

                        if (LeftLength > 1)
                            LeftLength = 1;
                        // The stick length is capped at 1, so the speed scales linearly with how
                        // far the stick is pushed.
                        MoveSpeed *= LeftLength;

                        RunMovementVector.X = this.AvatarForward.X * MoveSpeed;
                        RunMovementVector.Y = 0;
                        RunMovementVector.Z = 0;

                        // Moves the avatar directly by this frame's run displacement;
                        // RunMovementVector is kept for a jump that may start this frame.
                        this.Position += RunMovementVector * Holiday.FrameTime();

                        // Add to velocity
                        if(Action == Actions.Jump)
                        {
                            // In the air, 10% of the run is also added to velocity, but only if
                            // the result stays within ±FinalRunSpeed.
                            Vector3 NextMove = Velocity + RunMovementVector * 0.1f;
                            
                            if (NextMove.X < FinalRunSpeed && NextMove.X > -FinalRunSpeed)
                                Velocity = NextMove;
                        }

                        this.AvatarForward = Vector3.Transform(this.AvatarForward, Matrix.CreateRotationY(0));
                        this.AvatarForward.Normalize();
                    }
                }
            }

            // Lock Z axis
            if (Action == Actions.PlacingCandy || Action == Actions.PickCursor || DrawingIcing)
            {
                // The cursor modes and icing strokes keep the avatar on the Z = 0 plane.
                Position.Z = 0;
                ZLock = true;
            }
            
            // Flatten Z when traveling downwards 
            if (ZLock || ClampZ)
            {
                this.Position.Z = 0;
            }
            else
            {
                // Z of 20 disables terrain collision, because WantsTerrainCollide requires Z under
                // 15. Pulling the stick down without a lock therefore lets the avatar drop through
                // solid particle ground to the fixed floor.
                this.Position.Z = 20;
            }

            // Lock Z when asking for purchase
            if(AskPurchase > 0)
            {
                // While the purchase prompt is shown, Z is forced to 20.
                this.Position.Z = 20;
            }

            // When nothing moved the avatar this frame, a walk or run animation is replaced by a
            // random idle.
            if (Running == false && Jog == false)
            {
                if (this.currentType == Avatar.AnimationType.Walk || this.currentType == Avatar.AnimationType.Run)
                {
                    PlayRandomIdle();
                }
            }

            // Move cursor for body transforms
            if (CursorActive && this.HasArtifact != null && Action != Actions.PlacingCandy)
            {
                // Cursor tools point from the hand toward the cursor. RotationOffset turns
                // sideways-drawn tools, such as the nut crackers and the candle, a quarter turn.
                Vector2 Angle = GetCursorPosition() - GetHandPosition2();
                HasArtifact.Rotation = (float)Math.Atan2(Angle.Y, Angle.X) + RotationOffset;
            }

            // Physics runs after all movement input and before the jump checks.
            UpdatePosition();

            // Can jump again
            if (Action == Actions.Jump && JumpsRemaining == 2 && FallTime > 4)
            {
                // An avatar that walked off an edge is left with one air jump after 4 frames of
                // falling.
                JumpsRemaining = 1;
                SetJumpAction();
            }

            // Check for jump
            if (NewA && !PreventJump)
            {
                // We can always jump while on the ground
                if (Action == Actions.Normal || Action == Actions.PickCursor || Action == Actions.PlacingCandy)
                {
                    // Jumping from any ground state restores two jumps and clears the delay.
                    JumpsRemaining = 2;
                    JumpDelay = 0;
                }

                // The first jump plays Jump and the mid-air one plays Jump2. Jumps need 8 frames
                // between them and leave the ground at a vertical velocity of 49, lifted 30 units.
                if (JumpsRemaining > 0 && JumpDelay == 0)
                {
                    FallTime = 0;

                    if (JumpsRemaining == 2)
                        Game.Audio.PlayCue("Jump", Emitter);
                    else
                        Game.Audio.PlayCue("Jump2", Emitter);

                    JumpDelay = 8;
                    JumpsRemaining--;
                    SetJumpAction();

                    Velocity = RunMovementVector * 0.7f;
                    Velocity.Y = 49;
                    Position.Y += 30;
                }
            }
            
             // Snow thrower
            if (NewB || (NewRTrigger && Holiday.Screen == GingerbreadHoliday.Screens.AvatarSelect))
            {
                // Scooping a snowball needs a ready avatar in Normal standing on the fixed floor.
                // It plays the pickup animation at double speed and locks control for 54 frames.
                if (Action == Actions.Normal && IsOnTerrainGround() && Ready)
                {
                    if (HasArtifact != null)
                        DropArtifact();

                    Action = Actions.CreateSnowball;
                    this.AnimationSpeed = 2;
                    DisableControl = 54;
                    this.PlayAnimation(Avatar.AnimationType.PickUp);
                }
            }

            if (Action == Actions.CreateSnowball)
            {
                // When the lock reaches 0 and the Update gets this far again, a Snowball is
                // created in the hand and taken out of the simulation.
                if (DisableControl == 0)
                {
                    if (HasArtifact != null)
                        DropArtifact();

                    this.AnimationSpeed = 1;
                    Action = Actions.Normal;
                    ParticleProperties PP = Holiday.SandV3.GPUParticles.ParticleProperties;
                    PP.CreateArtifact("Snowball");
                    this.HasArtifact = PP.LastCreatedArtifact;
                    this.HasArtifact.IsHeld = true;
                    Holiday.RemoveArtifactFromSim(this.HasArtifact);
                }
            }

            if (NewX || NewRTrigger)
            {
                // Is snowball
                ArtifactRock HasRock = HasArtifact as ArtifactRock;
                // X, or the trigger while holding a snowball, gives or throws. With empty hands, X
                // or a trigger press grabs at the grab point.
                bool IsSnowball = HasRock != null && HasRock.ArtifactSpecification.SpecialAbility == ArtifactSpecification.SpecialAbilities.Snowball;

                // Grabbing holds the trigger off and allows stuck artifacts to be pulled loose.
                if (this.HasArtifact == null)
                {
                    // Pickup Artifact
                    ResetRTrigger = true;
                    NewRTrigger = false;
                    RightTrigger = 0;
                    GetArtifact(GetGrabPosition(), true);
                    ResetCursor();
                    
                } else if (NewX || IsSnowball)
                {
                    // Artifact not null, throw or give
                    if (this.HasArtifact != null && AvatarForward.Z > 0.6f && GiveToElf())
                    {
                        // Give artifact to elf
                        Game.Audio.PlayCue("Swipe4", Emitter);
                    } else
                    {
                        // Throw
                        XUL.XULWidget Artifacts = Game.SandV3.GetArtifacts();

                        // Giving is tried first when facing forward beyond Z 0.6. Otherwise the
                        // artifact is thrown from the hand, because leaving PlacingCandy first
                        // makes GetCandyPosition return the hand position.
                        if (Action == Actions.PlacingCandy)
                        {
                            Action = Actions.Normal;
                        }

                        this.HasArtifact.SetCenterPosition(GetCandyPosition());
                        // Thrown artifacts get stickiness 2, or 10 when the avatar faces away past
                        // Z -0.4.
                        this.HasArtifact.Stickyness = 2;

                        if (AvatarForward.Z < -0.4f)
                        {
                            this.HasArtifact.Stickyness = 10;
                        }

                        ArtifactRock AR = this.HasArtifact as ArtifactRock;

                        if (AR != null)
                        {
                            HasRock.Collided = false;
                            AR.Lastplayer = (int)PlayerIndex;
                            AR.LastTouchedFrame = Game.SandV3.FrameNumber;

                            // Rock throws go along the facing direction tilted up by 0.2, at 85
                            // plus 1.2 times the avatar's velocity. For example, facing right
                            // gives about (83.4, 16.7) from standing. A pushed left stick aims the
                            // throw instead.
                            float StrengthMultiplier = 85;
                            Vector2 V = new Vector2(this.AvatarForward.X, this.AvatarForward.Y + 0.2f);
                            V.Normalize();
                        
                            // Run
                            if(LeftLength > 0.2f)
                            {
                                V = LeftThumbStick;
                                V.Normalize();
                            }

                            AR.NextVelocity = V * StrengthMultiplier + new Vector2(Velocity.X, Velocity.Y) * 1.2f;

                            // While falling, the throw goes further down: a Y velocity of -20 adds
                            // -8 - 50 = -58.
                            if (Velocity.Y < 0)
                                AR.NextVelocity.Y += Velocity.Y * 0.4f - 50;

                            // A random spin between -0.65 and 0.65.
                            AR.NextAngularVelocity = (float)(Game.SandV3.Rand.NextDouble() - 0.5f) * 1.3f;

                            bool Stick = true;

                            // Snowballs are marked activated, given negative stickiness and never
                            // stick.
                            if(AR.ArtifactSpecification.Name == "Snowball")
                            {
                                AR.Activated = 1;
                                this.HasArtifact.Stickyness = -2;
                                Stick = false;
                            }
 
                            // Can't stick, stop
                            if (Stick)
                            {
                                // Other rocks become static where they land if ShouldStick finds
                                // terrain around their release point.
                                if (ShouldStick(this.HasArtifact))
                                {
                                    AR.IsStatic = true;
                                    Game.Audio.PlayCue("StickCandy", Emitter);
                                }
                                else
                                {
                                    Game.Audio.PlayCue("Swipe4", Emitter);
                                }
                            } else
                            {
                                Game.Audio.PlayCue("Swipe4", Emitter);
                            }
                            
                        }

                        // The artifact goes back into the simulation's artifact container and
                        // leaves the hand.
                        Artifacts.AddChild(this.HasArtifact);
                        this.HasArtifact = null;
                    }

                }
            }

            // Camera clamping runs last, using the final position of the frame.
            ClampScroll();
        }

        /// <summary>
        /// Fires three confetti particle bursts of one type and colour at a point.
        /// </summary>
        static void Confetti(Vector2 Position, int Type, Color Color)
        {
            SandV3 SandToy = Game1.GetGame().SandV3;

            for (int i = 0; i < 3; i++)
            {
                SandToy.WorldCursor.CreateParticles(
              SandToy.GPUParticles, Position, Type, 40, 10, true, Color,
              8000f, Vector2.Zero);
            }

        }

        /// <summary>
        /// Replaces the held artifact by dropping the reference and creates a new artifact of the
        /// given type at the hand. The purchase decline calls it twice in a row, and the second
        /// call finds nothing held, so it plays no cue.
        /// </summary>
        private void Open(string NewType)
        {
            if (HasArtifact != null)
            {
                // Replace
                HasArtifact = null;
                
                Game.Audio.PlayCue("OpenPresent", Emitter);
            }

            GPUParticles.ParticleProperties.NextPosition = GetHandPosition2();
            GPUParticles.ParticleProperties.CreateArtifact(NewType);
        }

        /// <summary>
        /// Handles the artifacts that open into an effect, chosen by specification name. It returns
        /// true when it did so, and false for other names, which tells ActivateArtifact to treat
        /// the artifact as a present.
        /// </summary>
        public static bool OpenArtifact(ArtifactRock Rock, AudioEmitter Emitter)
        {
            Game1 Game = Game1.GetGame();

            switch (Rock.ArtifactSpecification.Name)
            {   
                case "White Foil":
                case "Green Foil":
                    Game.Audio.PlayCue("OpenPresent", Emitter);
                    Game.SandV3.GPUParticles.ParticleProperties.NextPosition = Rock.GetCenter();

                    // On street 13 the next chocolate ball is created at 1.6 times scale.
                    if (Game1.GetGame().SandV3.GingerbreadHoliday.CurrentStreet == 13)
                        Game1.GetGame().SandV3.GPUParticles.ParticleProperties.NextScale = 1.6f;

                    Game.SandV3.GPUParticles.ParticleProperties.CreateArtifact("Chocolate Ball");
                    return true;
                // Each ornament group pops into six confetti bursts, alternating the two confetti
                // types, in its own palette.
                case "Confetti Box":
                case "Ornament":
                    {
                        Confetti(Rock.Position, Game1.Confetti1, Color.AliceBlue);
                        Confetti(Rock.Position, Game1.Confetti2, Color.Blue);
                        Confetti(Rock.Position, Game1.Confetti1, Color.CadetBlue);
                        Confetti(Rock.Position, Game1.Confetti2, Color.CornflowerBlue);
                        Confetti(Rock.Position, Game1.Confetti1, Color.Cyan);
                        Confetti(Rock.Position, Game1.Confetti2, Color.White);

                        Game.Audio.PlayCue("Pop", Emitter);

                        return true;
                    }
                case "Ornament2":
                case "Ornament1":
                    {
                        Confetti(Rock.Position, Game1.Confetti1, Color.Crimson);
                        Confetti(Rock.Position, Game1.Confetti2, Color.HotPink);
                        Confetti(Rock.Position, Game1.Confetti1, Color.LightPink);
                        Confetti(Rock.Position, Game1.Confetti2, Color.Red);
                        Confetti(Rock.Position, Game1.Confetti1, Color.PaleVioletRed);
                        Confetti(Rock.Position, Game1.Confetti2, Color.PapayaWhip);
                        Game.Audio.PlayCue("Pop", Emitter);
                        return true;
                    }
                case "Ornament3":
                    {
                        Confetti(Rock.Position, Game1.Confetti1, Color.White);
                        Confetti(Rock.Position, Game1.Confetti2, Color.LightGreen);
                        Confetti(Rock.Position, Game1.Confetti1, Color.MintCream);
                        Confetti(Rock.Position, Game1.Confetti2, Color.GreenYellow);
                        Confetti(Rock.Position, Game1.Confetti1, Color.Gold);
                        Confetti(Rock.Position, Game1.Confetti2, Color.LemonChiffon);
                        Game.Audio.PlayCue("Pop", Emitter);
                        return true;
                    }
                case "Ornament4":
                    {
                        Confetti(Rock.Position, Game1.Confetti1, Color.Goldenrod);
                        Confetti(Rock.Position, Game1.Confetti2, Color.LightGoldenrodYellow);
                        Confetti(Rock.Position, Game1.Confetti1, Color.LightYellow);
                        Confetti(Rock.Position, Game1.Confetti2, Color.Yellow);
                        Confetti(Rock.Position, Game1.Confetti1, Color.PeachPuff);
                        Confetti(Rock.Position, Game1.Confetti2, Color.White);

                        Game.Audio.PlayCue("Pop", Emitter);

                        return true;
                    }
                case "Star":
                    Game.Audio.PlayCue("Pop", Emitter);

                    // A star bursts into six star particle showers, each in its own random colour.
                    for (int i = 0; i < 6; i++)
                        Game.SandV3.WorldCursor.CreateParticles(
                        Game.SandV3.GPUParticles, Rock.Position, Game1.SuperStars, 30, 20, true, RandomColor(),
                        10000f, Vector2.Zero);
                    return true;
                default:
                    return false;
            }
        }

        private void AskForPurchase()
        {
            // Holiday.PurchaseOrder is shared by all players and cycles 1, 2, 1, 2. For example,
            // at 2 this avatar shows prompt 2, and the counter goes to 3 and wraps to 1.
            AskPurchase = Holiday.PurchaseOrder;
            Holiday.PurchaseOrder++;

            if (Holiday.PurchaseOrder > 2)
                Holiday.PurchaseOrder = 1;
        }

        /// <summary>
        /// Applies the held artifact's effect. It is called every frame the trigger is above 0.06
        /// while holding, and once on the release edge. BrushSize is the pull in tenths (0 to 10),
        /// and artifacts that aren't rocks or lack a specification do nothing.
        /// </summary>
        private void ActivateArtifact(int BrushSize)
        {
            ArtifactRock Rock = HasArtifact as ArtifactRock;
            
            if (Rock == null)
                return;
            
            if (Rock.ArtifactSpecification == null)
                return;

            var Request = Game.Audio.GetRequst((int)PlayerIndex);

            // Open Artifact
            if (Rock.ArtifactSpecification.SpecialAbility == ArtifactSpecification.SpecialAbilities.Open)
            {
                // Openable artifacts act only on a new trigger press, and the press is consumed
                // straight away.
                if (NewRTrigger == false)
                    return;

                NewRTrigger = false;
                ResetRTrigger = true;

                if (OpenArtifact(Rock, Emitter))
                {
                    HasArtifact = null;
                    return;
                }

                // A present type of 1 to 8 opens a gift; anything else leaves the artifact in
                // hand.
                int Gift = Game.SandV3.GetPresentType(HasArtifact);

                // Range 1-8
                if (Gift > 0)
                {
                    // Generate an action figure
                    if(Holiday.Street.CandyMen.Count == 0 && Holiday.CurrentStreet == 14)
                    {
                        // On street 14 the elves are created when the first present is opened.
                        Holiday.Street.CreateCandyMen();
                    }

                    Game.Audio.PlayCue("OpenPresent", Emitter);

                    // If we have an activation seed, overwrite the next random number.
                    int RandomSeed = Game.Rand.Next();

                    // A present that carries an activation value uses it as the seed, so its
                    // contents are fixed; otherwise the seed is random.
                    if (HasArtifact.Activated > 0)
                        RandomSeed = HasArtifact.Activated;

                    // If this is a demo, only allow 5 gifts to be opened
                    if (Guide.IsTrialMode)
                    {
                        bool Chance = false;

                        // In trial mode, once total game time exceeds a random 300 to 599 seconds
                        // (checked on each opening, and never on street 14), the prompt replaces
                        // the gift.
                        if (Game.LastUpdateGameTime.TotalGameTime.TotalSeconds > Game.Rand.Next(300) + 300 && Holiday.CurrentStreet != 14)
                            Chance = true;

                        // Present types above 4 always ask for a purchase in trial mode.
                        if (Gift > 4 || Chance)
                        {
                            AskForPurchase();
                            return;
                        }

                        // Only one orange present may be opened in trial mode; the next one asks
                        // for a purchase.
                        if(Gift == 3) // Orange
                        {
                            if(Holiday.DemoOrangesOpened > 0)
                            {
                                AskForPurchase();
                                return;
                            } else
                            {
                                Holiday.DemoOrangesOpened++;
                            }
                            
                        }

                        // Ask for purchase on the second purple present opened, or otherwise just give them the sunglasses.
                        if (Gift == 4) // Purple
                        {
                            // The first three purple presents in trial mode use fixed seeds in
                            // turn; the fourth asks for a purchase.
                            switch (Holiday.DemoPurplesOpened)
                            {
                                case 0: 
                                    RandomSeed = 1;
                                break;
                                case 1: 
                                    RandomSeed = 357111512;
                                break;
                                case 2: 
                                    RandomSeed = 53715616;
                                break;
                                default:
                                    AskForPurchase();
                                    return;
                            }

                            Holiday.DemoPurplesOpened++;

                        }
                    }

                    // The present leaves the hand and its contents appear at the hand position.
                    HasArtifact = null;

                    Game.SandV3.OpenPresent(GetHandPosition2(), Gift, RandomSeed);

                }
                return;
            }

            BrushSize++;
            // BrushSize goes up by one, and then the multiplier is 0.2 + (BrushSize - 1) × 0.5.
            // For example, a pull of 0.55 gives 5, then 6, then 2.7.
            float BrushMult = 0.2f + (BrushSize - 1) * 0.5f;

            // A continuing icing stroke scales the multiplier by the brush size: ×0.9, ×2 or ×5.
            // Every other activation, including the first frame of a stroke, uses ×2.4. Continuing
            // the example at size 1 gives 5.4.
            if (WasDrawingIcing)
            {
                switch(IcingSize)
                {
                    case 0:
                        BrushMult *= 0.9f;
                        break;
                    case 1:
                        BrushMult *= 2;
                        break;
                    case 2:
                        BrushMult *= 5;
                        break;
                }
            }
            else BrushMult *= 2.4f;

            // Units of use before a bag runs empty; the rainbow bag holds 6000.
            int IcingCapacity = 2700;

            Color IcingColor = Color.White;

            IcingColor = GetIcingColor(HasArtifact);

            if (HasArtifact.ImageName == "Holiday/IcingBagRainbow")
                IcingCapacity = 6000;


            switch (HasArtifact.ImageName)
            {
                case "Holiday/IcingBag":
                case "Holiday/IcingBagGreen":
                case "Holiday/IcingBagPink":
                case "Holiday/IcingBagYellow":
                case "Holiday/IcingBagRainbow":
                case "Holiday/IcingBagGhost":
                case "Holiday/IcingBagBlue":
                case "Holiday/IcingBagPurple":
                case "Holiday/IcingBagRed":
                case "Holiday/IcingBagBlack":
                    {
                        // Icing does nothing on the release edge.
                        if (NewRTriggerRelease)
                            return;

                        Vector2 Position = GetCursorPosition();
                        int Type = Game1.Icing;

                        int TrueBrushSize = BrushSize;

                        // Second drop is only icing if this is a solid drop.
                        if (!Game.FallingIcing)
                        DrawingSolid = true;

                        // When Game.FallingIcing is on, drops are wet icing with the brush size
                        // divided by 8. With integer division, sizes under 8 become 0.
                        if (!DrawingSolid)
                        {
                            Type = Game1.WetIcing;
                            TrueBrushSize /= 8;
                        }

                        Game.SandV3.WorldCursor.CreateParticles(
                               GPUParticles, Position, Type, BrushMult, TrueBrushSize, true, IcingColor,
                               0f, Vector2.Zero);

                        // A continuing stroke adds three drops at 25%, 50% and 75% of the way back
                        // to the last drop, so fast cursor moves leave no gaps.
                        if (WasDrawingIcing)
                        {
                            Game.SandV3.WorldCursor.CreateParticles(
                                   GPUParticles, Vector2.Lerp(Position, LastCursorPosition, 0.25f), Type, BrushMult, TrueBrushSize, false, IcingColor,
                                   0f, Vector2.Zero);

                            Game.SandV3.WorldCursor.CreateParticles(
                                   GPUParticles, Vector2.Lerp(Position, LastCursorPosition, 0.5f), Type, BrushMult, TrueBrushSize, false, IcingColor,
                                   0f, Vector2.Zero);

                            Game.SandV3.WorldCursor.CreateParticles(
                                   GPUParticles, Vector2.Lerp(Position, LastCursorPosition, 0.75f), Type, BrushMult, TrueBrushSize, false, IcingColor,
                                   0f, Vector2.Zero);
                        }

                        DrawingIcing = true;
                        // Keeps this player's icing cue slot raised while drawing; ResetAudio
                        // lowers it.
                        Request.CueRequest[13] = true;

                        Rock = HasArtifact as ArtifactRock;

                        // Icing is used up only when the cursor has moved (squared distance above
                        // 0.2). Each such frame adds IcingSize, and a jump of more than 20 units
                        // adds it again, so size 0 never empties the bag. At size 2, a 2700 bag
                        // lasts about 1350 moving frames.
                        if (Rock != null &&
                           Vector2.DistanceSquared(Position, LastCursorPosition) > 0.2f)
                        {

                            float MinAddDistance = 20;
                            if (WasDrawingIcing && Vector2.DistanceSquared(Position, LastCursorPosition) > MinAddDistance * MinAddDistance)
                            {
                                Rock.Activated += IcingSize;
                            }

                            LastCursorPosition = Position;
                            Rock.Activated += IcingSize;

                            // The rainbow blend advances 0.01 per moving frame. Past 1.1 it drops
                            // by 1, and the old target colour becomes the start of a new random
                            // blend.
                            IcingP += 0.01f;
                            if (IcingP > 1.1f)
                            {
                                IcingP--;
                                IcingFromColor = IcingToColor;
                                IcingToColor = RandomColor();
                            }

                            // An empty bag is swapped for an EmptyIcing artifact, which stays in
                            // the hand and is removed from the simulation.
                            if (Rock.Activated > IcingCapacity)
                            {
                                // Empty the icing bag, replace with a new one
                                HasArtifact = null;

                                var PP = Holiday.SandV3.GPUParticles.ParticleProperties;
                                PP.NextPosition = GetHandPosition2();
                                PP.CreateArtifact("EmptyIcing");
                                HasArtifact = PP.LastCreatedArtifact;

                                Holiday.RemoveArtifactFromSim(HasArtifact);
                            }
                        }
                        
                    }
                    break;
                case "Holiday/Vacuum":
                    {
                        if (NewRTriggerRelease)
                            return;

                        // The vacuum clears particles and pulls them in at the cursor every frame
                        // the trigger is held, and raises its cue slot.
                        this.GPUParticles.ParticleVoid(GetCursorPosition(), 30, 100);
                        this.GPUParticles.Vortex(GetCursorPosition(), 300, 300);
                        Request.CueRequest[0] = true;
                    }
                    break;
                case "Holiday/NutCracker2":
                case "Holiday/NutCracker1":
                    {
                        // While squeezed above 0.2 the cracker shows its alternate image; the
                        // crack itself happens only on release.
                        if (NewRTriggerRelease == false)
                        {
                            if (RightTrigger > 0.2f)
                            {
                                HasArtifact.UseAlt = true;
                            }

                            break;
                        }
                        if (NewRTriggerRelease)
                        {
                            float DistanceSquared = 0;
                            
                            // Rock is reused here for the target found near the cursor, no longer
                            // the held cracker. With no target, a click plays and nothing else
                            // happens.
                            Game.SandV3.FindClosestArtifactRock(GetCursorPosition(), ref DistanceSquared, ref Rock, true, 150, (int)PlayerIndex);
                            
                            if (Rock == null)
                            {
                                Game.Audio.PlayCue("Click", Emitter);
                                return;
                            }
                                                   
                            if (Rock.ArtifactSpecification == null)
                                return;

                            switch (Rock.ArtifactSpecification.Name)
                            {
                                case "Walnut":
                                    {
                                        var PP = Holiday.SandV3.GPUParticles.ParticleProperties;

                                        // A walnut splits into two nut pieces scattered within 60
                                        // units with random rotations, and the shell is removed.
                                        PP.NextPosition = Rock.Position + Game.RandomSpread2(60, Game.SandV3.Rand);
                                        PP.CreateArtifact("Walnut Nut");
                                        var Artifact = PP.LastCreatedArtifact;
                                        Artifact.Rotation = (float)(Holiday.SandV3.Rand.NextDouble() * Math.PI * 2);
                                        
                                        PP.NextPosition = Rock.Position + Game.RandomSpread2(60, Game.SandV3.Rand);
                                        PP.CreateArtifact("Walnut Nut");
                                        Artifact = PP.LastCreatedArtifact;
                                        Artifact.Rotation = (float)(Holiday.SandV3.Rand.NextDouble() * Math.PI * 2);

                                        Holiday.RemoveArtifactFromSim(Rock);
                                        Game.Audio.PlayCue("NutCrack", Emitter);
                                    }
                                    break;
                                case "Acorn":
                                // Acorns and this nut type each yield one peanut piece.
                                case "Nut1":
                                    {
                                        var PP = Holiday.SandV3.GPUParticles.ParticleProperties;

                                        PP.NextPosition = Rock.Position + Game.RandomSpread2(60, Game.SandV3.Rand);
                                        PP.CreateArtifact("Peanut Nut");
                                        var Artifact = PP.LastCreatedArtifact;
                                        Artifact.Rotation = (float)(Holiday.SandV3.Rand.NextDouble() * Math.PI * 2);

                                        Holiday.RemoveArtifactFromSim(Rock);
                                        Game.Audio.PlayCue("NutCrack", Emitter);
                                    }
                                    break;
                                case "Nut3":
                                    {
                                        var PP = Holiday.SandV3.GPUParticles.ParticleProperties;

                                        PP.NextPosition = Rock.Position + Game.RandomSpread2(60, Game.SandV3.Rand);
                                        PP.CreateArtifact("Opened Nut");
                                        var Artifact = PP.LastCreatedArtifact;
                                        Artifact.Rotation = (float)(Holiday.SandV3.Rand.NextDouble() * Math.PI * 2);

                                        Holiday.RemoveArtifactFromSim(Rock);
                                        Game.Audio.PlayCue("NutCrack", Emitter);
                                    }
                                    break;
                                case "Peanut":
                                    {
                                        var PP = Holiday.SandV3.GPUParticles.ParticleProperties;

                                        // A peanut yields two pieces, scattered within 80 units.
                                        for (int i = 0; i < 2; i++)
                                        {
                                            PP.NextPosition = Rock.Position + Game.RandomSpread2(80, Game.SandV3.Rand);
                                            PP.CreateArtifact("Peanut Nut");
                                            var Artifact = PP.LastCreatedArtifact;
                                            Artifact.Rotation = (float)(Holiday.SandV3.Rand.NextDouble() * Math.PI * 2);
                                        }

                                        Holiday.RemoveArtifactFromSim(Rock);
                                        Game.Audio.PlayCue("NutCrack", Emitter);
                                    }
                                    break;
                                case "Snowball":
                                    {
                                        // A cracked snowball splatters on the street and
                                        // disappears.
                                        Holiday.Street.SnowballSplatter(Rock.Position);
                                        Game.Audio.PlayCue("StickCandy", Emitter);
                                        Holiday.RemoveArtifactFromSim(Rock);
                                    }
                                    break;
                                default:
                                    if (Rock.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Icing)
                                    {
                                        // For icing pieces, the first cracker only jiggles the
                                        // piece for 28 frames and marks this player as its last
                                        // toucher.
                                        if (HasArtifact.ImageName == "Holiday/NutCracker1")
                                        {
                                            Rock.Lastplayer = (int)PlayerIndex;


                                            Game.Audio.PlayCue("StickCandy", Emitter);
                                            Rock.JitterFrame = Holiday.SandV3.FrameNumber + 28;
                                        }
                                        else
                                        {
                                            // Shatter

                                            Game.Audio.PlayCue("Pop", Emitter);

                                            // The second cracker shatters the piece into 65 wet
                                            // icing bursts. It overwrites the rainbow colours each
                                            // time, so the colour varies only when the piece
                                            // itself has the rainbow image; the other names give
                                            // fixed colours.
                                            for (int i = 0; i < 65; i++)
                                            {
                                                IcingFromColor = RandomColor();
                                                IcingToColor = RandomColor();

                                                Color IcingColorNew = GetIcingColor(Rock);

                                                Game.SandV3.WorldCursor.CreateParticles(
                                                GPUParticles, Rock.Position, Game1.WetIcing, 130, 20, true, IcingColorNew,
                                                8000f, Vector2.Zero);
                                            }

                                            Holiday.RemoveArtifactFromSim(Rock);

                                        }
                                    } else
                                    {
                                        // Anything else refuses to crack and shakes.
                                        DenyShake(Rock);
                                    }
                                    break;

                            }

                            if (DistanceSquared > MaxPickupDistance * MaxPickupDistance)
                                return;
                        }
                    }
                    break;
                case "Holiday/HolidayCandle":
                    {
                        if (NewRTriggerRelease)
                            return;

                        // Create candle sparkles that sway back and forth
                        Game.SandV3.WorldCursor.CreateParticles(
                               GPUParticles, GetCursorPosition(), Game1.Flame, BrushMult * 1.5f, BrushSize, true, Color.Transparent,
                               0f, Vector2.Zero);

                        // The candle emits flame particles at 1.5 times the brush, with no tint,
                        // and raises its cue slot.
                        Request.CueRequest[1] = true;
                    }
                    break;
                case "Holiday/WinterWand":
                    {
                        if (NewRTriggerRelease)
                            return;

                        // Create candle sparkles that sway back and forth
                        Game.SandV3.WorldCursor.CreateParticles(
                               GPUParticles, GetCursorPosition(), Game1.Snow, BrushMult * 4f, BrushSize / 3, true, Color.Transparent,
                               0f, Vector2.Zero);

                        Request.CueRequest[17] = true;
                    }
                    break;
                default:
                    // For the plain candy types, a new trigger press in Normal starts placing the
                    // artifact at the cursor. Icing, present, toy and unstickable pieces can't be
                    // placed this way.
                    switch (Rock.ArtifactSpecification.CandyType)
                    {
                        case ArtifactSpecification.CandyTypes.None:
                        case ArtifactSpecification.CandyTypes.Candy:
                        case ArtifactSpecification.CandyTypes.BigCandy:
                        case ArtifactSpecification.CandyTypes.NutShell:
                        case ArtifactSpecification.CandyTypes.Nut:
                        case ArtifactSpecification.CandyTypes.Ornament:
                            // Plain candies start a regular drag
                            if (NewRTrigger && Action == Actions.Normal)
                            {
                                Action = Actions.PlacingCandy;
                                NewRTrigger = false;
                            }
                            break;
                    }
                    break;
            }

        }

        /// <summary>
        /// Maps an icing bag's image name to its colour. The rainbow bag blends its current pair,
        /// and any other name gives white.
        /// </summary>
        public Color GetIcingColor(XULArtifactWidget Artifact)
        {
            Color IcingColor = Color.White;

            switch (Artifact.ImageName)
            {
                case "Holiday/IcingBag":
                    IcingColor = Color.White;
                    break;
                case "Holiday/IcingBagGreen":
                    IcingColor = Color.LightGreen;
                    break;
                case "Holiday/IcingBagPink":
                    IcingColor = new Color(255, 140, 186);
                    break;
                case "Holiday/IcingBagYellow":
                    IcingColor = Color.Yellow;
                    break;
                case "Holiday/IcingBagRainbow":
                      IcingColor = GingerbreadGoal.LerpColor(IcingP, IcingFromColor, IcingToColor);
                    break;
                case "Holiday/IcingBagGhost":
                    IcingColor = new Color(50, 50, 50, 50);
                    break;
                case "Holiday/IcingBagBlue":
                    IcingColor = Color.LightBlue;
                    break;
                case "Holiday/IcingBagPurple":
                    IcingColor = Color.Purple;
                    break;
                case "Holiday/IcingBagRed":
                    IcingColor = Color.Red;
                    break;
                case "Holiday/IcingBagBlack":
                    IcingColor = new Color(60, 60, 60, 60);
                    break;
            }

            return IcingColor;
        }
        /// <summary>
        /// Returns a random opaque colour built from the simulation's shared random generator. Each
        /// channel starts at 55 plus 0 to 249, and in three cases out of five one channel is
        /// lowered by 150.
        /// </summary>
        public static Color RandomColor()
        {
            Random Random = Game1.GetGame().SandV3.GingerbreadHoliday.SandV3.Rand;

            Color Color = new Color(55 + Random.Next(250), 55 + Random.Next(250), 55 + Random.Next(250), 255);

            int Type = Random.Next(5);

            switch (Type)
            {
                case 0:
                    Color.R -= 150;
                    break;
                case 1:
                    Color.G -= 150;
                    break;
                case 2:
                    Color.B -= 150;
                    break;
            }

            // A colour left dark is brightened in one channel by 105, three times out of five.
            if (Color.R < 150 && Color.G < 150 && Color.B < 15)
            {
                switch(Random.Next(5))
                {
                    case 0:
                        Color.R += 105;
                        break;
                    case 1:
                        Color.G += 105;
                        break;
                    case 2:
                        Color.B += 105;
                        break;
                }

            }

            return Color;
        }

        
        /// <summary>
        /// Highlights the closest artifact within pickup reach of a point. The refusal memory in
        /// LastShake is dropped as soon as a different artifact becomes the closest.
        /// </summary>
        void HighlightClosest(Vector2 Position)
        {
            // Check for closest artifact to avatar.
            float DistanceSquared = 0;
            XULArtifactWidget CandyFound = null;

            Game.SandV3.FindClosestArtifact(Position, ref DistanceSquared, ref CandyFound, true, (int)PlayerIndex);
            
            // Set shaking flag, this can be removed the instant a new artifact is closer, thus shake once.
            if (CandyFound != LastShake)
            {
                LastShake = null;
            }
            
            // Highlight the closest artifact in reach
            if (DistanceSquared < MaxPickupDistance * MaxPickupDistance && CandyFound != null)
            {
                CandyFound.Highlight = true;
            }
        }

        public Vector2 GetCenterPosition()
        {
            // The avatar's centre, 270 above its feet; the camera clamp and the bumper push both
            // use it.
            return new Vector2(Position.X, Position.Y + 270);
        }

        /// <summary>
        /// Keeps the street's preferred scroll within ±360 horizontally and ±270 vertically of the
        /// avatar's centre. For example, with the centre at X 1000 and the scroll at 500, the
        /// scroll becomes 640. It also keeps Z between 0 and 30.
        /// </summary>
        public void ClampScroll()
        {
            Vector2 CenterPosition = GetCenterPosition();

            float MonitorXSize = 360;
            float MonitorYSize = 270;

            // Center around villager
            Holiday.Street.PreferredScroll.X =
                MathHelper.Clamp(Holiday.Street.PreferredScroll.X, CenterPosition.X - MonitorXSize,
                CenterPosition.X + MonitorXSize);

            Holiday.Street.PreferredScroll.Y =
                MathHelper.Clamp(Holiday.Street.PreferredScroll.Y, CenterPosition.Y - MonitorYSize,
                CenterPosition.Y + MonitorYSize);

            // Prevent extreme zooms.
            Position.Z = MathHelper.Clamp(Position.Z, 0, 30f);
        }

        void SetJumpAction()
        {
            // The jump animation is frozen at 80% with a -270 offset; a landing in UpdatePosition
            // restores normal playback.
            this.PlayAnimation(Avatar.AnimationType.Jump);

            // Snap animation
            this.AnimationSpeed = 0;
            this.SetAnimationPosition(0.8f);

            // Flag action
            Action = Actions.Jump;

            AnimationOffset.Y = -270;
        }

        /// <summary>
        /// Prepares the avatar for a new round. It clears score, star, cursor, icing and input
        /// flags and sets the cursor radius to 510. It places the avatar on the fixed floor, spaced
        /// 90 units apart by player: player one at X 1700, player two at 1610.
        /// </summary>
        public void Reset()
        {
            Points = 0;
            HasStar = false;
            HasIcing = false;
            LastCursorPosition = Vector2.Zero;
            Vector3 NewPosition = new Vector3(1700 - (int)PlayerIndex * 90, -1110, 0);
            Position = NewPosition;
            Velocity = Vector3.Zero;
            Action = Actions.Normal;
            AskPurchase = 0;
            IcingToColor = RandomColor();
            IcingFromColor = RandomColor();
            // Starting at 1 means the rainbow bag picks a fresh target colour after 11 moving
            // frames of icing.
            IcingP = 1;
            IcingSize = 1;
            LastShake = null;
            StartAngle = float.NaN;
            GiveToElfDelay = 0;
            RunMovementVector = Vector3.Zero;
            ZLock = false;
            LockB = false;
            PreventJump = false;
            CursorOffset = Vector2.Zero;
            CursorActive = false;
            CursorColor = new Color(255, 255, 255, 255);
            CursorProjectionClamp = false;
            CursorMove = false;
            DrawingIcing = false;
            DrawingSolid = false;
            HasIcing = false;
            WasDrawingIcing = false;
            MaxCursorDistance = 510;

            UpdateHolding();

            NewRShoulder = false;
            NewLShoulder = false;
            NewX = false;
            NewB = false;
            ReleaseB = false;
            NewY = false;
            NewA = false;
            NewStart = false;
            NewBack = false;

            base.Reset();
        }

        public void ResetAudio()
        {
            // Lowers the looping cue slots that ActivateArtifact raises, so no tool sound keeps
            // playing after a break.
            AudioRequest Request = Game.Audio.GetRequst((int)PlayerIndex);

            // Reset any request we might have been doing, because they are now unsynchronized.
            Request.CueRequest[13] = false;
            Request.CueRequest[1] = false;
            Request.CueRequest[17] = false;
            Request.CueRequest[0] = false;
        }
    
        public bool NearLeftExit()
        {
            // True beyond -1830, below height 1000, when facing left; the right exit mirrors it.
            return Position.X < -1 * ExitDistance && Position.Y < 1000 && AvatarForward.X < 0;
        }

        public bool NearRightExit()
        {
            return Position.X > ExitDistance && Position.Y < 1000 && AvatarForward.X > 0;
        }

        /// <summary>
        /// A snowball hit launches the avatar at 20% of the snowball's X velocity, with 20 plus 10%
        /// of its Y velocity upward, locks control for 60 frames and holds the trigger off. For
        /// example, a snowball at (50, 20) gives (10, 22).
        /// </summary>
        public void Hit(Vector2 SnowPosition, Vector2 SnowVelocity)
        {
            // Flag action
            SetJumpAction();


            Velocity = new Vector3(SnowVelocity.X * 0.2f, 20 + SnowVelocity.Y * 0.1f, 0);
            DisableControl = 60;
            ResetRTrigger = true;
        }

        public void Bounce(Vector2 SnowPosition, Vector2 SnowVelocity)
        {
            // Flag action
            SetJumpAction();

            // Jump too

            float MultY = 1.0f;

            // Bounces launch at 40 upward, doubled to 80 if A was held or the stick pushed up past
            // 0.2 last frame.
            if (LastGamePadState.Buttons.A == ButtonState.Pressed ||
                LastGamePadState.ThumbSticks.Left.Y > 0.20f)
                MultY = 2.0f;

            Velocity = new Vector3(SnowVelocity.X * 0.2f, 40 * MultY + SnowVelocity.Y * 0.1f, 0);

        }

        public void Bumper(Vector2 BumperPosition, Vector2 Unused)
        {
            // Flag action
            SetJumpAction();

            float MultY = 1.0f;

            if (LastGamePadState.Buttons.A == ButtonState.Pressed ||
                LastGamePadState.ThumbSticks.Left.Y > 0.20f)
                MultY = 2.0f;

            // Bumpers push along the line from the bumper to the avatar's centre, so a bumper just
            // below sends the avatar straight up.
            Vector2 NewVelocity = GetCenterPosition() - BumperPosition;
            NewVelocity.Normalize();
            // The push is 40 away from the bumper, or 50 when boosted.
            NewVelocity *= MultY * 10+30;

            Velocity = new Vector3(NewVelocity.X, NewVelocity.Y, 0);
        }

        // Where the avatar can grab in the air.
        public Vector2 GetGrabPosition()
        {
           // The grab point is 220 above the feet, offset 117 units along facing X and 130 along
           // -Z. Facing right gives (X + 117, Y + 220); facing forward (Z = 1) gives Y + 90.
           return new Vector2(Position.X, Position.Y + 220) +
               new Vector2(AvatarForward.X * 0.9f, -AvatarForward.Z * 1.0f) * 130;
        }

        bool GiveToElf()
        {
            ArtifactRock Rock = HasArtifact as ArtifactRock;
            // Snowballs are never given. Nothing is given during the delay after taking from an
            // elf, or with empty hands.
            bool IsSnowball = Rock != null && Rock.ArtifactSpecification.SpecialAbility == ArtifactSpecification.SpecialAbilities.Snowball;

            if (IsSnowball)
                return false;

            if (GiveToElfDelay > 0)
                return false;

            if (HasArtifact == null)
                return false;

            Vector2 GetPosition = GetGrabPosition();
            // The elf search starts 300 below the grab point and accepts an elf with empty hands
            // within 270. It clears the elf's goal X, so the elf stops heading anywhere, then
            // hands the artifact over.
            GetPosition.Y -= 300;

            float DistanceSquared = 0;
             CandyMan Elf = Holiday.Street.GetClosestElf(GetPosition, ref DistanceSquared);


            if (Elf != null && Elf.HasArtifact == null && DistanceSquared < MaxElfPickupDistance * MaxElfPickupDistance)
            {
                Elf.GoalPosition.X = float.NaN;
                Elf.TakeArtifact(HasArtifact);
                HasArtifact = null;
                return true;
            }

            return false;
        }

        private Vector2 GetCandyPosition()
        {

            // During placement artifacts go to the cursor; otherwise they go 40 above the hand
            // position.
            if (Action == Actions.PlacingCandy)
            {
                // Offset for over the mouse hand position
                return GetCursorPosition();
            }

            Vector2 HandPosition = GetHandPosition2();
            return new Vector2(HandPosition.X, HandPosition.Y + 40);                
        }

        private float GetAvatarFootY()
        {
            // The feet sit 15 below Position.Y; ScreenToAvatarY adds the 15 back.
            return Position.Y - 15;
        }

        private float ScreenToAvatarY(float ScreenPosition)
        {
            return ScreenPosition + 15;
        }


        private BodyProxy GetTerrainData(Vector2 Position)
        {
            // Maps a point to a 64 × 64 grid of 64-unit cells centred on the origin, covering
            // about -2048 to 2047 on each axis. For example, (100, -840) gives cell (33, 19).
            // Points outside the grid and empty cells both return null.
            int BodyX = (int)(Position.X / 64) + 32;
            int BodyY = (int)(Position.Y / 64) + 32;

            if (BodyY >= 0 && BodyY < 64 && BodyX >= 0 && BodyX < 64)
            {
                return Game.SandV3.SolidParticleBodies[BodyX, BodyY];
            }

            return null;
        }

        public bool WantsTerrainCollide()
        {
            // Only avatars near the Z = 0 plane (Z under 15) stand on solid particle cells.
            return Position.Z < 15;
        }

        private bool IsOnGround()
        {
            // A rising avatar is never grounded.
            if (Velocity.Y > 0)
                return false;

            // Don't need to collide with terrain when in the air.
            if (WantsTerrainCollide())
            {
                BodyProxy Data = GetTerrainData(new Vector2(Position.X, GetAvatarFootY()));

                // Mainland ground
                if (Data != null)
                {
                    int BodyY = (int)(GetAvatarFootY() / 64) + 32;
                    // The floor is the cell's edge converted back to world Y plus 15. For example,
                    // feet at -855 fall in cell row 19, giving (19 - 32) × 64 + 15 = -817.
                    GroundPosition = ScreenToAvatarY((BodyY - 32) * 64);
                    return true;
                }
            }            

            // Without a solid cell underfoot, the fixed floor decides, and GroundPosition is reset
            // as a side effect.
            return IsOnTerrainGround();
        }

        /// <summary>
        /// Checks the fixed floor at -1110. On street 9, inside the region described below, the
        /// floor is -1700 instead. Sinking below -1450 there adds 2 lock frames on every check, and
        /// once the lock passes 240 the avatar respawns at ±1800 on the side it came from, losing
        /// its artifact.
        /// </summary>
        private bool IsOnTerrainGround()
        {
            // Non mainland ground
            GroundPosition = -1110;
           
            if (Holiday.CurrentStreet == 9)
            {
                // Only on island
                if (Position.X > -335 && Position.X < 700 ||
                    Position.X > -435 && Position.X < 800 && Position.Y < -1160 || Position.Y < -1360)
                {
                    GroundPosition = -1700;

                    if (Position.Y < -1450)
                        DisableControl += 2;

                    if (DisableControl > 240)
                    {
                        DisableControl = 5;
                        Position.Y = -1110;

                        if (Holiday.Street.CameFromLeft)
                            Position.X = -1800;
                        else
                            Position.X = 1800;

                        HasArtifact = null;
                    }

                    return Position.Y <= -1700;
                }
            }

            return Position.Y <= GroundPosition;
        }

        /// <summary>
        /// Returns CursorOffset with X mirrored when facing left, turning the facing-relative
        /// offset into a world offset.
        /// </summary>
        private Vector2 GetCursorOffset()
        {
            Vector2 CursorPosition = CursorOffset;

            // Switch sides
            if (AvatarForward.X < 0)
                CursorPosition.X = -CursorPosition.X;

            return CursorPosition;
        }

        private Vector2 GetCursorPosition()
        {
            // The cursor's world point is that offset added to a point 250 above the feet.
            return GetCursorOffset() +
                new Vector2(Position.X, Position.Y + 250);
        }
      
        /// <summary>
        /// Puts an artifact near a point into the hand. When facing forward, it first takes from
        /// the closest elf within 270 of a point 200 below. Otherwise it takes the closest
        /// artifact, where rocks must be within 250 and stuck rocks may need a second try.
        /// </summary>
        public void GetArtifact(Vector2 Position, bool GetStuckArtifacts)
        {
            XULArtifactWidget CandyFound = null;
            float DistanceSquared = 0;

            // Find closest elf holding an artifact, prefer artifacts held by elves
            if (this.AvatarForward.Z > 0.3f)
            {
                float DistanceSquared2 = 0;
                CandyMan FoundElfHoldingArtifact = Holiday.Street.GetClosestElf(Position - new Vector2(0, 200), ref DistanceSquared2);

                if (FoundElfHoldingArtifact != null && FoundElfHoldingArtifact.HasArtifact != null &&
                    DistanceSquared2 < MaxElfPickupDistance * MaxElfPickupDistance)
                {
                    Game.Audio.PlayCue("Swipe2", Emitter);

                    if(FoundElfHoldingArtifact.HasArtifact != null)
                    {
                        HasArtifact = FoundElfHoldingArtifact.HasArtifact;
                        FoundElfHoldingArtifact.HasArtifact = null;
                    }
                
                    // Taking from an elf blocks giving for 60 frames, so the same press can't pass
                    // the artifact straight back.
                    GiveToElfDelay = 60;
                    FoundElfHoldingArtifact.ClearArtifact();
                    return;
                }
            }
  
            // Check for closest artifact to avatar.
            Game.SandV3.FindClosestArtifact(Position, ref DistanceSquared, ref CandyFound, GetStuckArtifacts, (int)PlayerIndex);
            
            // Pull artifact from the sim into the avatar's hand
            ArtifactRock Rock = CandyFound as ArtifactRock;

            // Anything that isn't an ArtifactRock is taken straight away, with no distance check.
            if (Rock == null)
            {
                // Grab artifact
                this.HasArtifact = CandyFound;
                Holiday.RemoveArtifactFromSim(CandyFound);
                return;
            }
          
            if (DistanceSquared > MaxPickupDistance * MaxPickupDistance)
                return;

            // Lets move it into your hand
            if (Rock.Body != null &&
                (Rock.Body.IsStatic() == false || this.LastShake == CandyFound || GetStuckArtifacts || 
                    (Rock.ArtifactSpecification != null &&
                        (Rock.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Icing
                        || Rock.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Present
                        || Rock.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Toy
                        || Rock.ArtifactSpecification.CandyType == ArtifactSpecification.CandyTypes.Unstickable
                        )
                    )
                )
            )
            {
                // A rock can be taken if it is loose, was refused last time, the call allows stuck
                // artifacts, or it is icing, a present, a toy or unstickable. A stuck rock pops
                // out of place, and a loose one swipes.
                if (Rock.Body.IsStatic())
                {
                    Game.Audio.PlayCue("Pop", Emitter);
                }
                else
                {
                    Game.Audio.PlayCue("Swipe2", Emitter);
                }

                this.HasArtifact = CandyFound;
                // The rock is taken out of the simulation and made non-static, so it can move
                // freely when released.
                Rock.IsStatic = false;
                Holiday.RemoveArtifactFromSim(CandyFound);
            } else if (GetStuckArtifacts == false && Rock.Body != null && Rock.Body.IsStatic())
            {
                // A refused stuck rock is remembered and shaken; the next grab of the same rock
                // succeeds.
                LastShake = CandyFound;
                DenyShake(Rock);
            }
        }

        private void DenyShake(ArtifactRock Rock)
        {
            Game.Audio.PlayCue("StickCandy", Emitter);
            // Shakes the rock for 20 frames with the stick cue, as feedback that it didn't move.
            Rock.JitterFrame = Holiday.SandV3.FrameNumber + 20;
        }
    
        private bool ShouldStick(XULArtifactWidget Artifact)
        {
            // Tests the artifact's position, shifted 16 to the left, and four points around it at
            // ±Size. For example, a 60 × 40 artifact gives Size = 100 / 5 + 5 = 25. Any solid cell
            // at those points means it sticks.
            Vector2 Position = Artifact.Position;
            Position.X -= 16;
            Position.Y += 0;

            float Size = (Artifact.Size.X + Artifact.Size.Y) / 5 + 5;
            return
                GetTerrainData(Position) != null ||
                GetTerrainData(Position + new Vector2(0, Size)) != null ||
                GetTerrainData(Position + new Vector2(0, -Size)) != null ||
                GetTerrainData(Position + new Vector2(-Size, 0)) != null ||
                GetTerrainData(Position + new Vector2(Size, 0)) != null;
        }

        // Drops artifact to the cursor, returns if artifact collided or not.
        private bool DropArtifact()
        {
            // Drops the held artifact at the hand, or at the cursor while placing, and returns
            // whether it stuck. Rocks inherit the avatar's velocity with a small downward push,
            // and become static and shake if terrain is nearby. Other artifacts go into the
            // fountain container instead.
            bool Collided = false;

            if (HasArtifact == null)
                return false;

            XUL.XULWidget Artifacts = Game.SandV3.GetArtifacts();

            this.HasArtifact.SetCenterPosition(GetCandyPosition());

            ArtifactRock AR = this.HasArtifact as ArtifactRock;

            if (AR == null)
                Artifacts = Game.SandV3.GetFountains();

            if (AR != null)
            {
                AR.Lastplayer = (int)PlayerIndex;
                AR.LastTouchedFrame = Game.SandV3.FrameNumber;
                AR.NextVelocity = new Vector2(Velocity.X, -1.0f + Velocity.Y);

                Collided = ShouldStick(this.HasArtifact);
                if (Collided)
                {
                    AR.IsStatic = true;
                    Collided = true;
                    DenyShake(AR);
                }
            }

            Artifacts.AddChild(this.HasArtifact);
            this.HasArtifact = null;

            return Collided;
        }

    }
}
