/*
 * Tests of two XUL widgets on the game's XULBase. Each test adds a widget under the root, fires
 * events at it with Trigger and checks the result. In finally it removes the widget and anything
 * it registered, so the shared root is left as it was.
 */
using Microsoft.Xna.Framework;
using XUL;
using Xunit;

namespace Tests
{
	[Collection("game")]
	public class XulTests
	{
		readonly GameFixture F;
		public XulTests(GameFixture Fixture) { F = Fixture; }

		[Fact]
		public void DragWidgetFollowsThePointer()
		{
			XULBase Base = F.Game.XULBase;
			XULDragWidget Drag = new XULDragWidget();
			Base.RootWidget.AddChild(Drag);
			try
			{
				Drag.Size = new Vector2(100, 100);
				Drag.CalculateRectangle(Base.Renderer);
				// The press is at (10,10) and the pointer then moves to (20,14), a total of 10
				// right and 4 down, which is where the widget's position ends.
				Drag.Trigger(XULEventType.MouseLeft, new CXULEventData { On = true, Position = new Vector2(10, 10) });
				Drag.Trigger(XULEventType.MouseMove, new CXULEventData { On = true, Position = new Vector2(15, 12) });
				Drag.Trigger(XULEventType.MouseMove, new CXULEventData { On = true, Position = new Vector2(20, 14) });
				Assert.Equal(new Vector2(10, 4), Drag.Position);
			}
			finally
			{
				Base.RootWidget.RemoveChild(Drag);
				// The drag leaves the widget in BringToFront, so it is removed there too.
				Base.BringToFront.Remove(Drag);
			}
		}

		[Fact]
		public void KeyWidgetRaisesItsEventOnItsKey()
		{
			XULBase Base = F.Game.XULBase;
			XULKey Key = new XULKey();
			Base.RootWidget.AddChild(Key);
			string Raised = null;
			Base.EventHandlers["keytest"] = (Id, Data) => Raised = Id + " " + Data;
			try
			{
				Key.SetParameter("appname", "keytest");
				Key.SetParameter("key", "65");
				Key.SetParameter("eventid", "7");
				Key.SetParameter("data", "go");
				// Key code 66 does not match the configured 65, so no event is raised.
				Key.Trigger(XULEventType.KeyDown, new CXULEventData { On = true, Data = 66 });
				Assert.Null(Raised);
				Key.Trigger(XULEventType.KeyDown, new CXULEventData { On = true, Data = 65 });
				Assert.Equal("7 go", Raised);
			}
			finally
			{
				Base.RootWidget.RemoveChild(Key);
				Base.EventHandlers.Remove("keytest");
			}
		}
	}
}
