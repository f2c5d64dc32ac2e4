using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	/// <summary>
	/// Paints a box into Renderer.Rectangle (button faces, drag and size grips).
	/// </summary>
	public class XULDrawBox
	{
		public virtual void LoadContent(ContentManager Content)
		{
		}

		public virtual void Draw(BoxRenderer Renderer)
		{
		}
	}

	public class XULBoxSolid : XULDrawBox
	{
		Color Color;

		public XULBoxSolid(Color Color)
		{
			this.Color = Color;
		}

		public override void Draw(BoxRenderer Renderer)
		{
			Renderer.SpriteBatch.Draw(Renderer.SingleColor, Renderer.Rectangle, Color);
		}
	}

	/// <summary>
	/// Button face with a bevel a tenth of its height: raised when HaxUp, sunken otherwise.
	/// </summary>
	public class XULBoxSizeImage : XULDrawBox
	{
		public bool HaxUp = true;

		public override void Draw(BoxRenderer Renderer)
		{
			Rectangle R = Renderer.Rectangle;
			int E = Math.Max(1, R.Height / 10);
			SpriteBatch Batch = Renderer.SpriteBatch;
			Batch.Draw(Renderer.SingleColor, R, HaxUp ? Color.DimGray : Color.LightGray);
			Batch.Draw(Renderer.SingleColor, new Rectangle(R.X, R.Y, R.Width - E, R.Height - E), HaxUp ? Color.LightGray : Color.DimGray);
			Batch.Draw(Renderer.SingleColor, new Rectangle(R.X + E, R.Y + E, R.Width - 2 * E, R.Height - 2 * E), Color.SteelBlue);
		}
	}
}
