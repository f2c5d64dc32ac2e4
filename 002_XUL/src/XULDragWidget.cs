/*
 * A handle that moves itself by dragging. A left press inside records the pointer and queues the
 * widget in Base.BringToFront. Each move while held adds the pointer delta to Position, clamped
 * inside the parent. A release anywhere ends the drag. It draws an aquamarine box only when it has
 * no children.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XUL
{
	public class XULDragWidget : XULWidget
	{
		protected bool IsDragging = false;
		Vector2 MousePosition;
		protected XULDrawBox Box;
		string DragWidgetName = "";
		
		public XULDragWidget()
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
				// A press outside is ignored, but a release passes through, so dragging stops
				// wherever the button comes up.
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
					// Moves by the delta since the last move event, then MousePosition is reset.
					w.Position += EventData.Position - MousePosition;
					w.ContrainPositionToParent();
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
