/*
 * A drawable component with DrawOrder 10000, so it draws after lower orders; Update is empty and
 * Draw only defers to the base.
 */
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework;

namespace BelleTro
{
    class HaxComponent : DrawableGameComponent
    {
        public HaxComponent(Game Game)
            : base(Game)
        {
            DrawOrder = 10000;
        }
        
        bool YWasDown;
        public override void Update(GameTime gameTime)
        {
        }

        public override void Draw(GameTime gameTime)
        {
            base.Draw(gameTime);
        }
    }
}
