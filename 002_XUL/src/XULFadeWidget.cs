/*
 * Draws its children and then a black overlay whose alpha runs from 1 to 0 (fade in) or from 0 to
 * 1 (fade out) over TotalFadeTime seconds of wall-clock time since StartedFade. FadeIn and FadeOut
 * restart the timer. Completion is detected only inside Draw, so IsFadedIn and IsFadedOut report
 * it only after a frame has been drawn past the end.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	public class XULFadeWidget : XULWidget
	{
		DateTime StartedFade;
		float Transition;
		public float TotalFadeTime = 0.4F;
		bool IsFadingOut;
		bool FadingComplete;
		bool HadFirstView = false;

		public XULFadeWidget()
		{
		}

		public static XULWidget Factory()
		{
			return new XULFadeWidget();
		}
		
		public override void LoadContent() 
		{ 
			StartedFade = DateTime.Now;
			base.LoadContent();
		}
		
		public void FadeIn()
		{
			IsFadingOut = false;
			StartedFade = DateTime.Now;
			FadingComplete = false;
		}
		
		public void FadeOut()
		{
			IsFadingOut = true;
			StartedFade = DateTime.Now;
			FadingComplete = false;
		}
		
		public bool IsFadedIn()
		{
			if (IsFadingOut == true) return false;
			return FadingComplete;
		}

		public bool IsFadedOut()
		{
			if (IsFadingOut == false) return false;
			return FadingComplete;
		}
		
		public override bool SetParameter(string Name, string Value)
		{
			if (Name == "fadetime")
			{
				// Parsed with the invariant culture, so "0.4" means four tenths whatever the
				// system locale.
				TotalFadeTime = ToSingle(Value);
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
			// Restarts the timer on the first draw, so a fade starts when the widget is first
			// shown rather than when content loads.
			if (HadFirstView == false)
			{
				StartedFade = DateTime.Now;
				HadFirstView = true;
			}
			Rectangle d = Renderer.Rectangle;
			DrawChildren(Renderer);
			TimeSpan t = DateTime.Now - StartedFade;
			// With 0.2 s elapsed of 0.4, Transition is 0.5; fading in, this becomes 1 - 0.5 = 0.5
			// alpha.
			Transition = (float)t.TotalMilliseconds / (TotalFadeTime * 1000);
			if (Transition >= 1)
			{
				Transition = 1;
				FadingComplete = true;
			}
			if (IsFadingOut == false)
			{
				Transition = 1 - Transition;
			}
			Renderer.SpriteBatch.Draw(Renderer.SingleColor, d, new Color(0, 0, 0, Transition));
		}		
	}
}
