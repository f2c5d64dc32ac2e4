using System;
using Microsoft.Xna.Framework;

namespace XUL
{
	/// <summary>
	/// Event ids passed to XULWidget.Trigger.
	/// </summary>
	public static class XULEventType
	{
		/// <summary>Pointer moved; On = left button held.</summary>
		public const uint MouseMove = 1;
		/// <summary>Left button went down (On) or up.</summary>
		public const uint MouseLeft = 2;
		/// <summary>Key event; Data = key code.</summary>
		public const uint KeyDown = 3;
	}

	/// <summary>
	/// Payload of an input event.
	/// </summary>
	public class CXULEventData
	{
		/// <summary>Button or key is down.</summary>
		public bool On;
		/// <summary>Pointer in XUL units.</summary>
		public Vector2 Position;
		public uint Data;
	}

	/// <summary>
	/// Ids of the events handled by the game's "navigation" app.
	/// </summary>
	public class XULNavigationEvents
	{
		public enum ECode
		{
			/// <summary>Load the XML page named in Data.</summary>
			ShowPage = 1,
			PlayLocalClicked,
			HostClicked,
			JoinClicked,
			ToggleVisible,
			ShowSessionQue,
		}
	}

	/// <summary>
	/// Mutable text held in XULBase.Variable; variable widgets show its ToString.
	/// </summary>
	public class XULString
	{
		public string String = "";

		public override string ToString()
		{
			return String;
		}
	}

	public static class XULErrorBox
	{
		/// <summary>
		/// Writes a caught exception to the error output.
		/// </summary>
		public static void logException(Exception E)
		{
			Console.Error.WriteLine(E);
		}
	}
}
