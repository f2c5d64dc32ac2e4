using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace XUL
{
	/// <summary>
	/// This delegate should be the signature for any function you wish to
	/// have hooked as a XULEventID.
	/// </summary>
	public delegate void XULEvent(int Id, string Data);
	/// <summary>
	/// Creates a widget instance.
	/// </summary>
	public delegate XULWidget XULFactory();

	/// <summary>
	/// Draws into the viewport set by a view widget.
	/// </summary>
	public delegate void XULView(BoxRenderer Renderer);
}
