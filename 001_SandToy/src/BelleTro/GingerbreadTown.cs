/*
 * Holds one town's saved state and writes it to, or reads it from, a binary stream in a fixed
 * order: version byte, town name, play-time ticks, avatar map position, street count, then each
 * street's data. Deserialize must read in exactly the order Serialize writes, and both return 0 on
 * success.
 */
using System;
using System.Linq;

//
// Gingerbread holiday - town class
//

using System.IO;
using Microsoft.Xna.Framework;
using PolyLibNetwork;

namespace BelleTro
{
    public class GingerbreadTown
    {
        // Instance variables
        public String TownName = "";
        // TownName is reassigned, so its readers and writers lock this object instead.
        public object TownNameLock = new object();
        public Vector2 AvatarMapPosition = new Vector2(400, 420);
        public Vector2 LastMapPosition = new Vector2(400, 420);
        public StreetInfo[] Streets = new StreetInfo[20];
        public TimeSpan TotalPlayTime = new TimeSpan();
        public int ActivePlayers = 0;
        public Vector2 LastPosition = new Vector2();
        public int CurrentTown = -1;
        public int CurrentStreet = 0;
        public bool IsNewTown = false;

        public uint Serialize(BinaryWriter PacketWriter)
        {
            // Version 0 is the only layout Deserialize accepts; a higher byte makes it return 1.
            byte Version = 0;
            PacketWriter.Write(Version);

            lock(TownNameLock)
            {
                PacketWriter.Write(TownName);
            }
            PacketWriter.Write(TotalPlayTime.Ticks);
            NetworkSync.SerializeVector2(ref AvatarMapPosition, PacketWriter);
            // Count() on the array yields its length, 20 unless Streets is replaced.
            int StreetsCount = Streets.Count();

            PacketWriter.Write(StreetsCount);

            foreach (StreetInfo Street in Streets)
            {
                Street.Serialize(PacketWriter);
            }

            return (0); //success!
        }

        public uint Deserialize(BinaryReader PacketReader)
        {
            byte Version = PacketReader.ReadByte();
            if (Version > 0)
            {
                //Unhandled Version
                return (1);
            }

            lock(TownNameLock)
            {
                TownName = PacketReader.ReadString();

            }

            
            TotalPlayTime = TimeSpan.FromTicks(PacketReader.ReadInt64());
            NetworkSync.DeserializeVector2(ref AvatarMapPosition, PacketReader);

            // Starts the last map position equal to the loaded one.
            LastMapPosition = AvatarMapPosition;

            int StreetCount = PacketReader.ReadInt32();
            // Name, play time and position are already overwritten here, so a rejected count
            // leaves the town partly loaded.
            if (StreetCount != Streets.Count())
            {
                //Invalid Streets count, bad data
                return (1);
            }

            // Each existing StreetInfo fills itself in place, in the same array order Serialize
            // used.
            foreach (StreetInfo Street in Streets)
            {
                Street.Deserialize(PacketReader);
            }


            return (0); //success!
        }


    }




}
