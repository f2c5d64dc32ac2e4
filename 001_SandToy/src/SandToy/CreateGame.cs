/*
 * Create returns a new GingerbreadHolidayGame as the game's Game1 instance.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace SandToy
{
    public static class CreateGame
    {
        public static Game1 Create()
	    {
		    return new GingerbreadHolidayGame( );
	    }
    }
}
