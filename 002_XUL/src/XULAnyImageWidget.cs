using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	/// <summary>
	/// Draws the content texture named by "src" over its rectangle, then its children.
	/// </summary>
	public class XULAnyImageWidget : XULWidget
	{
		public string ImageName = "";
		public Texture2D Texture;

		public override bool SetParameter(string Name, string Value)
		{
			if (Name == "src")
			{
				ImageName = Value;
				return true;
			}
			return base.SetParameter(Name, Value);
		}

		public override void LoadContent()
		{
			if (ImageName != "")
				Texture = Base.Content.Load<Texture2D>(ImageName);
		}

		public override void Draw(BoxRenderer Renderer)
		{
			if (Texture != null)
				Renderer.SpriteBatch.Draw(Texture, Renderer.Rectangle, Color.White);
			DrawChildren(Renderer);
		}
	}
}
