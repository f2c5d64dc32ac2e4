/*
 * A handle that resizes itself by dragging. A left press inside records the pointer and queues it
 * in Base.BringToFront. Each move while held adds the pointer delta to Size and re-lays out the
 * children. A release ends the drag. It draws an aquamarine box only when childless.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	public class XULSizeWidget : XULWidget
	{
		bool IsDragging = false;
		Vector2 MousePosition;
		protected XULDrawBox Box;
		string DragWidgetName = "";
		
		public XULSizeWidget()
		{
			Box = new XULBoxSolid(Color.Aquamarine);
		}
		
		public override bool SetParameter(string Name, string Value)
		{
			if (Name == "dragname")
			{
				DragWidgetName = Value;
				return true;
			}
			return base.SetParameter(Name, Value);
		}
		
		public override bool Trigger(uint Event, CXULEventData EventData)
		{
			if (Event == XULEventType.MouseMove || Event == XULEventType.MouseLeft)
				HitTest(EventData);
			XULWidget w = this;
			if (DragWidgetName != "" && w == null)
				w = this;
			if (Event == XULEventType.MouseLeft)
			{
				if (EventData.On && HitTest(EventData) == false)
					return false;
				IsDragging = EventData.On;
				if (EventData.On)
				{
					MousePosition = EventData.Position;
					Base.BringToFront.Add(w);//Move this widget to the top of the list.
					return true;
				}
			}
			if (Event == XULEventType.MouseMove)
			{
				if (IsDragging)
				{
					w.Size += EventData.Position - MousePosition;
					// AlignChildren grows Size back to fit the children, so dragging cannot shrink
					// it below their extent.
					w.AlignChildren();
					MousePosition = EventData.Position;
				}
			}
			return false;
		}
		
		public override void Draw(BoxRenderer Renderer)
		{
			if (Widgets.Count() == 0)
				Box.Draw(Renderer);
			DrawChildren(Renderer);
		}
	}
}
