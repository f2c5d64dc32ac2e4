/*
 * Two plain fill widgets, each painting its rectangle in its own color with the renderer's
 * single-color texture and then drawing its children on top. Only the second one reacts to input:
 * a left press inside it shifts its red channel.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	public class XULBoxWidget : XULWidget
	{
		Color BoxColor = Color.Black;

		public XULBoxWidget()
		{
		}
		
		public override bool Trigger(uint Event, CXULEventData EventData)
		{
			return false;
		}
		
		public override void Draw(BoxRenderer Renderer)
		{		
			Renderer.SpriteBatch.Draw(Renderer.SingleColor, Renderer.Rectangle, BoxColor);
			DrawChildren(Renderer);
		}
	}
	
	public class XULBoxColorWidget : XULWidget
	{
		Color BoxColor = Color.AntiqueWhite;

		public XULBoxColorWidget()
		{
		}
		
		public override bool Trigger(uint Event, CXULEventData EventData)
		{
			if (Event != XULEventType.MouseLeft) return false;
			if (HitTest(EventData) == false) return false;
			// On presses only, never releases; byte addition wraps, so AntiqueWhite's red of 250
			// becomes 44 on the first press, and the event is never consumed.
			if (EventData.On == true) BoxColor.R += 50;
			return false;
		}
		
		public override void Draw(BoxRenderer Renderer)
		{		
			Renderer.SpriteBatch.Draw(Renderer.SingleColor, Renderer.Rectangle, BoxColor);
			DrawChildren(Renderer);
		}
	}	
}
