/*
 * Loads the holiday map layout when created. Its Update does nothing and its Draw returns at once.
 */
using SandToy;
using Microsoft.Xna.Framework;
using XUL;

namespace BelleTro
{
    public class MapScreen : MenuScreen
    {
        public MapScreen()
        {
            Game.HandleNavigationEvent((int)Game1.NavigationEvent.Navigate, "Screens\\HolidayMap.xml");
        }

        public override void Update()
        {

        }

        public override void Draw()
        {
            return;
        }
    }
}
