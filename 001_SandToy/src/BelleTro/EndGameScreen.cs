/*
 * Runs the closing screen. It clears the candy men, shows the end game layout and sprinkles random
 * star bursts. Any pad can add stars with A or go back to the title with Start. Each frame it
 * compares all four pads with their previous states in LastTitleGamePad. The pad that presses
 * Start becomes the primary player, and then the holiday is cleared and the screen fades to the
 * title.
 */
using SandToy;
using Microsoft.Xna.Framework;
using XUL;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;

namespace BelleTro
{
    public class EndGameScreen : MenuScreen
    {
        public EndGameScreen()
		{
            Game1.GetGame().SandV3.GingerbreadHoliday.Street.CandyMen.Clear();

            Game.SandV3.GingerbreadHoliday.Screen = GingerbreadHoliday.Screens.Menu;
			
			Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, "Screens\\EndGame.xml");
		}

        /// <summary>
        /// All batches share one position, a random spread around the particle scroll, so Count
        /// batches stack into a single burst. Each batch gets its own random colour.
        /// </summary>
        public void RandomStars(int Count)
        {
            Vector2 Position = (GPUParticles.Scroll + Game.RandomSpread3(1024.0f, Game.Rand));

            for (int i = 0; i < Count; i++)
            {
                Game.SandV3.WorldCursor.CreateParticles(GPUParticles, Position, Game1.Stars, 50, 20, true, GingerbreadAvatar.RandomColor(), 10000, Vector2.Zero);
            }
        }

		#region Update
		public override void Update()
        {
			#region Refresh status
			if (!Game.HasControl())
			{
				return;
			}

            // Next(60) == 0 gives a 1 in 60 chance per frame. The burst then has 2 to 7 batches,
            // since Next(6) returns 0 to 5.
            if (Game.Rand.Next(60) == 0)
            {
                RandomStars(2 + Game.Rand.Next(6));
            }
            #endregion
			
			#region Select user page
			for (int index = 0; index < 4; index++)
			{
				GamePadState NewState = GamePad.GetState((PlayerIndex)index);
				
				NewY = ((NewState.Buttons.Y == ButtonState.Pressed) && (LastTitleGamePad[index].Buttons.Y != ButtonState.Pressed));
				NewA = ((NewState.Buttons.A == ButtonState.Pressed) && (LastTitleGamePad[index].Buttons.A != ButtonState.Pressed));
                NewStart = ((NewState.Buttons.Start == ButtonState.Pressed) && (LastTitleGamePad[index].Buttons.Start != ButtonState.Pressed));
                NewNext = NewStart;
				LastTitleGamePad[index] = NewState;

				// A adds stars even while the guide is visible, because this check comes before
				// the guide test.
				if(NewA)
				{
					Game1.GetGame().Audio.PlayCue("EndGameStar");
					RandomStars(10);
				}
				
				if (!Guide.IsVisible)
				{
					if ((NewNext))
					{
						// The pad that leaves becomes the primary player for the title screen.
						Game.PrimaryPlayer = (PlayerIndex)index;
						Holiday.Clear();

						Game.FadeOut
						(
							() =>
							{
							},
							() =>
							{
								Game.SandV3.ClearAll();
								Game1.GetGame().Audio.PlayMusic("MusicTitle");
								Game.SandV3.GingerbreadHoliday.OnScreenChange(GingerbreadHoliday.Screens.Menu);
                                Game.ActiveScreen = new TitleScreen("");
							}
						);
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
