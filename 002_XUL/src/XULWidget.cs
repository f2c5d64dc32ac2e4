using System.Collections.Generic;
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
}
