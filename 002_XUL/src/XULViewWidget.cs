/*
 * Hosts an external drawing callback. It optionally fills its rectangle black and ends the sprite
 * batch. Unless fullscreen, it narrows the viewport to its rectangle, then calls the handler
 * registered under ViewName in Base.ViewHandlers. It then restores the viewport, restarts the
 * batch and draws its children on top. A missing handler draws nothing, and a handler's exception
 * text goes to Base.LastExceptionString.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Runtime;

namespace XUL
{
	public class XULViewWidget : XULWidget
	{
		string ViewName = "default";
		bool DrawBack = true;
		bool FullScreen = false;

		public override bool SetParameter(string Name, string Value)
		{
			if (Name == "drawback")
			{
				DrawBack = ToBool(Value);
				return true;
			}
			if (Name == "viewname")
			{
				ViewName = Value;
				return true;
			}
			if (Name == "fullscreen")
			{
				FullScreen = ToBool(Value);
				return true;
			}
			return base.SetParameter(Name, Value);
		}

		public override void Draw(BoxRenderer Renderer)
		{
			Viewport Old = Renderer.GraphicsDevice.Viewport;
			Viewport t = Renderer.GraphicsDevice.Viewport;
			if (DrawBack)
			{
				Renderer.SpriteBatch.Draw(Renderer.SingleColor, Renderer.Rectangle, Color.Black);
			}
			// Queued sprites must be flushed before the viewport changes, or they would be drawn
			// through the new one.
			Renderer.End();
			try
			{
				if (!FullScreen)
				{
					t.X = Renderer.Rectangle.Left;
					t.Y = Renderer.Rectangle.Top;
					// Negative corners are pulled to 0 without reducing the width or height.
					if (t.X < 0)
						t.X = 0;
					if (t.Y < 0)
						t.Y = 0;
					t.Width = Renderer.Rectangle.Width;
					t.Height = Renderer.Rectangle.Height;

					Renderer.GraphicsDevice.Viewport = t;
				}
				Vector2 PrevPosition = Renderer.CurrentWindowPosition;
				if (Base.ViewHandlers.ContainsKey(ViewName))
				{
					XULView Handler = Base.ViewHandlers[ViewName];
					Handler(Renderer);
				}
			}
			catch (Exception e)
			{
				Base.LastExceptionString = e.ToString();
			}
			// Runs even after an exception, so later widgets draw with the full viewport and an
			// open batch.
			Renderer.GraphicsDevice.Viewport = Old;
			Renderer.Begin();
			DrawChildren(Renderer);
		}
	}
}
