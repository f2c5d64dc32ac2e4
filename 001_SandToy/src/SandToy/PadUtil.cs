/*
 * Turns one game pad's state into edge flags that are true only on the Update call where a control
 * goes from released to pressed. Each call compares a fresh reading with LastPad and then stores
 * that reading. Calling Update more than once per frame therefore clears flags raised earlier in
 * the same frame. Directions merge the D-pad with the left stick crossing 0.7, and NewNext groups
 * A, X and Start as one confirm.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace SandToy
{
  public class PadUtil
  {
    public int PlayerID;
    protected bool NewRShoulder;
    protected bool NewLShoulder;
    protected bool NewX;
    protected bool NewB;
    protected bool NewY;
    protected bool NewA;
    protected bool NewStart;
    protected bool NewBack;
    protected bool NewNext;
    protected bool NewUp;
    protected bool NewDown;
    protected bool NewLeft;
    protected bool NewRight;
        /// <summary>
        /// Seeded from the player's own pad, so a button held at construction is no new press.
        /// </summary>
        protected GamePadState LastPad = GamePad.GetState(PlayerIndex.One);
        /// <summary>
        /// PlayerID is cast to PlayerIndex, so it is expected in the range 0–3.
        /// </summary>
        protected PadUtil(int PlayerID)
        {
            this.PlayerID = PlayerID;
            LastPad = GamePad.GetState((PlayerIndex)PlayerID);
        }


        public void Update()
      {
            Game1 Game = Game1.GetGame();
            GamePadState NewPadState = GamePad.GetState((PlayerIndex)PlayerID);
            float Threshold;
            Vector2 Left = NewPadState.ThumbSticks.Left;
            Vector2 Right = NewPadState.ThumbSticks.Right;

            NewRShoulder = NewPadState.Buttons.RightShoulder == ButtonState.Pressed && LastPad.Buttons.RightShoulder != ButtonState.Pressed;
            NewLShoulder = NewPadState.Buttons.LeftShoulder == ButtonState.Pressed && LastPad.Buttons.LeftShoulder != ButtonState.Pressed;

            NewX = NewPadState.Buttons.X == ButtonState.Pressed && LastPad.Buttons.X != ButtonState.Pressed;
            NewB = NewPadState.Buttons.B == ButtonState.Pressed && LastPad.Buttons.B != ButtonState.Pressed;
            NewY = NewPadState.Buttons.Y == ButtonState.Pressed && LastPad.Buttons.Y != ButtonState.Pressed;
            NewA = NewPadState.Buttons.A == ButtonState.Pressed && LastPad.Buttons.A != ButtonState.Pressed;
            NewStart = NewPadState.Buttons.Start == ButtonState.Pressed && LastPad.Buttons.Start != ButtonState.Pressed;


          // Stick directions use the same edge rule as buttons: left X moving from -0.5 to -0.8
          // raises NewLeft once, and holding at -0.8 gives false on the next call.
          Threshold = 0.7f;
            NewLeft = NewPadState.IsButtonDown(Buttons.DPadLeft) && !LastPad.IsButtonDown(Buttons.DPadLeft);
            // The |= keeps a D-pad press, so either source can raise the flag.
            NewLeft |= NewPadState.ThumbSticks.Left.X < -Threshold && !(LastPad.ThumbSticks.Left.X < -Threshold);
            NewRight = NewPadState.IsButtonDown(Buttons.DPadRight) && !LastPad.IsButtonDown(Buttons.DPadRight);
            NewRight |= NewPadState.ThumbSticks.Left.X > Threshold && !(LastPad.ThumbSticks.Left.X > Threshold);
            NewUp = NewPadState.IsButtonDown(Buttons.DPadUp) && !LastPad.IsButtonDown(Buttons.DPadUp);
            NewUp |= NewPadState.ThumbSticks.Left.Y > Threshold && !(LastPad.ThumbSticks.Left.Y > Threshold);
            NewDown = NewPadState.IsButtonDown(Buttons.DPadDown) && !LastPad.IsButtonDown(Buttons.DPadDown);
            NewDown |= NewPadState.ThumbSticks.Left.Y < -Threshold && !(LastPad.ThumbSticks.Left.Y < -Threshold);

            NewBack = NewPadState.Buttons.Back == ButtonState.Pressed && LastPad.Buttons.Back != ButtonState.Pressed;
            NewNext = NewA || NewX || NewStart;

            // Stored last so every flag above is computed against the previous call's reading.
            LastPad = NewPadState;
        }

     
    }
}
