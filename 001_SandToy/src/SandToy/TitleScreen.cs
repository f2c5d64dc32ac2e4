/*
 * Shows the title layout and the current town number, and polls all four pads, each against its
 * own snapshot in LastTitleGamePad. The first pad to make a new A, X or Start press while the
 * system guide is hidden becomes the primary player. Only its avatar stays active, the holiday is
 * cleared and a cue plays; after the fade the screen moves to storage and storage is initialized.
 * Holding Back with both shoulders switches the storage container name.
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
    public class TitleScreen : MenuScreen
    {

      
      

      public float MusicVolume = 1f;

        public TitleScreen(string Error)
        {
            Game1 Game = Game1.GetGame();
        
         Game.CloseStorageContainer();
            Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, @"Screens\TitleScreen.xml");
            Holiday.Screen = GingerbreadHoliday.Screens.Menu;
            Holiday.XULError.String = Error;
            
            
        }

        public override void Update()
        {
        
            GamePadState State;
            int I;


           

            if (!Game.HasControl()) return;
            Holiday.XULTownNumber.String = Holiday.CurrentTown.ToString();
            for (I = 0; I < 4; I++)
            {
                State =GamePad.GetState((PlayerIndex) I);

                NewY = State.Buttons.Y == ButtonState.Pressed && LastTitleGamePad[I].Buttons.Y != ButtonState.Pressed;
                NewX = State.Buttons.X == ButtonState.Pressed && LastTitleGamePad[I].Buttons.X != ButtonState.Pressed;
                NewA = State.Buttons.A == ButtonState.Pressed && LastTitleGamePad[I].Buttons.A != ButtonState.Pressed;
                NewStart = State.Buttons.Start == ButtonState.Pressed && LastTitleGamePad[I].Buttons.Start != ButtonState.Pressed;
                NewNext = NewA || NewX || NewStart;

                // Tested on the previous snapshot, so it fires one call late and again on every
                // call while all three buttons stay held.
                if (LastTitleGamePad[I].Buttons.Back == ButtonState.Pressed)
                    if (LastTitleGamePad[I].Buttons.LeftShoulder == ButtonState.Pressed)
                        if (LastTitleGamePad[I].Buttons.RightShoulder == ButtonState.Pressed)
                        {
                            Game.StorageContainerName = "SandGame";
                            Holiday.XULError.String = "Alt storage used";
                        }

                if (!Guide.IsVisible && NewNext)
                {
                 
                    
                     NewNext = false;
                     Game.PrimaryPlayer = (PlayerIndex)I;
                     GingerbreadAvatar[] Avatars = Holiday.Street.Avatars;
                        // Assumes Avatars has at least four entries, one per PlayerIndex.
                        for (int N=0;N<4;N++)
                            Avatars[N].Active = false;
                        Avatars[(int)Game.PrimaryPlayer].Active = true;
                        Holiday.Clear();
                        Game1.GetGame().Audio.PlayCue("CompleteStar");
                        // Inside the callback the holiday switches to Storage before the new
                        // screen is set, and InitializeStorage runs last.
                        Game.FadeOut(() => { },()=> {
                            Holiday.OnScreenChange(GingerbreadHoliday.Screens.Storage);
                            Game.ActiveScreen = new MenuScreen();
                             Game.InitializeStorage();
                        });
                     

                     // Returning skips the snapshot update for this pad and the checks of any
                     // later pads.
                     return;
                }
                LastTitleGamePad[I] = State;
            }
        }

        public override void Draw()
        {

        }
    }
}
