// Stand-in for the console's controllers (a device): SDL2's virtual game controller, attached inside the game's
// own process, so MonoGame's GamePad reads it like a real pad. Tests set a pad's state with Set; with
// SANDTOY_PAD=1 the GamerServicesComponent attaches pad 1 and maps the keyboard onto it every frame.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace Stubs
{
	public static class VirtualPad
	{
		const string Sdl = "libSDL2-2.0.so.0";

		[StructLayout(LayoutKind.Sequential)]
		struct VirtualJoystickDesc
		{
			public ushort version, type, naxes, nbuttons, nhats, vendor_id, product_id, padding;
			public uint button_mask, axis_mask;
			public IntPtr name, userdata, Update, SetPlayerIndex, Rumble, RumbleTriggers, SetLED, SendEffect;
		}

		[DllImport(Sdl)] static extern int SDL_JoystickAttachVirtualEx(ref VirtualJoystickDesc desc);
		[DllImport(Sdl)] static extern IntPtr SDL_JoystickOpen(int deviceIndex);
		[DllImport(Sdl)] static extern int SDL_JoystickSetVirtualButton(IntPtr joystick, int button, byte value);
		[DllImport(Sdl)] static extern int SDL_JoystickSetVirtualAxis(IntPtr joystick, int axis, short value);
		[DllImport(Sdl)] static extern void SDL_JoystickUpdate();
		[DllImport(Sdl)] static extern IntPtr SDL_GetError();

		// SDL's button order: A, B, X, Y, Back, Guide, Start, LeftStick, RightStick, LeftShoulder, RightShoulder,
		// DPadUp, DPadDown, DPadLeft, DPadRight.
		static readonly Buttons[] ButtonOrder = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Back, Buttons.BigButton,
			Buttons.Start, Buttons.LeftStick, Buttons.RightStick, Buttons.LeftShoulder, Buttons.RightShoulder,
			Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };

		static readonly List<IntPtr> Pads = new List<IntPtr>();
		static readonly IntPtr Name = Marshal.StringToHGlobalAnsi("Virtual Pad");

		/// <summary>
		/// Attaches pad 1 (PlayerIndex.One) if it is not attached yet. Call it after the Game constructor (SDL is
		/// started there); GamePad reports the pad from the next frame on.
		/// </summary>
		public static void Attach()
		{
			Attach(0);
		}

		/// <summary>Attaches pads up to this one (0 = PlayerIndex.One); each takes the next free slot.</summary>
		static void Attach(int Pad)
		{
			while (Pads.Count <= Pad)
			{
				VirtualJoystickDesc Desc = new VirtualJoystickDesc { version = 1, type = 1, naxes = 6, nbuttons = 15,
					button_mask = 0x7FFF, axis_mask = 0x3F, name = Name };
				int Index = SDL_JoystickAttachVirtualEx(ref Desc);
				IntPtr Handle = Index < 0 ? IntPtr.Zero : SDL_JoystickOpen(Index);
				if (Handle == IntPtr.Zero)
					throw new InvalidOperationException("SDL virtual pad: " + Marshal.PtrToStringAnsi(SDL_GetError()));
				Pads.Add(Handle);
			}
		}

		/// <summary>
		/// Sets a whole pad (0 = PlayerIndex.One; attached on demand) and applies it at once, so GamePad.GetState
		/// shows it in this frame. Sticks are XNA-style (+Y up), -1..1; triggers 0..1.
		/// </summary>
		public static void Set(int pad, Buttons buttons, Vector2 leftStick, Vector2 rightStick, float leftTrigger, float rightTrigger)
		{
			Attach(pad);
			IntPtr Handle = Pads[pad];
			for (int i = 0; i < ButtonOrder.Length; i++)
				SDL_JoystickSetVirtualButton(Handle, i, (byte)((buttons & ButtonOrder[i]) != 0 ? 1 : 0));
			float[] Axes = { leftStick.X, -leftStick.Y, rightStick.X, -rightStick.Y };
			for (int i = 0; i < 4; i++)
				SDL_JoystickSetVirtualAxis(Handle, i, (short)(MathHelper.Clamp(Axes[i], -1, 1) * 32767));
			// A trigger rests at -32768 and is full at 32767.
			SDL_JoystickSetVirtualAxis(Handle, 4, (short)(MathHelper.Clamp(leftTrigger, 0, 1) * 65535 - 32768));
			SDL_JoystickSetVirtualAxis(Handle, 5, (short)(MathHelper.Clamp(rightTrigger, 0, 1) * 65535 - 32768));
			SDL_JoystickUpdate();
		}

		static readonly Keys[] KeyButtons = { Keys.Z, Keys.X, Keys.V, Keys.Y, Keys.Enter, Keys.Back, Keys.Q, Keys.E,
			Keys.D1, Keys.D2, Keys.D3, Keys.D4 };
		static readonly Buttons[] KeyButtonsPad = { Buttons.A, Buttons.B, Buttons.X, Buttons.Y, Buttons.Start, Buttons.Back,
			Buttons.LeftShoulder, Buttons.RightShoulder, Buttons.DPadUp, Buttons.DPadDown, Buttons.DPadLeft, Buttons.DPadRight };
		static string LastKeys = "";

		/// <summary>
		/// Keyboard to pad 1: arrows = left stick, I/J/K/L = right stick, Z = A, X = B, V = X, Y = Y, Enter = Start,
		/// Backspace = Back, Q = LB, E = RB, Left Shift = LT, Space = RT, 1/2/3/4 = D-pad up/down/left/right.
		/// The pad is only written when these keys change, so a test's Set is not overwritten.
		/// </summary>
		internal static void UpdateFromKeyboard()
		{
			KeyboardState K = Keyboard.GetState();
			Buttons B = 0;
			for (int i = 0; i < KeyButtons.Length; i++)
				if (K.IsKeyDown(KeyButtons[i]))
					B |= KeyButtonsPad[i];
			Vector2 Left = Stick(K, Keys.Left, Keys.Right, Keys.Down, Keys.Up);
			Vector2 Right = Stick(K, Keys.J, Keys.L, Keys.K, Keys.I);
			float LT = K.IsKeyDown(Keys.LeftShift) ? 1 : 0, RT = K.IsKeyDown(Keys.Space) ? 1 : 0;
			string Now = B + " " + Left + Right + LT + RT;
			if (Now == LastKeys)
				return;
			LastKeys = Now;
			Set(0, B, Left, Right, LT, RT);
		}

		static Vector2 Stick(KeyboardState K, Keys Left, Keys Right, Keys Down, Keys Up)
		{
			return new Vector2((K.IsKeyDown(Right) ? 1 : 0) - (K.IsKeyDown(Left) ? 1 : 0), (K.IsKeyDown(Up) ? 1 : 0) - (K.IsKeyDown(Down) ? 1 : 0));
		}
	}
}
