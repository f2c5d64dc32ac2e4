/*
 * Runs a two-entry menu over XUL widgets named "0" and "1", showing only the selected one. It
 * reads the edge flags inherited from PadUtil. Up and Down move the selection with wraparound and
 * a sound, Back or B fades to the title screen, and a confirm fades to town selection or to the
 * options screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using XUL;
using BelleTro;
using Microsoft.Xna.Framework.Net;

namespace SandToy
{
    public class MainMenuScreen : MenuScreen
    {

        int MenuPosition;
       
        public MainMenuScreen()
        {
            Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, @"Screens\MainMenu.xml");


        }

        private void LoadTown(int TownNumber)
        {

        }

        public override void Update()
        {

            
            if (!Game.HasControl()) return;
            int Max = 2;
            // The selection wraps at both ends: Up from 0 gives -1, then Max - 1 = 1; Down from 1
            // gives 2, which equals Max, then 0.
            if (NewUp)
            {
                MenuPosition--;
                Game.Audio.PlayCue("CollectCandy");
                if (MenuPosition < 0) MenuPosition = Max - 1;
            }

            if (NewDown)
            {
                MenuPosition++;
                Game.Audio.PlayCue("CollectCandy");
                if (MenuPosition == Max) MenuPosition = 0;
            }
            // Only the widget for the current entry is visible; a null widget is skipped.
            for (int I = 0; I < Max; I++)
            {

                XULWidget Widget = Game.XULBase.GetWidget(I.ToString());
                if (Widget != null)
                    Widget.Visible = (I == MenuPosition);
            }
            if (NewBack || NewB)
            {
                Game.FadeOut(null,()=> {
                    
                    Game.ActiveScreen = new TitleScreen("");
                });

            }
            if (NewNext)
            {
                // Position 0 opens town selection and position 1 the options screen, each only
                // once the fade completes.
                if (MenuPosition == 0)
                {
                    Game.FadeOut(null, () =>
                    {
                        Game.ActiveScreen = new TownSelectScreen();
                    });
                    
                    
                }

                if (MenuPosition == 1)
                {
                   
                    Game.FadeOut(null, () =>
                    {
                        Game.ActiveScreen = new OptionScreen("Back to main menu");
                    });

                }

            }
      
        }

        public override void Draw()
        {

        }
    }
}
