/*
 * Loads one fixed texture in LoadContent. Draw returns early without it and otherwise draws
 * nothing, not even its children.
 */
using Microsoft.Xna.Framework;

namespace XUL
{
	public class XUL_CImage : XULWidget
	{
		Microsoft.Xna.Framework.Graphics.Texture2D Test;

		public override void LoadContent() 
		{
		    Test = Base.Content.Load<Microsoft.Xna.Framework.Graphics.Texture2D>("XUL//BlackTable400");
		}
		
		public override void Draw(BoxRenderer Renderer)
		{			
			if (Test == null) return;
		}
			
	}
}
