/*
 * Base for menu screens that binds its PadUtil input to the game's primary player and snapshots
 * all four pads for screens that poll every controller. It also caches the holiday and particle
 * objects. Update and Draw are empty hooks for each screen to override.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;
using XUL;
using Microsoft.Xna.Framework.Net;

namespace SandToy
{
    public class MenuScreen : PadUtil
    {
        protected GPUParticles GPUParticles;

        protected GingerbreadHoliday Holiday;
        protected Game1 Game = Game1.GetGame();

        protected GamePadState[] LastTitleGamePad = new GamePadState[4];
        public MenuScreen()
            : base((int)Game1.GetGame().PrimaryPlayer)
        {
      
            for (int I = 0; I < 4;I++ )
            {
                LastTitleGamePad[I] = GamePad.GetState((PlayerIndex)I);
            } 
            Holiday = Game.SandV3.GingerbreadHoliday;
      
            this.GPUParticles = Game.SandV3.GPUParticles;
            
        }

      


        public void UpdateControls()
        {
            // base.Update reaches PadUtil.Update, which this class's own virtual Update hides, and
            // refreshes the inherited edge flags.
            base.Update();
        }

        public virtual void Update()
        {

        }

        public virtual void Draw()
        {
        }

    }
}
