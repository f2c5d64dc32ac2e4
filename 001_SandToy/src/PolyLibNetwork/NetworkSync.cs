using System;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;

namespace PolyLibNetwork
{
	public enum NetworkStateEnum { Disconnected, Local, Hosting, Joined }

	/// <summary>
	/// Holds the game's one network session (local play, a System Link session it hosts, or one it joined),
	/// pumps it every frame and carries the command packets: local gamers send to the host, the host sends on
	/// to the gamers of the other machines.
	/// </summary>
	public class NetworkSync : GameComponent
	{
		private const int MaxLocalGamers = 4;
		private const int MaxGamers = 10;

		public NetworkSession NetworkSession;
		public NetworkStateEnum NetworkState = NetworkStateEnum.Disconnected;
		private SendDataOptions Options;
		private string ErrorMessage = "";

		/// <summary>
		/// Reliable: packets arrive in order and none are lost (the lockstep command stream needs this).
		/// </summary>
		public NetworkSync(Game Game, bool Reliable)
			: base(Game)
		{
			Options = Reliable ? SendDataOptions.ReliableInOrder : SendDataOptions.None;
		}

		public override void Update(GameTime gameTime)
		{
			if (NetworkSession != null)
			{
				try
				{
					NetworkSession.Update();
					if (NetworkSession.SessionState == NetworkSessionState.Ended)
					{
						Clear();
						ErrorMessage = "The session has ended.";
					}
				}
				catch (Exception e)
				{
					Clear();
					ErrorMessage = e.Message;
				}
			}
			base.Update(gameTime);
		}

		/// <summary>Leaves and disposes the current session.</summary>
		public void Clear()
		{
			if (NetworkSession != null)
				NetworkSession.Dispose();
			NetworkSession = null;
			NetworkState = NetworkStateEnum.Disconnected;
		}

		private void Create(NetworkSessionType Type, int Gamers, NetworkStateEnum State)
		{
			Clear();
			try
			{
				NetworkSession = NetworkSession.Create(Type, MaxLocalGamers, Gamers);
				NetworkState = State;
				ErrorMessage = "";
			}
			catch (Exception e)
			{
				ErrorMessage = e.Message;
			}
		}

		/// <summary>A session of this machine's gamers only.</summary>
		public void LocalPlay()
		{
			Create(NetworkSessionType.Local, MaxLocalGamers, NetworkStateEnum.Local);
		}

		/// <summary>Hosts a System Link (LAN) session.</summary>
		public void CreateSystemLink()
		{
			Create(NetworkSessionType.SystemLink, MaxGamers, NetworkStateEnum.Hosting);
		}

		/// <summary>
		/// Joins the first System Link session found. If none is found the current session is kept.
		/// </summary>
		public bool FindSystemLink()
		{
			try
			{
				AvailableNetworkSessionCollection Sessions = NetworkSession.Find(NetworkSessionType.SystemLink, MaxLocalGamers, null);
				if (Sessions.Count == 0)
				{
					ErrorMessage = "No System Link session was found.";
					return false;
				}
				Clear();
				NetworkSession = NetworkSession.Join(Sessions[0]);
				NetworkState = NetworkStateEnum.Joined;
				ErrorMessage = "";
				return true;
			}
			catch (Exception e)
			{
				ErrorMessage = e.Message;
				return false;
			}
		}

		public bool IsConnected()
		{
			return NetworkSession != null;
		}

		/// <summary>The gamertags in the session, one a line.</summary>
		public string GetNetworkSessionString()
		{
			if (NetworkSession == null)
				return "";
			string Players = "";
			foreach (NetworkGamer Gamer in NetworkSession.AllGamers)
				Players += Gamer.Gamertag + "\n";
			return Players;
		}

		public string GetErrorMessage()
		{
			return ErrorMessage;
		}

		/// <summary>
		/// Sends this machine's commands to the host (on the host itself they reach its own gamer).
		/// </summary>
		public void SendServerPacket(PacketWriter Writer)
		{
			if (NetworkSession == null || NetworkSession.LocalGamers.Count == 0 || Writer.Length == 0)
				return;
			NetworkSession.LocalGamers[0].SendData(Writer, Options, NetworkSession.Host);
		}

		/// <summary>
		/// Host: sends the commands it received on to the gamers of the other machines; the local gamers have
		/// applied them already. Sending empties the writer, so the bytes are written again for each recipient.
		/// </summary>
		public void SendClientsPacket(PacketWriter Writer)
		{
			Writer.Flush();
			byte[] Data = new byte[Writer.BaseStream.Length];
			Writer.BaseStream.Position = 0;
			Writer.BaseStream.ReadExactly(Data);
			Writer.BaseStream.SetLength(0);
			if (NetworkSession == null || NetworkSession.LocalGamers.Count == 0)
				return;
			foreach (NetworkGamer Gamer in NetworkSession.AllGamers)
			{
				if (Gamer.IsLocal)
					continue;
				Writer.Write(Data);
				NetworkSession.LocalGamers[0].SendData(Writer, Options, Gamer);
			}
		}

		public static void SerializeVector2(ref Vector2 V, BinaryWriter Writer)
		{
			Writer.Write(V.X);
			Writer.Write(V.Y);
		}

		public static void DeserializeVector2(ref Vector2 V, BinaryReader Reader)
		{
			V.X = Reader.ReadSingle();
			V.Y = Reader.ReadSingle();
		}

		public static void SerializeVector3(ref Vector3 V, BinaryWriter Writer)
		{
			Writer.Write(V.X);
			Writer.Write(V.Y);
			Writer.Write(V.Z);
		}

		public static void DeserializeVector3(ref Vector3 V, BinaryReader Reader)
		{
			V.X = Reader.ReadSingle();
			V.Y = Reader.ReadSingle();
			V.Z = Reader.ReadSingle();
		}
	}
}
