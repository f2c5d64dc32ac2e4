/*
 * Declares a title-screen subclass whose only constructor is private and passes the error text
 * straight to TitleScreen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using SandToy;

namespace SandToy
{
    public class GingerbreadHolidayTitle : TitleScreen
    {
        private GingerbreadHolidayTitle(string Error) : base(Error) { }
    }
}
