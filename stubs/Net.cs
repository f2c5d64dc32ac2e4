// Stand-in for the console's networking (Microsoft.Xna.Framework.Net of XNA 4.0). A session holds this
// machine's gamers only: creating a Local or System Link session succeeds as host, finding one finds none, and
// data a local gamer sends is queued, in order, for the local gamers it is sent to. Packet buffers are real.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
	public enum NetworkSessionType { Local, SystemLink }

	public enum NetworkSessionState { Creating, Lobby, Playing, Ended }

	[Flags]
	public enum SendDataOptions { None = 0, Reliable = 1, InOrder = 2, ReliableInOrder = 3 }

	public class NetworkSessionProperties
	{
	}

	public class AvailableNetworkSession
	{
	}

	public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
	{
		internal AvailableNetworkSessionCollection()
			: base(new List<AvailableNetworkSession>())
		{
		}
	}

	public class NetworkSession : IDisposable
	{
		public ReadOnlyCollection<LocalNetworkGamer> LocalGamers { get; private set; }
		public ReadOnlyCollection<NetworkGamer> AllGamers { get; private set; }
		public NetworkGamer Host { get { return LocalGamers[0]; } }
		public bool IsHost { get { return true; } }
		public NetworkSessionState SessionState { get; private set; }

		/// <summary>
		/// One local gamer for each signed-in gamer; with nobody signed in on pad One, an unsigned player
		/// ("Player 1") stands there so the primary pad can still play (Gamer.SignedInGamers is left as it is).
		/// </summary>
		NetworkSession()
		{
			SessionState = NetworkSessionState.Lobby;
			List<LocalNetworkGamer> Locals = new List<LocalNetworkGamer>();
			for (PlayerIndex P = PlayerIndex.One; P <= PlayerIndex.Four; P++)
			{
				SignedInGamer G = Gamer.SignedInGamers[P];
				if (G == null && P == PlayerIndex.One)
					G = new SignedInGamer("Player 1", P);
				if (G != null)
					Locals.Add(new LocalNetworkGamer(G, (byte)Locals.Count));
			}
			LocalGamers = new ReadOnlyCollection<LocalNetworkGamer>(Locals);
			AllGamers = new ReadOnlyCollection<NetworkGamer>(Locals.ConvertAll(L => (NetworkGamer)L));
		}

		public static NetworkSession Create(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers)
		{
			return new NetworkSession();
		}

		/// <summary>There is no other machine: nothing is ever found.</summary>
		public static AvailableNetworkSessionCollection Find(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties)
		{
			return new AvailableNetworkSessionCollection();
		}

		public static NetworkSession Join(AvailableNetworkSession availableSession)
		{
			throw new InvalidOperationException("There is no session to join.");
		}

		/// <summary>Sent data is delivered at once, so there is nothing to pump.</summary>
		public void Update()
		{
		}

		public void Dispose()
		{
			SessionState = NetworkSessionState.Ended;
		}
	}

	public class NetworkGamer : Gamer
	{
		public byte Id { get; private set; }
		public bool IsLocal { get { return true; } }

		internal NetworkGamer(string Gamertag, byte Id)
		{
			this.Gamertag = Gamertag;
			this.Id = Id;
		}
	}

	public class LocalNetworkGamer : NetworkGamer
	{
		public SignedInGamer SignedInGamer { get; private set; }
		Queue<KeyValuePair<NetworkGamer, byte[]>> Inbox = new Queue<KeyValuePair<NetworkGamer, byte[]>>();

		internal LocalNetworkGamer(SignedInGamer SignedInGamer, byte Id)
			: base(SignedInGamer.Gamertag, Id)
		{
			this.SignedInGamer = SignedInGamer;
		}

		public bool IsDataAvailable { get { return Inbox.Count > 0; } }

		/// <summary>Sends the writer's bytes to one gamer, then empties the writer.</summary>
		public void SendData(PacketWriter data, SendDataOptions options, NetworkGamer recipient)
		{
			Deliver(data, recipient);
			data.Reset();
		}

		void Deliver(PacketWriter Data, NetworkGamer Recipient)
		{
			Data.Flush();
			((LocalNetworkGamer)Recipient).Inbox.Enqueue(new KeyValuePair<NetworkGamer, byte[]>(this, ((MemoryStream)Data.BaseStream).ToArray()));
		}

		/// <summary>Puts the oldest packet into the reader (at position 0) and returns its length.</summary>
		public int ReceiveData(PacketReader data, out NetworkGamer sender)
		{
			KeyValuePair<NetworkGamer, byte[]> Packet = Inbox.Dequeue();
			sender = Packet.Key;
			MemoryStream Stream = (MemoryStream)data.BaseStream;
			Stream.SetLength(0);
			Stream.Write(Packet.Value, 0, Packet.Value.Length);
			Stream.Position = 0;
			return Packet.Value.Length;
		}
	}

	/// <summary>A growable packet to read, a BinaryReader over a MemoryStream.</summary>
	public class PacketReader : BinaryReader
	{
		public PacketReader()
			: base(new MemoryStream())
		{
		}

		public int Length { get { return (int)BaseStream.Length; } }
		public int Position { get { return (int)BaseStream.Position; } set { BaseStream.Position = value; } }
	}

	/// <summary>A growable packet to write, a BinaryWriter over a MemoryStream. Sending it empties it.</summary>
	public class PacketWriter : BinaryWriter
	{
		public PacketWriter()
			: base(new MemoryStream())
		{
		}

		public int Length { get { return (int)BaseStream.Length; } }
		public int Position { get { return (int)BaseStream.Position; } set { BaseStream.Position = value; } }

		internal void Reset()
		{
			BaseStream.SetLength(0);
		}
	}
}
