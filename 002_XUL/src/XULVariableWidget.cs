/*
 * Shows Base.Variable[VariableName] as text, with the same scaling and shadow as a label. When
 * ChildrenFirst is set, it draws its children behind the text in a rectangle built around the
 * text, not their own. The font loaded from the "font" parameter affects only GetFontWidth; Draw
 * measures and draws with Renderer.Font.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;

namespace XUL
{
	class XULVariableWidget : XULWidget
	{
		public string VariableName;
        public bool ChildrenFirst = false;

		SpriteFont Font;
		public bool CenterX;
		
		public float GetFontWidth(float FontHeight, string Label)
		{
			if (Font == null) Font = Base.Renderer.Font;
			return Font.MeasureString(Label).X * FontHeight / Base.Renderer.FontHeight;
		}

		public static XULWidget Factory()
		{
			return new XULVariableWidget();
		}

		public override void LoadContent() 
		{
			base.LoadContent();
		}
	
		public override bool SetParameter(string Name, string Value)
		{
			if (Name == "variable")
			{
				VariableName = Value;
				return true;
			}
			if (Name == "font")
			{
				// Needs Base.Content to be ready when the parameter is read.
				Font = Base.Content.Load<SpriteFont>(Value);
				return true;
			}
			if (Name == "centerx")
			{
				CenterX = ToBool(Value);
				return true;
			}
			if (Name == "childrenfirst")
			{
				ChildrenFirst = ToBool(Value);
				return true;
			}
			return base.SetParameter(Name, Value);
		}

		public override bool Trigger(uint Event, CXULEventData EventData)
		{
			return base.Trigger(Event, EventData);
		}
		
		public override void Draw(BoxRenderer Renderer)
		{	
			if (Font == null) Font = Base.Renderer.Font;
			
			try
			{
				float FontHeight = Base.Renderer.FontHeight;
				string Label;
				try
				{
				    // If the lookup or ToString throws, an empty label is drawn instead.
				    Label = Base.Variable[VariableName].ToString();
				}
				catch
				{
					Label = "";
				}
			    Vector2 p = new Vector2(0, 0);
			    p.X = Renderer.Rectangle.X;
			    p.Y = Renderer.Rectangle.Y;
				float Scale = ((float)Renderer.Rectangle.Height) / FontHeight;
				Vector2 Size = Vector2.Zero;
				if (CenterX)
				{
					// Size stays zero when CenterX is off, so children drawn first then get a
					// rectangle with no width or height.
					Size = Renderer.Font.MeasureString(Label) * Scale;
					p.X = Renderer.Rectangle.X + Renderer.Rectangle.Width / 2 - (Size.X * 0.5F);
				}
					
				if (ChildrenFirst)
				{
					Rectangle rr = Renderer.Rectangle;
				    // Shifts the window origin as DrawChildren does and undoes it afterwards, so
				    // children placed by offset still line up.
				    Renderer.CurrentWindowPosition += Position - Scroll;
                    
                    foreach ( var w in Widgets)
					{
						if (!w.Visible) continue;
						float mul = 0.7F;//do this to give a little making room under the text (which should usually have the longest getFontWidth) right now it's hardcoded.
						// For a scaled text width of 100, each child gets a 170-wide rectangle
						// starting 35 pixels left of the text.
						Renderer.Rectangle = new Rectangle((int)p.X - (int)(Size.X * mul / 2), (int)p.Y, (int)(Size.X * (1F + mul)), (int)Size.Y);
						w.Draw(Renderer);
					}
				    Renderer.CurrentWindowPosition -= Position - Scroll;
					Renderer.Rectangle = rr;
				}
                
				Renderer.SpriteBatch.DrawString(Renderer.Font, Label, p, Color.Black, 0, Vector2.Zero, Scale, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
				p.X += 1;
				p.Y -= 1;
				Renderer.SpriteBatch.DrawString(Renderer.Font, Label, p, Color.White, 0, Vector2.Zero, Scale, Microsoft.Xna.Framework.Graphics.SpriteEffects.None, 0);
				if (!ChildrenFirst) DrawChildren(Renderer);
			}
			catch
			{
			}
		}		
	}
}
