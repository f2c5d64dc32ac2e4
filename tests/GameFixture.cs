using System;
using System.IO;
using System.Reflection;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using SandToy;
using Stubs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	/// <summary>
	/// MonoGame runs one Game per process, so every test shares this one, created as Program.Main creates it and
	/// stepped a frame at a time; pads are set through the controller stand-in.
	/// </summary>
	public class GameFixture : IDisposable
	{
		public readonly Game1 Game;
		public readonly string SaveRoot = Path.Combine(Path.GetTempPath(), "sandtoy-tests-" + Guid.NewGuid().ToString("N"));

		readonly object Platform;
		readonly MethodInfo PumpEvents;

		public GameFixture()
		{
			Environment.SetEnvironmentVariable("SANDTOY_SAVE", SaveRoot);
			Game = new Game1();
			// RunOneFrame does not read SDL's events (pads joining, keys), which Game.Run's loop does each frame.
			Platform = typeof(Game).GetField("Platform", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Game);
			PumpEvents = Platform.GetType().GetMethod("SdlRunLoop", BindingFlags.NonPublic | BindingFlags.Instance);
			VirtualPad.Attach();
			Frames(3);
		}

		public void Frames(int Count)
		{
			for (int i = 0; i < Count; i++)
			{
				PumpEvents.Invoke(Platform, null);
				Game.RunOneFrame();
			}
		}

		/// <summary>Holds the buttons and sticks on pad 0 for a few frames, then lets go.</summary>
		public void Press(Buttons Buttons, Vector2 LeftStick = default, int Hold = 3)
		{
			VirtualPad.Set(0, Buttons, LeftStick, Vector2.Zero, 0, 0);
			Frames(Hold);
			VirtualPad.Set(0, 0, Vector2.Zero, Vector2.Zero, 0, 0);
			Frames(2);
		}

		/// <summary>Steps frames until the condition holds; false if it never does.</summary>
		public bool Until(Func<bool> Condition, int MaxFrames = 600)
		{
			for (int i = 0; i < MaxFrames; i++)
			{
				if (Condition()) return true;
				Frames(1);
			}
			return Condition();
		}

		public void Dispose()
		{
			try { Directory.Delete(SaveRoot, true); } catch { }
		}
	}

	[CollectionDefinition("game")]
	public class GameCollection : ICollectionFixture<GameFixture> { }
}
