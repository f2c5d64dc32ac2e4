/*
 * Loads the gameplay display layout when created and declares nothing else.
 */
using XUL;
using SandToy;

namespace BelleTro
{
    public class GamePlayScreen : MenuScreen
    {
        public GamePlayScreen()
        {
            Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, "Screens\\Display.xml");
        }
    }
}
