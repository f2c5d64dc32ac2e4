/*
 * A per-player pointer that follows the gamepad's left stick or, for player 0, the mouse. Update
 * adds the scaled stick motion to ControllerPosition and keeps it inside the viewport. Draw shows
 * a texture there only once the controller has been used. The button getters have side effects: a
 * pad button switches UseControllerPosition on, and a mouse button switches it off, so Position
 * follows whichever device was touched last. GetState packs the buttons and Position into a
 * MouseState. IsNewR and IsNewL compare against the pad state saved by the previous Update.
 */
using System;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using System.Xml.Linq;

namespace XUL
{
    public class Cursor : DrawableGameComponent
    {
		BoxRenderer Renderer;
		Texture2D CursorTexture;
        public float MovementSpeed = 1.0f;
        new Game Game;
        public Boolean ShowCursor = true;
		bool UseControllerPosition;
		public byte PlayerID = 0;
		public bool CursorEnabled { get; set; }
	
		public MouseState GetState()
		{
			MouseState ms =  Mouse.GetState();
			// The button getters run before Position is read, so a press that switches devices
			// already moves the returned position.
			ButtonState l = LeftButton;
			ButtonState m = MiddleButton;
			ButtonState r = RightButton;
			return new MouseState((int)Position.X, (int)Position.Y, ms.ScrollWheelValue, l, m, r, ms.XButton1, ms.XButton2);
		}
	
        //Ideally this would be set from options
        public Vector2 ControllerPosition = new Vector2(200, 200);

        public Color Color = new Color(255, 255, 255, 255);

        /// <summary>
        /// MovementScale currently stores the Y axis inversion as I'm not sure
        /// thats the best place to put it .. mapkeys may be able to do this instead
        /// </summary>
        public Vector2 MovementScale = new Vector2(1, -1) * 5.6F * 60;


        public Cursor(BoxRenderer Renderer, Game Game, byte PlayerID) 
			: base(Game)
        {
			this.PlayerID = PlayerID;
			this.Game = Game;
			this.Renderer = Renderer;
			// Seeds both states, which the first Update moves to the previous one, so the first
			// shoulder check has something to compare to.
			LastGamePadState = GamePadState = GamePad.GetState((PlayerIndex)PlayerID); 
        }

        protected override void LoadContent()
        {
			CursorTexture = Game.Content.Load<Texture2D>("XUL/TargetCursor");
            base.LoadContent();
        }

        GamePadState LastGamePadState;
		public GamePadState GamePadState;

        public override void Update(GameTime gameTime)
        {
			// A disabled cursor freezes both pad states, so IsNewR and IsNewL keep comparing
			// against the same old state.
			if (CursorEnabled == false)
				return;
			LastGamePadState = GamePadState;
    		GamePadState = GamePad.GetState((PlayerIndex)PlayerID, GamePadDeadZone.Circular);
            Vector2 dir = GamePadState.ThumbSticks.Left;
            Vector2 movement = dir * MovementScale * (float)gameTime.ElapsedGameTime.TotalSeconds;
            movement *= MovementSpeed;
			// A fully pulled left trigger (1.0) leaves 1 - 0.75 = 0.25 of the speed.
			movement *= 1 - (GamePadState.Triggers.Left * 0.75F);
			if (GamePadState.IsButtonDown(Buttons.LeftStick)) {
				// This stacks with the trigger: both together give 0.25 * 0.2 = 0.05.
				movement *= 0.2F;
			}
			ControllerPosition += movement;
			if (movement != Vector2.Zero)
				UseControllerPosition = true;
            // Clamps to the viewport's pixel size, edges included, so the cursor centre can rest
            // exactly on the right or bottom border.
            ControllerPosition = Vector2.Clamp(ControllerPosition, Vector2.Zero, new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height));
	
            base.Update(gameTime);
        }

        public override void Draw(GameTime gameTime)
        {
			if (CursorEnabled == false)
				return;
			if (ShowCursor == false)
				return;
			// If reading the pad throws, nothing is drawn this frame.
			try
			{
				GamePadState state = GamePad.GetState((PlayerIndex)PlayerID, GamePadDeadZone.Circular);
			}
			catch
			{
				return;
			}
			if (!UseControllerPosition) return;
			Renderer.Begin();
        	int size = 25;
        	// A 50 by 50 square centred on the position; for example, (200,200) gives the
        	// rectangle (175,175,50,50).
        	Rectangle cursorRectangle = new Rectangle((int)ControllerPosition.X - size, (int)ControllerPosition.Y - size, size * 2, size*2);
			Renderer.SpriteBatch.Draw(CursorTexture, cursorRectangle, Color);
			Renderer.End();
            base.Draw(gameTime);
        }

        public Vector2 Position
        {
            get
            {
                // Players above 0 always use the stick position. Player 0 uses the mouse until the
                // stick moves or a pad button is read as pressed.
                if (UseControllerPosition || PlayerID > 0) return ControllerPosition;
				MouseState t = Mouse.GetState();
				return new Vector2((float)t.X, (float)t.Y);
            }
        }

		/// <summary>
		/// True on a released-to-pressed change between the state from the last Update and a fresh
		/// read, so repeated calls between two Updates keep returning true.
		/// </summary>
		public bool IsNewR() {
			if (LastGamePadState.Buttons.RightShoulder == ButtonState.Released) {
				if (GamePad.GetState((PlayerIndex)PlayerID).Buttons.RightShoulder == ButtonState.Pressed)
					return true;
			}
			return false;
		}
		
		public bool IsNewL() {
			if (LastGamePadState.Buttons.LeftShoulder == ButtonState.Released) {
				if (GamePad.GetState((PlayerIndex)PlayerID).Buttons.LeftShoulder == ButtonState.Pressed)
					return true;
			}
			return false;
		}

		public ButtonState MiddleButton
		{
			get { 
				if (GamePad.GetState((PlayerIndex)PlayerID).Buttons.Y == ButtonState.Pressed) 
				{
					UseControllerPosition = true;
			   		return ButtonState.Pressed;
				}
			   if (PlayerID == 0)
					if (Mouse.GetState().MiddleButton == ButtonState.Pressed)
				   {
						UseControllerPosition = false;
				   		return ButtonState.Pressed;
				   }
			    return ButtonState.Released;
			}
		}

        public ButtonState LeftButton
		{
			get { 
				if (GamePad.GetState((PlayerIndex)PlayerID).Buttons.A == ButtonState.Pressed) 
				{
					UseControllerPosition = true;
			   		return ButtonState.Pressed;
				}
				if (PlayerID == 0)
					if (Mouse.GetState().LeftButton == ButtonState.Pressed)
					{
						UseControllerPosition = false;
				   		return ButtonState.Pressed;
					}
				return ButtonState.Released;
			}
		}

        public ButtonState RightButton
		{
			get { 
				if (GamePad.GetState((PlayerIndex)PlayerID).Buttons.B == ButtonState.Pressed) 
				{
					UseControllerPosition = true;
			   		return ButtonState.Pressed;
				}
				if (PlayerID == 0)
					if (Mouse.GetState().RightButton == ButtonState.Pressed)
					{
						UseControllerPosition = false;
				   		return ButtonState.Pressed;
					}
				return ButtonState.Released;
			}
		}

    }

}
