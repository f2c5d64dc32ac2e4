using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace XUL
{
	/// <summary>
	/// The XUL runtime: the root widget (the whole screen, 1080 units high), the widget registry,
	/// tag factories, variables, event and view handlers, the renderer and pointer input.
	/// </summary>
	public class XULBase : DrawableGameComponent
	{
		/// <summary>App that appname="default" and SendEvent address.</summary>
		public string DefaultAppName = "";
		public ContentManager Content;
		public new GraphicsDevice GraphicsDevice;
		public BoxRenderer Renderer = new BoxRenderer();
		/// <summary>Pointer used while its CursorEnabled is set; the mouse otherwise.</summary>
		public Cursor Cursor;
		public XULWidget RootWidget = new XULWidget();
		public string LastExceptionString = "";
		/// <summary>Widgets raised to the top of their parent after the current event pass.</summary>
		public List<XULWidget> BringToFront = new List<XULWidget>();
		public Dictionary<string, object> Variable = new Dictionary<string, object>();
		public Dictionary<string, XULView> ViewHandlers = new Dictionary<string, XULView>();
		public Dictionary<string, XULFactory> CustomTypes = new Dictionary<string, XULFactory>();
		public Dictionary<string, XULEvent> EventHandlers = new Dictionary<string, XULEvent>();
		public Dictionary<string, XULWidget> WidgetNames = new Dictionary<string, XULWidget>();
		/// <summary>Screen pixels per XUL unit.</summary>
		public float Scale = 1;
		internal bool ContentLoaded;
		Vector2 LastPointer;
		bool LastLeft;

		public XULBase(Game Game, ContentManager Content, GraphicsDevice GraphicsDevice)
			: base(Game)
		{
			this.Content = Content;
			this.GraphicsDevice = GraphicsDevice;
			Renderer.GraphicsDevice = GraphicsDevice;
			RootWidget.Base = this;
			if (GraphicsDevice != null) FitRoot();
		}

		/// <summary>
		/// Loads the renderer's font and textures, then every widget's content.
		/// </summary>
		public new void LoadContent()
		{
			if (GraphicsDevice == null) GraphicsDevice = Game.GraphicsDevice;
			Renderer.GraphicsDevice = GraphicsDevice;
			if (Renderer.SpriteBatch == null)
			{
				Renderer.SpriteBatch = new SpriteBatch(GraphicsDevice);
				Renderer.SingleColor = new Texture2D(GraphicsDevice, 1, 1);
				Renderer.SingleColor.SetData(new[] { Color.White });
			}
			Renderer.Font = Content.Load<SpriteFont>("XUL/Font");
			Renderer.FontHeight = Renderer.Font.LineSpacing;
			ContentLoaded = true;
			FitRoot();
			LoadWidgets(RootWidget);
		}

		static void LoadWidgets(XULWidget Widget)
		{
			Widget.LoadContent();
			foreach (XULWidget W in Widget.Widgets)
				LoadWidgets(W);
		}

		public void AlignAll()
		{
			RootWidget.AlignChildren();
		}

		/// <summary>
		/// Root covers the back buffer: Scale = its height / 1080.
		/// </summary>
		void FitRoot()
		{
			PresentationParameters P = GraphicsDevice.PresentationParameters;
			Scale = P.BackBufferHeight / 1080f;
			RootWidget.Position = Vector2.Zero;
			RootWidget.Size = new Vector2(P.BackBufferWidth, P.BackBufferHeight) / Scale;
		}

		public float XULToScreen(float Value)
		{
			return Value * Scale;
		}

		/// <summary>
		/// The widget registered under Name, or null.
		/// </summary>
		public XULWidget GetWidget(string Name)
		{
			XULWidget Widget;
			WidgetNames.TryGetValue(Name, out Widget);
			return Widget;
		}

		public void SetVariable(string Name, object Value)
		{
			Variable[Name] = Value;
		}

		/// <summary>
		/// Calls the handler registered for AppName, if any.
		/// </summary>
		public void AppEvent(string AppName, int Id, string Data)
		{
			XULEvent Handler;
			if (EventHandlers.TryGetValue(AppName, out Handler))
				Handler(Id, Data);
		}

		public void SendEvent(int Id, string Data)
		{
			AppEvent(DefaultAppName, Id, Data);
		}

		/// <summary>
		/// Turns pointer movement and the left button into events for the widget tree, then raises
		/// the BringToFront widgets.
		/// </summary>
		public override void Update(GameTime gameTime)
		{
			FitRoot();
			MouseState State = (Cursor != null && Cursor.CursorEnabled) ? Cursor.GetState() : Mouse.GetState();
			CXULEventData Data = new CXULEventData();
			Data.Position = new Vector2(State.X, State.Y) / Scale;
			Data.On = State.LeftButton == ButtonState.Pressed;
			if (Data.Position != LastPointer) Send(RootWidget, XULEventType.MouseMove, Data);
			if (Data.On != LastLeft) Send(RootWidget, XULEventType.MouseLeft, Data);
			LastPointer = Data.Position;
			LastLeft = Data.On;
			foreach (XULWidget W in BringToFront)
			{
				if (W.Parent == null) continue;
				W.Parent.Widgets.Remove(W);
				W.Parent.Widgets.Add(W);
			}
			BringToFront.Clear();
			base.Update(gameTime);
		}

		/// <summary>
		/// Children first, front-most (last) first, then the widget; stops at the first true.
		/// Hidden widgets and their children get nothing.
		/// </summary>
		static bool Send(XULWidget Widget, uint Event, CXULEventData Data)
		{
			if (!Widget.Visible) return false;
			foreach (XULWidget W in Widget.Widgets.ToArray().Reverse())
				if (Send(W, Event, Data)) return true;
			return Widget.Trigger(Event, Data);
		}

		public override void Draw(GameTime gameTime)
		{
			FitRoot();
			Renderer.CurrentWindowPosition = Vector2.Zero;
			RootWidget.CalculateRectangle(Renderer);
			Renderer.Begin();
			RootWidget.Draw(Renderer);
			Renderer.End();
			base.Draw(gameTime);
		}
	}
}
