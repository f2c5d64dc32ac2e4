/*
 * Holds one street's completion and present state, can reset it to defaults, and can write or read
 * it as a packet. Serialize writes three booleans and then a signed byte, and Deserialize must
 * read them back in that same order. WasCompletedLastFrame is reset but never sent. Both methods
 * return 0.
 */
using System.IO;
using SandToy;

namespace BelleTro
{
    public class StreetInfo
    {
        private GingerbreadHoliday Holiday;
        private Game1 Game = Game1.GetGame();
        public bool IsCompleted = false;
        public bool WasCompleted = false;
        public bool WasCompletedLastFrame = false;
        public bool IsDownloaded = true;
        public sbyte WantsPresents = 3;

        public StreetInfo(GingerbreadHoliday Holiday)
        {
            this.Holiday = Holiday;
        }

        public void Clear()
        {
            WasCompletedLastFrame = false;
            IsCompleted = false;
            WasCompleted = false;
            IsDownloaded = true;
            WantsPresents = 3;
        }

        public uint Serialize(BinaryWriter PacketWriter)
        {
             PacketWriter.Write(IsCompleted);
             PacketWriter.Write(WasCompleted);
             PacketWriter.Write(IsDownloaded);
             PacketWriter.Write(WantsPresents);

             return 0;
        }

        public uint Deserialize(BinaryReader PacketReader)
        {
            IsCompleted = PacketReader.ReadBoolean();
            WasCompleted = PacketReader.ReadBoolean();
            IsDownloaded = PacketReader.ReadBoolean();
            WantsPresents = PacketReader.ReadSByte();

            return 0;
        }
    }
}
