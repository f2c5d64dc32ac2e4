/*
 * Shows the logo layout, then moves on to the title screen when any of the four pads makes a new A
 * or Start press, or when CountDown runs out after 210 Update calls. Presses are judged against
 * the pad snapshots MenuScreen takes at construction. The switch happens inside FadeOut's second
 * callback, which stops the current music, starts the title music and makes a TitleScreen active.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using XUL;
using Microsoft.Xna.Framework.Net;

namespace SandToy
{
    public class LogoScreen : MenuScreen
    {

      
      

      public float MusicVolume = 1f;

      

      public int CountDown = 210;

        public LogoScreen(string Error)
        {
            Game1 Game = Game1.GetGame();
        
         Game.CloseStorageContainer();
            Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, @"Screens\LogoScreen.xml");
            // Holiday is already set here because the MenuScreen constructor runs before this
            // body.
            Holiday.Screen = GingerbreadHoliday.Screens.Menu;
            Holiday.XULError.String = Error;
            
            
        }

        public override void Update()
        {
            GamePadState State;
            int I;



            // Nothing counts down while the game withholds control.
            if (!Game.HasControl()) return;

            CountDown--;
            
            for (I = 0; I < 4; I++)
            {
                State = GamePad.GetState((PlayerIndex)I);

                NewY = State.Buttons.Y == ButtonState.Pressed && LastTitleGamePad[I].Buttons.Y != ButtonState.Pressed;
                NewA = State.Buttons.A == ButtonState.Pressed && LastTitleGamePad[I].Buttons.A != ButtonState.Pressed;
                NewStart = State.Buttons.Start == ButtonState.Pressed && LastTitleGamePad[I].Buttons.Start != ButtonState.Pressed;
                NewNext = NewA || NewX || NewStart;

                if (NewNext || CountDown<=0)
                {
                    Game.FadeOut(() => {},()=> {

                        Game.Audio.Music.Stop(Microsoft.Xna.Framework.Audio.AudioStopOptions.AsAuthored);
                        Game.Audio.PlayMusic("MusicTitle");
                        Game.ActiveScreen = new TitleScreen("");
                    });
                    // Returning stops the pad loop, so only one fade is started per call.
                    return;
                }
            }
        }
    }
}
