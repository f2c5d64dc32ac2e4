/*
 * Draws the SafeArea720 texture stretched over the whole viewport, on top of components that have
 * a lower draw order.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

namespace SandToy
{
	public class SafeZoneComponent : DrawableGameComponent
	{
		SpriteBatch spriteBatch;
		Texture2D SafeZoneTexture;

		public SafeZoneComponent(Game game)
			:base(game)
		{
			// Draw order 10000 puts it after components with smaller draw orders, so its texture
			// lies over them.
			this.DrawOrder = 10000;
		}

		protected override void LoadContent()
		{
            this.SafeZoneTexture = Game1.GetGame().Content.Load<Texture2D>("SafeArea720");
	        this.spriteBatch = new SpriteBatch(GraphicsDevice);

			base.LoadContent();
		}


		public override void Draw(GameTime gameTime)
		{
			spriteBatch.Begin();

			// The texture is scaled to the current viewport rectangle, whatever its own size.
			spriteBatch.Draw(SafeZoneTexture, new Rectangle(GraphicsDevice.Viewport.X, GraphicsDevice.Viewport.Y, GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), Color.White);

			spriteBatch.End();

			base.Draw(gameTime);
		}
	}
}
