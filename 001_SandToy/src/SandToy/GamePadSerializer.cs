/*
 * Encodes one gamepad state to a binary stream and rebuilds it. Serialize writes a version byte 1,
 * seven button flags, two trigger floats, four thumbstick floats and four D-pad flags, 36 bytes in
 * all. Deserialize reads the same fields in the same order into a new GamePadState. When decoding
 * fails, it stops the game's recording playback and returns player one's live pad instead.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.GamerServices;

namespace SandToy
{
	public class GamePadSerializer
	{
		private static int TotalButtons = 10;
		/// <summary>
		/// Shared by all calls and cleared at the start of each Deserialize; it collects the
		/// pressed buttons passed to the GamePadState constructor.
		/// </summary>
		private static List<Buttons> ButtonList = new List<Buttons>();


		/// <summary>
		/// Start, the stick clicks and the guide button are not written, so they always decode as
		/// released. The write order here must match the read order in Deserialize.
		/// </summary>
		public static uint Serialize(BinaryWriter PacketWriter, GamePadState Pad)
		{
			// version identifier
			// buttons
			// triggers
			// sticks
			// dpad

			byte Version = 1;
			PacketWriter.Write(Version);
			PacketWriter.Write(Pad.Buttons.A == ButtonState.Pressed);
			PacketWriter.Write(Pad.Buttons.B == ButtonState.Pressed);
			PacketWriter.Write(Pad.Buttons.X == ButtonState.Pressed);
			PacketWriter.Write(Pad.Buttons.Y == ButtonState.Pressed);
			PacketWriter.Write(Pad.Buttons.LeftShoulder == ButtonState.Pressed);
			PacketWriter.Write(Pad.Buttons.RightShoulder == ButtonState.Pressed);
			PacketWriter.Write(Pad.Buttons.Back == ButtonState.Pressed);

			PacketWriter.Write(Pad.Triggers.Left);
			PacketWriter.Write(Pad.Triggers.Right);

			PacketWriter.Write(Pad.ThumbSticks.Left.X);
			PacketWriter.Write(Pad.ThumbSticks.Left.Y);

			PacketWriter.Write(Pad.ThumbSticks.Right.X);
			PacketWriter.Write(Pad.ThumbSticks.Right.Y);

			PacketWriter.Write(Pad.DPad.Up == ButtonState.Pressed);
			PacketWriter.Write(Pad.DPad.Down == ButtonState.Pressed);
			PacketWriter.Write(Pad.DPad.Left == ButtonState.Pressed);
			PacketWriter.Write(Pad.DPad.Right == ButtonState.Pressed);



			return 0;
		}

		/// <summary>
		/// Maps a stored flag back to Pressed or Released.
		/// </summary>
		private static ButtonState BTP(bool IsPressed)
		{
			return (IsPressed) ? ButtonState.Pressed : ButtonState.Released;
		}

		public static GamePadState Deserialize(BinaryReader Reader)
		{
			GamePadState Pad;
			try
			{
				Vector2 LeftStick = Vector2.Zero;
				Vector2 RightStick = Vector2.Zero;

				// Versions 0 and 1 are read with the same layout; any higher version throws into
				// the catch below.
				byte Version = Reader.ReadByte();
				if (Version > 1)
				{
					//Unknown version
					throw new Exception("");
				}
				//version is 1
				ButtonList.Clear();
				
				ButtonState A;
				ButtonState B;
				ButtonState X;
				ButtonState Y;
				ButtonState LB;
				ButtonState RB;
				ButtonState Back;

				float LT;
				float RT;

				A = BTP(Reader.ReadBoolean());
				B = BTP(Reader.ReadBoolean());
				X = BTP(Reader.ReadBoolean());
				Y = BTP(Reader.ReadBoolean());
				LB = BTP(Reader.ReadBoolean());
				RB = BTP(Reader.ReadBoolean());
				Back = BTP(Reader.ReadBoolean());



				LT = Reader.ReadSingle();
				RT = Reader.ReadSingle();


				LeftStick.X = Reader.ReadSingle();
				LeftStick.Y = Reader.ReadSingle();

				RightStick.X = Reader.ReadSingle();
				RightStick.Y = Reader.ReadSingle();


				ButtonState Up;
				ButtonState Down;
				ButtonState Left;
				ButtonState Right;
				
				Up = BTP(Reader.ReadBoolean());
				Down = BTP(Reader.ReadBoolean());
				Left = BTP(Reader.ReadBoolean());
				Right = BTP(Reader.ReadBoolean());

				// Only pressed buttons go into the list, e.g. A and DPadUp pressed give the list
				// [A, DPadUp].
				if (A == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.A);
				}
				if (B == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.B);
				}
				if (X == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.X);
				}
				if (Y == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.Y);
				}
				if (LB == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.LeftShoulder);
				}
				if (RB == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.RightShoulder);
				}
				if (Back == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.Back);
				}



				if (Up == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.DPadUp);
				}
				if (Down == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.DPadDown);
				}
				if (Left == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.DPadLeft);
				}
				if (Right == ButtonState.Pressed)
				{
					ButtonList.Add(Buttons.DPadRight);
				}



				Pad = new GamePadState(LeftStick, RightStick, LT, RT, ButtonList.ToArray());
				
			}
			catch
			{
				// Also reached when the stream ends partway through a record, because the
				// BinaryReader reads throw there.
				Game1.GetGame().SandV3.GingerbreadHoliday.StopRecordingPlayback();
				return GamePad.GetState(PlayerIndex.One);
			}

			return Pad;
		}
	}
}
