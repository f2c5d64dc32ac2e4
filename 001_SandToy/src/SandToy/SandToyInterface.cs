/*
 * Encodes and applies the sand toy's network commands. Each command is a one-byte opcode followed
 * by its fields. The public static methods append a command to a writer, and ProcessGamePacket
 * reads the opcode and hands the rest to the matching private reader, which applies it to SandToy.
 * Update drains received data for every local gamer, applies each command, and on the host sends
 * the same bytes on to the clients.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Net;
using PolyLibNetwork;
using System.IO;
using XUL;

namespace SandToy
{
    public class SandToyInterface
    {
        /// <summary>
        /// Opcodes that head each command; the writer and the reader for each must agree on the
        /// fields that follow it.
        /// </summary>
        private const byte GC_Clear = 1;
        private const byte GC_NewParticle = 2;
        private const byte GC_TogglePause = 3;
        private const byte GC_DeleteAt = 4;
        private const byte GC_NewSpout = 5;
        private const byte GC_DeleteSpoutAt = 6;
        private const byte GC_NextFrame = 7;
        private const byte GC_SaveLoad = 8;
        private const byte GC_HashCheck = 9;
        private const byte GC_HashValue = 10;
        private const byte GC_CursorAction = 11;
        private Game1 Game = Game1.GetGame();
        public SandBase SandToy;
        private NetworkSync NetworkSync;
        /// <summary>
        /// Set by a hash check, then sent and cleared by the controller; zero means no reply is
        /// pending.
        /// </summary>
        public UInt32 Hash;
        /// <summary>
        /// Collects received hash values, one per line; a new hash check clears it.
        /// </summary>
        public XULString HashString = new XULString();

        public SandToyInterface(NetworkSync NetworkSync)
        {
            this.NetworkSync = NetworkSync;
            SandToy = Game.ActiveGame;
        }

        public void Update()
        {
            var CurrentSession = NetworkSync.NetworkSession;

            if (CurrentSession == null)
                return;

            PacketWriter Writer = null;
            // Only the host needs a writer, for forwarding.
            if (CurrentSession.IsHost)
                Writer = new PacketWriter();

            foreach (LocalNetworkGamer Gamer in CurrentSession.LocalGamers)
            {
                while (Gamer.IsDataAvailable)
                {
                    var Reader = new PacketReader();
                    NetworkGamer Sender;

                    //Process the packets for the local gamers.
                    Gamer.ReceiveData(Reader, out Sender);
                    // A packet may hold several commands back to back, so commands are read until
                    // the packet is used up.
                    while (Reader.Position < Reader.Length)
                        ProcessGamePacket(Reader);
                    //Forward the packets back to the server so the other clients get them.
                    Reader.Position = 0;
                    // Rewinding lets the host copy the whole received packet, byte by byte, to the
                    // clients after applying it itself.
                    if (CurrentSession.IsHost)
                    {
                        while (Reader.Position < Reader.Length)
                        {
                            Writer.Write(Reader.ReadByte());
                        }
                        NetworkSync.SendClientsPacket(Writer);
                        Writer.Flush();
                    }
                }
            }
        }

        static public void CreateParticle(BinaryWriter Writer, byte PlayerID, Vector2 Position, int Type)
        {
            Writer.Write(GC_NewParticle);
            Writer.Write(PlayerID);
            Writer.Write(Type);
            NetworkSync.SerializeVector2(ref Position, Writer);
        }

        static public void TogglePause(BinaryWriter Writer)
        {
            Writer.Write(GC_TogglePause);
        }

        /// <summary>
        /// Writes only the opcode; the caller appends the gamer Id and the cursor input, which
        /// SandToy.CursorAction must read back.
        /// </summary>
        static public void CursorAction(BinaryWriter Writer)
        {
            Writer.Write(GC_CursorAction);
        }

        static public void Clear(BinaryWriter Writer, byte Type)
        {
            Writer.Write(GC_Clear);
            Writer.Write(Type);
        }

        static public void DeleteAt(BinaryWriter Writer, Vector2 Position, float Radius)
        {
            Writer.Write(GC_DeleteAt);
            NetworkSync.SerializeVector2(ref Position, Writer);
            Writer.Write(Radius);
        }

        static public void DeleteSpoutAt(BinaryWriter Writer, Vector2 Position, float Radius)
        {
            Writer.Write(GC_DeleteSpoutAt);
            NetworkSync.SerializeVector2(ref Position, Writer);
            Writer.Write(Radius);
        }

        static public void NewSpout(BinaryWriter Writer, Vector2 Position, int Type, int Size)
        {
            Writer.Write(GC_NewSpout);
            NetworkSync.SerializeVector2(ref Position, Writer);
            Writer.Write(Type);
            Writer.Write(Size);
        }

        static public void NextFrame(BinaryWriter Writer)
        {
            Writer.Write(GC_NextFrame);
        }

        /// <summary>
        /// A constant second byte follows the flag; the reading side reads and discards it.
        /// </summary>
        static public void SaveLoad(BinaryWriter Writer, byte IsSaving)
        {
            Writer.Write(GC_SaveLoad);
            const byte temp = 1;
            Writer.Write(IsSaving);
            Writer.Write(temp);
        }

        static public void RequestHash(BinaryWriter Writer, byte Type)
        {
            Writer.Write(GC_HashCheck);
            Writer.Write(Type);
        }

        static public void SendHashValue(BinaryWriter Writer, UInt32 HashValue)
        {
            Writer.Write(GC_HashValue);
            Writer.Write(HashValue);
        }

        /// <summary>
        /// Fields are read in the order the static CreateParticle writes them: player, type,
        /// position.
        /// </summary>
        private void CreateParticle(BinaryReader Reader)
        {
            var Position = new Vector2();
            byte PlayerID = Reader.ReadByte();
            int Type = Reader.ReadInt32();
            NetworkSync.DeserializeVector2(ref Position, Reader);
            SandToy.CreateParticle(PlayerID, Position, Type);
        }

        private void Clear(BinaryReader Reader)
        {
            byte Type = Reader.ReadByte();
            SandToy.Clear(Type);
        }

        private void TogglePause(BinaryReader Reader)
        {
            SandToy.Paused = !SandToy.Paused;
        }

        private void DeleteAt(BinaryReader Reader)
        {
            var Position = new Vector2();
            NetworkSync.DeserializeVector2(ref Position, Reader);
            float Radius = Reader.ReadSingle();
            SandToy.DeleteAt(Position, Radius);
        }

        private void DeleteSpoutAt(BinaryReader Reader)
        {
            var Position = new Vector2();
            NetworkSync.DeserializeVector2(ref Position, Reader);
            float Radius = Reader.ReadSingle();
            SandToy.DeleteSpoutAt(Position, Radius);
        }

        private void NewSpout(BinaryReader Reader)
        {
            var Position = new Vector2();
            NetworkSync.DeserializeVector2(ref Position, Reader);
            int Type = Reader.ReadInt32();
            int Size = Reader.ReadInt32();
            SandToy.CreateSpout(Position, Type, Size);
        }

        private void NextFrame(BinaryReader Reader)
        {
            // The simulation advances one step for each NextFrame command received.
            SandToy.Update();
        }

        private void SaveLoad(BinaryReader Reader)
        {
            byte IsSaving = Reader.ReadByte();
            Reader.ReadByte();
            if (IsSaving != 0)
            {
                // Saving and loading both use the same fixed file name.
                SandToy.Save("1.st");
            }
            else
            {
                SandToy.Load("1.st");
            }
        }

        private void HashCheck(BinaryReader Reader)
        {
            byte Type = Reader.ReadByte();
            // Computes the local hash for the requested type and empties the collected values,
            // ready for replies.
            Hash = SandToy.GetHash(Type);
            HashString.String = "";
        }

        private void HashValue(BinaryReader Reader)
        {
            UInt32 Value = Reader.ReadUInt32();
            HashString.String += Value.ToString();
            HashString.String += "\n";
        }

        /// <summary>
        /// Reads one command and consumes exactly its fields, leaving the reader at the next
        /// command, so every reader must match its writer byte for byte. Known opcodes return true;
        /// any unknown opcode throws.
        /// </summary>
        public bool ProcessGamePacket(PacketReader Reader)
        {
            byte OpCode = Reader.ReadByte();

            if (OpCode == GC_Clear)
            {
                Clear(Reader);
                return true;
            }
            if (OpCode == GC_NewParticle)
            {
                CreateParticle(Reader);
                return true;
            }
            if (OpCode == GC_TogglePause)
            {
                TogglePause(Reader);
                return true;
            }
            if (OpCode == GC_DeleteAt)
            {
                DeleteAt(Reader);
                return true;
            }
            if (OpCode == GC_NewSpout)
            {
                NewSpout(Reader);
                return true;
            }
            if (OpCode == GC_DeleteSpoutAt)
            {
                DeleteSpoutAt(Reader);
                return true;
            }
            if (OpCode == GC_NextFrame)
            {
                NextFrame(Reader);
                return true;
            }
            if (OpCode == GC_SaveLoad)
            {
                SaveLoad(Reader);
                return true;
            }
            if (OpCode == GC_HashCheck)
            {
                HashCheck(Reader);
                return true;
            }
            if (OpCode == GC_HashValue)
            {
                HashValue(Reader);
                return true;
            }
            if (OpCode == GC_CursorAction)
            {
                SandToy.CursorAction(Reader);
                return true;
            }

            throw new Exception("Extra network data!");
        }

        public void ProcessPlayerPacket(NetworkGamer Sender, PacketReader Reader)
        {
        }

    }
}
