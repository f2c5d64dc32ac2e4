using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	/// <summary>
	/// Drawing context handed to every widget's Draw: the shared sprite batch, a 1x1 white texture,
	/// the font, and the screen rectangle of the widget being drawn.
	/// </summary>
	public class BoxRenderer
	{
		public SpriteBatch SpriteBatch;
		/// <summary>1x1 white texture, tinted to fill boxes.</summary>
		public Texture2D SingleColor;
		/// <summary>Screen rectangle (pixels) of the widget being drawn.</summary>
		public Rectangle Rectangle;
		public SpriteFont Font;
		/// <summary>Line spacing of Font; text is scaled by wanted height / FontHeight.</summary>
		public float FontHeight;
		public GraphicsDevice GraphicsDevice;
		/// <summary>Origin (XUL units) of the parent of the widget being drawn.</summary>
		public Vector2 CurrentWindowPosition;

		public void Begin()
		{
			SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend);
		}

		public void End()
		{
			SpriteBatch.End();
		}
	}
}
