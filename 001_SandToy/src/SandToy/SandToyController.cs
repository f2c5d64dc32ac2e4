/*
 * Drives the networked sand toy once per game update. It gathers local input into one shared
 * packet writer, sends that packet to the server, and then lets the interface apply the commands
 * that have arrived. Widget events change cursor settings or write commands into the same writer.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Input;
using XUL;
using PolyLibNetwork;

namespace SandToy
{
    public class SandToyController : GameComponent
    {
        public SandToyInterface Interface;
        private NetworkSync NetworkSync;
        private Random Rand;
        private Game1 Game;
        /// <summary>
        /// Counts Update calls; every 60th call checks the connection.
        /// </summary>
        private int HAXNetworkUpdateFrame = 0;

        private PacketWriter PacketWriter = new PacketWriter();

        public SandToyController(Game1 Game, NetworkSync NetworkSync)
            : base(Game)
        {
            this.NetworkSync = NetworkSync;
            this.Game = Game;
            Interface = new SandToyInterface(NetworkSync);
            Rand = new Random();
        }

        public void HandleEvent(int Id, string Data)
        {
            // If Data is not an integer, Value stays 0 rather than failing.
            int Value = 0;
            try
            {
                Value = Convert.ToInt32(Data);
            }
            catch
            {
            }

            // Only drop types below 20 are accepted.
            if (Id == (int)Game1.SandWidgetID.DropType && Value <= 20 && Value < 20)
            {
                Game.Cursor[0].DropType = Value;
                Game.Cursor[0].UpdateString();
            }

            if (Id == (int)Game1.SandWidgetID.BrushSize)
            {
                Game.Cursor[0].BrushSize = Value;
                Game.Cursor[0].UpdateString();
            }

            switch (Id)
            {
                case (int)Game1.SandWidgetID.ResetButton:
                    SandToyInterface.Clear(PacketWriter, 0);
                    break;
                case (int)Game1.SandWidgetID.TestButton:
                    SandToyInterface.Clear(PacketWriter, 1);
                    break;
                case (int)Game1.SandWidgetID.HashCheckButton:
                    SandToyInterface.RequestHash(PacketWriter, (byte)(Value));
                    break;
            }
        }

        /// <summary>
        /// The pending hash reply, cursor input, per-gamer cursor actions and, on the host, the
        /// frame step are all appended before the single send. Incoming commands are applied
        /// afterwards by Interface.Update.
        /// </summary>
        public override void Update(GameTime gameTime)
        {
            HAXNetworkUpdateFrame++;

            if (HAXNetworkUpdateFrame % 60 == 0)
            {
                if (NetworkSync.IsConnected() == false)
                {
                    NetworkSync.LocalPlay();
                }
            }

            // Keeps the interface pointed at whichever game is active, since commands are applied
            // to it.
            Interface.SandToy = Game.ActiveGame;

            if (NetworkSync.NetworkSession == null)
            {
                return;
            }

            PacketWriter.Flush();

            // A nonzero Hash is a reply waiting from a hash check; it is sent once and then
            // cleared.
            if (Interface.Hash != 0)
            {
                SandToyInterface.SendHashValue(PacketWriter, Interface.Hash);
                Interface.Hash = 0;
            }

            if (Game1.GetGame().IsActive)
            {
                for (int i = 0; i < 4; i++)
                {
                    Game.Cursor[i].HandleInput(NetworkSync, PacketWriter);
                }
            }

            foreach (LocalNetworkGamer NetGamer in NetworkSync.NetworkSession.LocalGamers)
            {
                // Each enabled local gamer's record is the cursor-action opcode, then the gamer's
                // Id, then that cursor's own input.
                if (!Game.Cursor[(int)NetGamer.SignedInGamer.PlayerIndex].CursorEnabled)
                {
                    continue;
                }
                SandToyInterface.CursorAction(PacketWriter);
                PacketWriter.Write(NetGamer.Id);
                Game.Cursor[(int)NetGamer.SignedInGamer.PlayerIndex].HandleCursorInput(PacketWriter);
            }

            // Only the host appends the frame step, so simulation steps come from the host.
            if (NetworkSync.NetworkSession.IsHost)
                SandToyInterface.NextFrame(PacketWriter);

            NetworkSync.SendServerPacket(PacketWriter);
            PacketWriter.Flush();

            Interface.Update();
        }
    }
}
