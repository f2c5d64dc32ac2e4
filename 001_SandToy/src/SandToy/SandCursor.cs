/*
 * Turns one local player's keyboard, mouse and gamepad input into sandbox commands and cursor
 * network messages. HandleInput maps the cursor into game coordinates and samples the keyboard,
 * gamepad and this player's mouse into fields. It then writes one-off commands such as a hash
 * request, clear, delete and drop-type changes. HandleCursorInput reads those stored fields, so it
 * relies on HandleInput having run first in the frame. It changes zoom and scroll on the shared
 * particle view, writes cursor property changes ending with a cursor-update id byte, and saves
 * this frame's states for the next frame's edge checks.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using XUL;
using System.IO;
using Microsoft.Xna.Framework.Graphics;

namespace SandToy
{
    public class SandCursor : Cursor
    {
        /// <summary>
        /// Label shown for the brush, rebuilt by UpdateString; for example, size 12 and type 13
        /// give "(12)" followed by the name Game1 returns for type 13.
        /// </summary>
        public XULString DropName = new XULString();
        /// <summary>
        /// Index of the material dropped; Tab and the D-pad cycle it, and it is sent each frame as
        /// the DropType property.
        /// </summary>
        public int DropType = 13;
        /// <summary>
        /// Brush size as last sent; the right trigger sets it each frame to 1 through 11, and right
        /// mouse forces 12.
        /// </summary>
        public int BrushSize = 12;

        public byte NewArtifactType;

        /// <summary>
        /// Previous-frame states; HandleCursorInput overwrites them at its end so that the next
        /// frame can detect presses as transitions.
        /// </summary>
        public MouseState LastMouseState = Mouse.GetState();
        public KeyboardState LastKeyboardState = Keyboard.GetState();
        /// <summary>
        /// Cursor position in game coordinates, set by HandleInput through XULMouseToGame.
        /// </summary>
        Vector2 CursorPosition;

        GamePadState CurrentGamePadState;
        MouseState MouseState;
        GamePadState LastGamePadState;

        bool ScaleReset = false;

        public SandCursor(BoxRenderer Renderer, Game Game, byte PlayerID)
            : base(Renderer, Game, PlayerID)
        {
            // Sets the label at start, before any input has changed the size or type.
            UpdateString();
        }

        public void UpdateString()
        {
            DropName.String = String.Format("({0}){1}", BrushSize, Game1.GetName(DropType));
        }

        bool HasFocus()
        {
            // Always true, so the focus checks in both input methods never block anything.
            return true;
        }

        public void HandleCursorInput(BinaryWriter Writer)
        {
            Game1 GameInstance = Game1.GetGame();

            KeyboardState CurrentKeyState = Keyboard.GetState((PlayerIndex)PlayerID);
            bool HasFocus = this.HasFocus();

            float ZoomSensitivity = 1.03f;

            if (CurrentKeyState.IsKeyDown(Keys.Subtract) ||
                (CurrentKeyState.IsKeyDown(Keys.F) && HasFocus) ||
                GamePadState.Buttons.LeftShoulder == ButtonState.Pressed)
            {
                // Zooming out multiplies Zoom by 1.03 per frame, and stops once Zoom reaches 8.
                // Once it passes CloseZoom, the particle scales are reset.
                if (!ScaleReset && GameInstance.SandV3.GPUParticles.Zoom < 8f)
                {
                    GameInstance.SandV3.GPUParticles.Zoom *= ZoomSensitivity;

                    if (GameInstance.SandV3.GPUParticles.Zoom > GameInstance.SandV3.GPUParticles.ParticleProperties.CloseZoom)
                    {
                        GameInstance.SandV3.GPUParticles.ResetScales();
                    }
                }
            }

            if (CurrentKeyState.IsKeyDown(Keys.Add) ||
                (CurrentKeyState.IsKeyDown(Keys.R) && HasFocus) ||
                GamePadState.Buttons.RightShoulder == ButtonState.Pressed)
            {
                // Zooming in divides Zoom by 1.03 per frame.
                if (!ScaleReset)
                    GameInstance.SandV3.GPUParticles.Zoom /= ZoomSensitivity;
            }

            // The cursor may draw, erase or use artifacts only inside this horizontal band of the
            // world, with focus, and over the particle view's on-screen area.
            bool CanAct = CursorPosition.X > -2050f && CursorPosition.X < 2050f;

            if (!HasFocus)
                CanAct = false;

            // Dividing by the UI scale puts the position in the same units as XULOffset and
            // XULSize.
            Vector2 LocalPosition = this.Position / GameInstance.XULBase.Scale;

            if (LocalPosition.X < GPUParticles.XULOffset.X ||
                LocalPosition.X > GPUParticles.XULOffset.X + GPUParticles.XULSize.X)
                CanAct = false;

            // Drawing is held on for every frame in which the right trigger is pressed at all.
            SCursor.ChangeProperty(Writer, SCursor.Properties.DrawOn, GamePadState.Triggers.Right != 0 && CanAct ? (byte)1 : (byte)0);

            // Any real trigger pull slows cursor movement for finer placement.
            if (GamePadState.Triggers.Right > 0.05f)
                MovementSpeed = 0.5f;
            else
                MovementSpeed = 1.2f;

            // Truncation maps trigger 0 to 1 to 0 through 10, then plus one; for example, 0.55
            // gives 5.5, then 5, then a size of 6.
            BrushSize = (byte)(GamePadState.Triggers.Right * 10);
            BrushSize++;
            SCursor.ChangeProperty(Writer, SCursor.Properties.BrushSize, (byte)BrushSize);

            if (MouseState.RightButton == ButtonState.Pressed)
            {
                BrushSize = 12;
                SCursor.ChangeProperty(Writer, SCursor.Properties.BrushSize, (byte)BrushSize);
            }

            // Erase, move, present and open messages are sent only when the button state changes,
            // not every frame.
            if (LastMouseState.RightButton != MouseState.RightButton)
                SCursor.ChangeProperty(Writer, SCursor.Properties.EraseOn, MouseState.RightButton == ButtonState.Pressed && CanAct ? (byte)1 : (byte)0);

            if (LastGamePadState.Buttons.X != GamePadState.Buttons.X)
                SCursor.ChangeProperty(Writer, SCursor.Properties.MoveArtifact, GamePadState.Buttons.X == ButtonState.Pressed && CanAct ? (byte)1 : (byte)0);

            if (LastGamePadState.Buttons.Y != GamePadState.Buttons.Y)
                SCursor.ChangeProperty(Writer, SCursor.Properties.WantPresent, GamePadState.Buttons.Y == ButtonState.Pressed && CanAct ? (byte)1 : (byte)0);

            if (LastGamePadState.Buttons.A != GamePadState.Buttons.A)
                SCursor.ChangeProperty(Writer, SCursor.Properties.OpenPresent, GamePadState.Buttons.A == ButtonState.Pressed && CanAct ? (byte)1 : (byte)0);

            // The cursor is hidden while Y or A is held.
            ShowCursor = (GamePadState.Buttons.Y == ButtonState.Released && GamePadState.Buttons.A == ButtonState.Released);

            // 255 marks that no local network gamer matches this controller, so no session cursor
            // is looked up and no scrolling happens.
            byte LocalPlayerID = 255;

            foreach (LocalNetworkGamer Gamer in GameInstance.NetworkSync.NetworkSession.LocalGamers)
            {
                if ((byte)Gamer.SignedInGamer.PlayerIndex == PlayerID)
                {
                    LocalPlayerID = Gamer.Id;
                    break;
                }
            }

            SCursor Cursor = null;
            if (LocalPlayerID != 255)
                Cursor = GameInstance.SandV3.Cursor[LocalPlayerID];

            // Scrolling is skipped while the session cursor is holding an artifact.
            if (Cursor != null && !Cursor.HasArtifact())
            {
                // The step grows with zoom; at zoom 1 with no triggers the step is 24 × 1.4, which
                // is 33.6 per frame. A full right trigger multiplies it by 1.8, and a full left
                // trigger multiplies it by 0.25.
                float Scroll = 20 * GameInstance.SandV3.GPUParticles.Zoom + 4f;

                Scroll *= (GamePadState.Triggers.Right * .8f) + 1;
                Scroll *= 1 - (GamePadState.Triggers.Left * .75f);
                Scroll *= 1.4f;

                GameInstance.SandV3.GPUParticles.Scroll += GamePadState.ThumbSticks.Right * Scroll;

                // Keyboard scrolling is ignored while a GUI is open, but stick scrolling still
                // applies.
                if (!GameInstance.GUIOpen)
                {
                    if (CurrentKeyState.IsKeyDown(Keys.Up) ||
                        CurrentKeyState.IsKeyDown(Keys.W))
                        GameInstance.SandV3.GPUParticles.Scroll.Y += Scroll;

                    if (CurrentKeyState.IsKeyDown(Keys.Down) ||
                        CurrentKeyState.IsKeyDown(Keys.S))
                        GameInstance.SandV3.GPUParticles.Scroll.Y -= Scroll;

                    if (CurrentKeyState.IsKeyDown(Keys.Left) ||
                        CurrentKeyState.IsKeyDown(Keys.A))
                        GameInstance.SandV3.GPUParticles.Scroll.X -= Scroll;

                    if (CurrentKeyState.IsKeyDown(Keys.Right) ||
                        CurrentKeyState.IsKeyDown(Keys.D))
                        GameInstance.SandV3.GPUParticles.Scroll.X += Scroll;
                }
            }

            
            // The squared stick length must exceed 0.4, which is about 0.63 of full deflection, so
            // small drift does not rotate the artifact.
            if (Vector2.DistanceSquared(GamePadState.ThumbSticks.Right, Vector2.Zero) > 0.4f)
            {
                // Adding π shifts the atan2 range from −π to π up to 0 to 2π. The multiplier then
                // maps that onto nearly a byte: straight right gives about 127.5, which becomes
                // 127, and straight left gives just under 255.
                float Angle = (float)Math.Atan2(GamePadState.ThumbSticks.Right.Y,
                    GamePadState.ThumbSticks.Right.X) + (float)Math.PI;

                Angle *= 40.58451f;

                byte FixedAngle = (byte)(Angle);

                SCursor.ChangeProperty(Writer, SCursor.Properties.ArtifactAngle, FixedAngle);
            }

            SCursor.ChangeProperty(Writer, SCursor.Properties.ScatterOn,
                GamePadState.IsButtonDown(Buttons.RightStick) && CanAct ? (byte)1 : (byte)0);

            // Where the cursor cannot act it is always shown, whatever the Y and A
            // buttons set above.
            if (!CanAct)
                this.ShowCursor = true;

            // Size, type and position are resent every frame regardless of change.
            SCursor.ChangeProperty(Writer, SCursor.Properties.BrushSize, (byte)BrushSize);
            SCursor.ChangeProperty(Writer, SCursor.Properties.DropType, (byte)DropType);
            SCursor.ChangePosition(Writer, CursorPosition);

            // The cursor-update id is written after all property records for this frame.
            byte EndPacketByte = (byte)NetworkPacketID.SCURSORUPDATE;
            Writer.Write(EndPacketByte);

            LastKeyboardState = CurrentKeyState;
            LastMouseState = MouseState;
            LastGamePadState = CurrentGamePadState;
        }

        public void HandleInput(PolyLibNetwork.NetworkSync NetworkSync, BinaryWriter PacketWriter)
        {
            Game1 GameInstance = Game1.GetGame();

            // Without a network sync, no cursor position or input state is refreshed.
            if (NetworkSync == null)
                return;

            CursorPosition = GameInstance.SandV3.GPUParticles.XULMouseToGame(this.Position);

            KeyboardState CurrentKeyState = Keyboard.GetState((PlayerIndex)PlayerID);
            CurrentGamePadState = GamePad.GetState((PlayerIndex)PlayerID);

            // The mouse comes from the game's per-player cursor, not from the system mouse, so
            // each player has their own buttons.
            MouseState = GameInstance.Cursor[PlayerID].GetState();

            bool HasFocus = this.HasFocus();

            if (!HasFocus)
                return;

            // The hash request fires once per press, while the clear command below is written on
            // every frame that C is held.
            if (CurrentKeyState.IsKeyDown(Keys.H) && !LastKeyboardState.IsKeyDown(Keys.H))
            {
                SandToyInterface.RequestHash(PacketWriter, 0);
            }

            if (CurrentKeyState.IsKeyDown(Keys.C))
            {
                SandToyInterface.Clear(PacketWriter, 0);
            }

            bool pDown = MouseState.LeftButton == ButtonState.Pressed;

            if (pDown)
            {
                // With the Delete type selected, the left button removes particles and spouts
                // within radius 5; the middle button below widens spout removal to 15.
                if (DropType == Game1.Delete)
                {
                    SandToyInterface.DeleteAt(PacketWriter, CursorPosition, 5);
                    SandToyInterface.DeleteSpoutAt(PacketWriter, CursorPosition, 5);
                }
            }

            if (MouseState.MiddleButton == ButtonState.Pressed)
            {
                SandToyInterface.DeleteAt(PacketWriter, CursorPosition, 5);
                SandToyInterface.DeleteSpoutAt(PacketWriter, CursorPosition, 15);
            }

            if (CurrentKeyState.IsKeyDown(Keys.Tab) && !LastKeyboardState.IsKeyDown(Keys.Tab))
            {
                DropType++;

                // Cycles through types 1 to LastType minus 1; type 0 is never selected.
                if (DropType >= Game1.LastType)
                    DropType = 1;

                UpdateString();
            }

            // The D-pad steps the type only on the frame a press starts, and it is ignored while
            // Up or Down is also held.
            if (LastGamePadState.DPad.Left == ButtonState.Released && GamePadState.DPad.Left == ButtonState.Pressed
                && !(GamePadState.DPad.Up == ButtonState.Pressed || GamePadState.DPad.Down == ButtonState.Pressed))
            {
                DropType--;

                // Stepping down below 1 wraps to 19.
                if (DropType < 1)
                    DropType = 19;

                UpdateString();
            }

            if (LastGamePadState.DPad.Right == ButtonState.Released && GamePadState.DPad.Right == ButtonState.Pressed
                && !(GamePadState.DPad.Up == ButtonState.Pressed || GamePadState.DPad.Down == ButtonState.Pressed))
            {
                DropType++;

                if (DropType >= Game1.LastType)
                    DropType = 1;

                UpdateString();
            }
        }

        /// <summary>
        /// No cursor-specific per-frame work; input is handled by the two input methods instead.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
 	        base.Update(gameTime);
        }
    }
}
