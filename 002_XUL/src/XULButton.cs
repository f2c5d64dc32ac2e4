/*
 * A push button that fires Base.AppEvent(AppName, MyEvent, Data) when the left button is released
 * over it after being pressed over it. PressedDown remembers that the press began here. Pressed
 * chooses between the up and down images and the label offset.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	public class XULButton : XULWidget
	{
		string Data = "";
		string AppName = "";
		string Label = "";

		int MyEvent = 0;

		XULDrawBox ButtonUp;
		XULDrawBox ButtonDown;
		bool Pressed;
		bool PressedDown;


		public XULButton()
		{
			ButtonUp = new XULBoxSizeImage();
			ButtonDown = new XULBoxSizeImage();
			((XULBoxSizeImage)ButtonDown).HaxUp = false;
		}

		public override bool SetParameter(string Name, string Value)
		{
			if (Name == "appname")
			{
				AppName = Value;
				// The value "default" is replaced by the base's default application name.
				if (AppName == "default") AppName = Base.DefaultAppName;
				return true;
			}
			if (Name == "eventid")
			{
				// Convert.ToInt32 throws on text that is not an integer.
				MyEvent = Convert.ToInt32(Value);
				return true;
			}
			if (Name == "data")
			{
				Data = Value;
				return true;
			}
			if (Name == "label")
			{
				Label = Value;
				return true;
			}
			return base.SetParameter(Name, Value);
		}

	    /// <summary>
	    /// Both images need the content manager before the first Draw.
	    /// </summary>
	    public override void LoadContent() 
	    { 
			ButtonUp.LoadContent(Base.Content);
			ButtonDown.LoadContent(Base.Content);
		}


		public override bool Trigger(uint Event, CXULEventData EventData)
		{
			// Moving with the button up clears any half-finished press, including one released
			// outside the button.
			if (Event == XULEventType.MouseMove && EventData.On == false)
			{
				PressedDown = false;
				Pressed = false;
				return false;
			}
			
			if (Event == XULEventType.MouseMove && EventData.On == true && PressedDown == true)
			{
				// While held, the button shows as down only when the pointer is over it.
				Pressed = HitTest(EventData);
				return false;
			}
			
			if (Event != XULEventType.MouseLeft) return false;
			
			// Releasing outside leaves PressedDown set until the next move with the button up.
			if (!HitTest(EventData)) {
				Pressed = false;
				return false;
			}
			
			Pressed = (EventData.On);
			// Release over the button after a press here: this fires the event and consumes it.
			if (PressedDown == true && Pressed == false)
			{
				PressedDown = false;
				Base.AppEvent(AppName, MyEvent, Data);
				return true;
			}
			PressedDown = EventData.On;
			if (Pressed == true)  
				return true;
			return false;
		}

		public override void Draw(BoxRenderer Renderer)
		{
			if (Pressed) ButtonDown.Draw(Renderer);
			else ButtonUp.Draw(Renderer);
			Vector2 p = new Vector2(0, 0);
			p.X = Renderer.Rectangle.X;
			p.Y = Renderer.Rectangle.Y;
			// A pressed label drops by a tenth of the pixel height; the 5% margin uses Size in XUL
			// units.
			if (Pressed == true)
				p.Y += Renderer.Rectangle.Height / 10F;
			
			p.X += 1 + (Size.X * 0.05F);
			p.Y += 1 + (Size.Y * 0.05F);
			
			float FontHeight = Base.Renderer.FontHeight;
			
			// The scale makes the text height fill the rectangle: a height of 40 with a FontHeight
			// of 20 gives 2. The white copy one pixel up and left leaves the black one as a
			// shadow.
			Renderer.SpriteBatch.DrawString(Renderer.Font, Label, p, Color.Black, 0, Vector2.Zero, ((float)Renderer.Rectangle.Height) / FontHeight, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
			p.X -= 1;
			p.Y -= 1;
			Renderer.SpriteBatch.DrawString(Renderer.Font, Label, p, Color.White, 0, Vector2.Zero, ((float)Renderer.Rectangle.Height) / FontHeight, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
			DrawChildren(Renderer);
		}
	}
}
