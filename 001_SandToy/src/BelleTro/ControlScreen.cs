/*
 * Shows the controls layout and waits for any of the four gamepads to press A or Start. It then
 * fades out and, once the screen is dark, loads street 15 and sets the avatar's map position. A
 * press is found by comparing each pad with its state from the previous frame, kept in
 * LastTitleGamePad.
 */
using SandToy;
using Microsoft.Xna.Framework;
using XUL;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;

namespace BelleTro
{
	public class ControlScreen : MenuScreen
    {
        public ControlScreen()
		{
            Game.SandV3.GingerbreadHoliday.Screen = GingerbreadHoliday.Screens.Menu;
			
			Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, "Screens\\ControlScreen.xml");
		}

		#region Update
		public override void Update()
        {
			#region Refresh status
			if (!Game.HasControl())
			{
				return;
			}
			#endregion
			
			#region Select user page
			// Polls pads 0 to 3 directly. The New flags are overwritten for each pad, so they only
			// reflect the pad being checked.
			for (int index = 0; index < 4; index++)
			{
				GamePadState NewState = GamePad.GetState((PlayerIndex)index);
				
				NewY = ((NewState.Buttons.Y == ButtonState.Pressed) && (LastTitleGamePad[index].Buttons.Y != ButtonState.Pressed));
				NewA = ((NewState.Buttons.A == ButtonState.Pressed) && (LastTitleGamePad[index].Buttons.A != ButtonState.Pressed));
                NewStart = ((NewState.Buttons.Start == ButtonState.Pressed) && (LastTitleGamePad[index].Buttons.Start != ButtonState.Pressed));
                NewNext = NewStart || NewA;
				LastTitleGamePad[index] = NewState;

				// Presses made while the guide is visible are ignored, but the stored pad state
				// still updates, so such a press is never acted on later.
				if (!Guide.IsVisible)
				{
					if ((NewNext))
					{
						Game.Audio.PlayCue("WantPresent");

						Game.FadeOut
						(
							() =>
							{
							},
							() =>
							{
								Holiday.CurrentStreet = 15;

                                Holiday.LoadStreet(Holiday.CurrentStreet);
                                Holiday.OnStartStreet(Holiday.CurrentStreet, true);
                                // The avatar is placed 20 left of and 10 below the last map
                                // position, which gives (410, 255).
                                Holiday.LastMapPosition = new Vector2(430, 245);
                                Holiday.AvatarMapPosition = Holiday.LastMapPosition;
                                Holiday.AvatarMapPosition.Y += 10;
                                Holiday.AvatarMapPosition.X -= 20;
							}
						);
						// Returning skips the remaining pads, so one press starts only one fade.
						return;
					}
				}
			}
			#endregion
		}
		#endregion
		
		public override void Draw()
        {
			return;
		}
	}
}
