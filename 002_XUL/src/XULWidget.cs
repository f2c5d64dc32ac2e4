using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Microsoft.Xna.Framework;

namespace XUL
{
	/// <summary>
	/// How to align child widgets, or how to size child widgets.
	/// </summary>
	public enum Alignment
	{
		/// <summary>
		/// No automatic positioning. Widgets only grow to accomodate their children's positions.
		/// </summary>
		None,
		/// <summary>
		/// Acts like HTML, stacking elements.
		/// </summary>
		HTML,
		/// <summary>
		/// Stack nested widgets on top of one another only resizing the parents to accomdate their children.
		/// </summary>
		Layer,
		/// <summary>
		/// Houses children in a XULHorizontalArea
		/// </summary>
		Horizontal,
		/// <summary>
		/// Houses children in a XULVerticalArea
		/// </summary>
		Vertical,

	}

	public enum Positioning
	{
		None,
		Expand,
		Center,
		Left,
		Right
	}

	/// <summary>
	/// Node of the widget tree: place and size in XUL units relative to the parent, children and
	/// their layout. Every widget is one, so any widget can be a Parent.
	/// </summary>
	public abstract class XULContainer
	{
		public Vector2 Position;
		public Vector2 Size;
		/// <summary>Subtracted from the children's origin.</summary>
		public Vector2 Scroll;
		public bool Visible = true;
		public List<XULWidget> Widgets = new List<XULWidget>();
		public XULContainer Parent;
		public XULBase Base;
		internal Alignment Alignment;
		internal Positioning Positioning;

		public void AddChild(XULWidget Child)
		{
			Child.Parent = this;
			Child.Base = Base;
			Widgets.Add(Child);
		}

		public void RemoveChild(XULWidget Child)
		{
			Widgets.Remove(Child);
			Child.Parent = null;
		}

		public void Clear()
		{
			Widgets.Clear();
		}

		public Vector2 GetCenter()
		{
			return Position + Size / 2;
		}

		public void SetCenterPosition(Vector2 Center)
		{
			Position = Center - Size / 2;
		}

		/// <summary>
		/// Keeps this widget inside its parent's size; a widget larger than its parent sits at 0.
		/// </summary>
		public void ContrainPositionToParent()
		{
			if (Parent == null) return;
			Position = Vector2.Max(Vector2.Zero, Vector2.Min(Position, Parent.Size - Size));
		}

		/// <summary>
		/// Lays the children out by this widget's Alignment (grandchildren first): Vertical and HTML
		/// stack them downwards, Horizontal to the right, Layer puts them all at 0; each child's
		/// Positioning then places it across (None: X only, Layer: both axes). This widget grows to
		/// hold its children, never shrinks.
		/// </summary>
		public void AlignChildren()
		{
			Vector2 Next = Vector2.Zero;
			foreach (XULWidget W in Widgets)
			{
				W.AlignChildren();
				switch (Alignment)
				{
					case Alignment.HTML:
					case Alignment.Vertical:
						W.Position.Y = Next.Y;
						Next.Y += W.Size.Y;
						Place(W.Positioning, Size.X, ref W.Position.X, ref W.Size.X);
						break;
					case Alignment.Horizontal:
						W.Position.X = Next.X;
						Next.X += W.Size.X;
						Place(W.Positioning, Size.Y, ref W.Position.Y, ref W.Size.Y);
						break;
					case Alignment.Layer:
						W.Position = Vector2.Zero;
						Place(W.Positioning, Size.X, ref W.Position.X, ref W.Size.X);
						Place(W.Positioning, Size.Y, ref W.Position.Y, ref W.Size.Y);
						break;
					default:
						Place(W.Positioning, Size.X, ref W.Position.X, ref W.Size.X);
						break;
				}
				Size = Vector2.Max(Size, W.Position + W.Size);
			}
		}

		static void Place(Positioning How, float Room, ref float At, ref float Length)
		{
			if (How == Positioning.Expand) { At = 0; Length = Room; }
			if (How == Positioning.Center) At = (Room - Length) / 2;
			if (How == Positioning.Left) At = 0;
			if (How == Positioning.Right) At = Room - Length;
		}
	}

	/// <summary>
	/// Base of every widget: parameters from XML, input events, drawing, XML loading.
	/// </summary>
	public class XULWidget : XULContainer
	{
		/// <summary>Screen rectangle (pixels) of the last CalculateRectangle, for HitTest.</summary>
		Rectangle DrawnRectangle;

		/// <summary>
		/// Handles an input event (XULEventType); true consumes it.
		/// </summary>
		public virtual bool Trigger(uint Event, CXULEventData EventData)
		{
			return false;
		}

		public virtual void Draw(BoxRenderer Renderer)
		{
			DrawChildren(Renderer);
		}

		public virtual void LoadContent()
		{
		}

		/// <summary>
		/// Takes one XML attribute; false when the name is not known.
		/// </summary>
		public virtual bool SetParameter(string Name, string Value)
		{
			switch (Name)
			{
				case "name": Base.WidgetNames[Value] = this; return true;
				case "position": Position = ToVector2(Value); return true;
				case "size": Size = ToVector2(Value); return true;
				case "visible": Visible = ToBool(Value); return true;
				case "align": Alignment = (Alignment)Enum.Parse(typeof(Alignment), Value, true); return true;
				case "positioning": Positioning = (Positioning)Enum.Parse(typeof(Positioning), Value, true); return true;
			}
			return false;
		}

		/// <summary>
		/// Renderer.Rectangle = (window origin + Position) and Size, scaled to pixels.
		/// </summary>
		public void CalculateRectangle(BoxRenderer Renderer)
		{
			float S = Base.Scale;
			Vector2 P = (Renderer.CurrentWindowPosition + Position) * S;
			Renderer.Rectangle = new Rectangle((int)P.X, (int)P.Y, (int)(Size.X * S), (int)(Size.Y * S));
			DrawnRectangle = Renderer.Rectangle;
		}

		/// <summary>
		/// Draws the visible children, each with its own rectangle, then restores the renderer.
		/// </summary>
		public void DrawChildren(BoxRenderer Renderer)
		{
			Rectangle Own = Renderer.Rectangle;
			Vector2 Offset = Position - Scroll;
			Renderer.CurrentWindowPosition += Offset;
			foreach (XULWidget W in Widgets)
			{
				if (!W.Visible) continue;
				W.CalculateRectangle(Renderer);
				W.Draw(Renderer);
			}
			Renderer.CurrentWindowPosition -= Offset;
			Renderer.Rectangle = Own;
		}

		/// <summary>
		/// True when the event's pointer (XUL units) is inside the rectangle this widget was last
		/// drawn in.
		/// </summary>
		public bool HitTest(CXULEventData EventData)
		{
			return DrawnRectangle.Contains(EventData.Position * Base.Scale);
		}

		/// <summary>
		/// Loads a screen file (path under the content root) and adds its widgets to this one.
		/// Returns the first top-level widget, or null when there is none.
		/// </summary>
		public XULWidget LoadFromXML(string File)
		{
			XDocument Document;
			using (Stream Stream = TitleContainer.OpenStream(Path.Combine(Base.Content.RootDirectory, File.Replace('\\', '/'))))
				Document = XDocument.Load(Stream);
			XULWidget Top = null;
			foreach (XElement Element in Document.Root.Elements())
			{
				XULWidget W = LoadElement(Element);
				if (Top == null) Top = W;
			}
			return Top;
		}

		XULWidget LoadElement(XElement Element)
		{
			XULWidget W = CreateWidget(Element.Name.LocalName);
			AddChild(W);
			foreach (XAttribute Attribute in Element.Attributes())
				W.SetParameter(Attribute.Name.LocalName, Attribute.Value);
			foreach (XElement Child in Element.Elements())
				W.LoadElement(Child);
			W.AlignChildren();
			if (Base.ContentLoaded) W.LoadContent();
			return W;
		}

		XULWidget CreateWidget(string Tag)
		{
			XULFactory Factory;
			if (Base.CustomTypes.TryGetValue(Tag, out Factory)) return Factory();
			switch (Tag)
			{
				case "widget": return new XULWidget();
				case "label": return new XULLabelWidget();
				case "variable": return new XULVariableWidget();
				case "view": return new XULViewWidget();
				case "fade": return new XULFadeWidget();
				case "button": return new XULButton();
				case "key": return new XULKey();
				case "drag": return new XULDragWidget();
				case "size": return new XULSizeWidget();
				case "box": return new XULBoxWidget();
				case "boxcolor": return new XULBoxColorWidget();
				case "image": return new XUL_CImage();
				case "anyimage": return new XULAnyImageWidget();
			}
			throw new InvalidDataException("Unknown XUL tag <" + Tag + ">");
		}

		/// <summary>
		/// "true"/"1" (any case) is true, anything else false.
		/// </summary>
		public bool ToBool(string Value)
		{
			return Value == "1" || Value.Trim().ToLowerInvariant() == "true";
		}

		public float ToSingle(string Value)
		{
			return float.Parse(Value, CultureInfo.InvariantCulture);
		}

		Vector2 ToVector2(string Value)
		{
			string[] Parts = Value.Split(',');
			return new Vector2(ToSingle(Parts[0]), ToSingle(Parts[1]));
		}
	}
}
