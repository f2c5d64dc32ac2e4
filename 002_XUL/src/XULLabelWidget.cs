/*
 * Draws Label scaled so its height fills the rectangle, in Color over a one-pixel black shadow,
 * optionally centred across the width. Children are drawn before the text (behind it) or after it,
 * by ChildrenFirst. Parameters r, g and b set the text color one channel at a time.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	public class XULLabelWidget : XULWidget
	{
		public string Label = "Tests";
        public bool CenterX = false;
        public bool ChildrenFirst = false;
		Color Color = Color.White;
		
		/// <summary>
		/// Scales the measured width to a requested height: a width of 100 at FontHeight 20 becomes
		/// 200 for a height of 40.
		/// </summary>
		public float GetFontWidth(float FontHeight)
		{
			return Base.Renderer.Font.MeasureString(Label).X * FontHeight / Base.Renderer.FontHeight;
		}

		public XULLabelWidget()
		{
		}

		public override bool SetParameter(string Name, string Value)
		{
			if (Name == "childrenfirst")
			{
				ChildrenFirst = ToBool(Value);
				return true;
			}
			if (Name == "label")
			{
				Label = Value;
				return true;
			}
			if (Name == "centerx")
			{
				CenterX = ToBool(Value);
				return true;
			}
			if (Name == "r")
			{
				// Convert.ToByte throws on values outside 0 to 255.
				Color.R = Convert.ToByte(Value);
				return true;
			}
			if (Name == "g")
			{
				Color.G = Convert.ToByte(Value);
				return true;
			}
			if (Name == "b")
			{
				Color.B = Convert.ToByte(Value);
				return true;
			}
			return base.SetParameter(Name, Value);
		}
		
		public override void Draw(BoxRenderer Renderer)
		{	
			// Any exception is swallowed, so a failure can leave the text or the children undrawn
			// for that frame.
			try
			{
				if (ChildrenFirst) DrawChildren(Renderer);
				
			    Vector2 p = new Vector2(0, 0);
			    float FontHeight = Base.Renderer.FontHeight;
			    p.X = Renderer.Rectangle.X;
			    p.Y = Renderer.Rectangle.Y;
				// Scale scales the font so its height fills the rectangle; centering uses the scaled
				// width.
				float Scale = ((float)Renderer.Rectangle.Height) / FontHeight;
				if (CenterX)
				{
					Vector2 Size = Renderer.Font.MeasureString(Label);
					// For a rectangle at x 100, width 200, a measured width of 50 and a scale of
					// 2, this gives 100 + 100 - 50 = 150.
					p.X = Renderer.Rectangle.X + Renderer.Rectangle.Width / 2 - (Size.X * 0.5F * Scale);
				}
					
				Renderer.SpriteBatch.DrawString(Renderer.Font, Label, p, Color.Black, 0, Vector2.Zero, ((float)Renderer.Rectangle.Height) / FontHeight, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
				// The colored copy sits one pixel right and up, so the black copy shows below and
				// to the left.
				p.X += 1;
				p.Y -= 1;
				Renderer.SpriteBatch.DrawString(Renderer.Font, Label, p, Color, 0, Vector2.Zero, ((float)Renderer.Rectangle.Height) / FontHeight, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
				if (!ChildrenFirst) DrawChildren(Renderer);
			}
			catch
			{
			}
		}
	}
}
