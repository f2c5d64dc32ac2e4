/*
 * Holds the metadata for one level file belonging to a profile: names, size, hash, stage, download
 * and completion state, and share permissions. It also holds a cached preview texture. Preview and
 * image paths come from swapping the ".st" extension. Serialize and Deserialize use a versioned
 * record whose last fields depend on two static flags: RemotlySaving, which
 * AllProfiles.SendProfile sets, and AllProfiles.SerializePermissions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using Microsoft.Xna.Framework.Storage;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
namespace SandToy
{
    public class LevelInfo
    {
        public PlayerProfile Owner;
        public String Name = "";
        public String FileName = "";
        public Texture2D Thumbnail;
        public List<string> Individuals = new List<string>();
        public UInt32 Size;
        public UInt32 Hash;
        public byte Stage;
        public bool PreviewDownloaded;
        public bool IsDownloaded;
        public bool IsCompleted;
        public bool WantPreview;
        public bool WantDownload;
        public bool IsDownloading;
        public bool ErrorDownloading;
        public int DownloadPercent;
        private bool ShareWithFriends = false;
        private bool ShareWithEveryone = false;
        /// <summary>
        /// Loads the ".jpg" preview from the owner's folder once and caches it in Thumbnail.
        /// PreviewDownloaded is set only when a texture exists. Replace changes every ".st" in the
        /// name, not just the extension.
        /// </summary>
        public Texture2D GetPreview()
        {
            String Path = Owner.GetPath();
            if (Thumbnail == null) Thumbnail = XULHolidayLevel.LoadPreview(Path + FileName.Replace(".st", ".jpg"),null);
            if (Thumbnail == null) return null;
            PreviewDownloaded = true;
            return Thumbnail;
        }
        public String GetPreviewFileName()
        {
            return FileName.Replace(".st", ".jpg");
        }
        /// <summary>
        /// Two levels match when name, file name, size and hash all agree. Null on either side
        /// gives false, even when both are null.
        /// </summary>
        public static bool Equals( LevelInfo LI1, LevelInfo LI2)
        {
            if (ReferenceEquals(LI1, null) || ReferenceEquals(LI2, null)) return false;
            return LI1.Name == LI2.Name && LI1.FileName == LI2.FileName && LI1.Size == LI2.Size && LI1.Hash == LI2.Hash;
        }
        /// <summary>
        /// Deletes the level file and its ".png" and ".jpg" images through storage, then resets the
        /// local download and completion flags.
        /// </summary>
        public void Delete()
        {
            XULGame.Storage.Delete(Owner.GetPath() + FileName);
            String P1 = Owner.GetPath() + FileName.Replace(".st", ".png");
            XULGame.Storage.Delete(P1);
            P1 = P1.Replace(".png", ".jpg");
            XULGame.Storage.Delete(P1);
            PreviewDownloaded = false;
            IsCompleted = false;
            IsDownloaded = false;
            IsDownloading = false;
            WantDownload = false;
        }
        public static bool RemotlySaving = false;
        /// <summary>
        /// Writes version 2. When RemotlySaving is set, the local flags and the permission block
        /// are replaced by false values and a zero individuals count with the same layout, so a
        /// receiver never gets this machine's state or sharing list. The individuals count is
        /// written as a byte.
        /// </summary>
        public void Serialize(BinaryWriter Writer)
        {
            Byte FileVersion = 0x02;
            Writer.Write(FileVersion);
            Writer.Write(Name);
            Writer.Write(FileName);
            Writer.Write(Size);
            Writer.Write(Hash);
            Writer.Write(Stage);
            if (RemotlySaving)
            {
                bool F = false;
                Writer.Write(F);
                Writer.Write(F);
                Writer.Write(F);
                byte C = 0;
                Writer.Write(C);
                Writer.Write(F);
                Writer.Write(F);
                return;
            }
            Writer.Write(PreviewDownloaded);
            Writer.Write(IsDownloaded);
            Writer.Write(IsCompleted);
            if (AllProfiles.SerializePermissions)
            {
                byte ILen = (byte)Individuals.Count();
                Writer.Write(ILen);
                foreach (String L in Individuals) Writer.Write(L);
                Writer.Write(ShareWithFriends);
                Writer.Write(ShareWithEveryone);
            }
        }
        /// <summary>
        /// Versions above 2 throw. Version 0 records have no local flags, so those fields keep
        /// their current values. The permission block is read only when SerializePermissions is
        /// set, and Individuals is cleared before it is refilled.
        /// </summary>
        public void Deserialize(BinaryReader Reader)
        {
            Byte FileVersion = 0x00;
            FileVersion = Reader.ReadByte();
            if (FileVersion > 2) throw new System.Exception();//File version not recognized
            Name = Reader.ReadString();
            FileName = Reader.ReadString();
            Size = Reader.ReadUInt32();
            Hash = Reader.ReadUInt32();
            Stage = Reader.ReadByte();
            if (FileVersion > 0)
            {
                PreviewDownloaded = Reader.ReadBoolean();
                IsDownloaded = Reader.ReadBoolean();
                IsCompleted = Reader.ReadBoolean();
            }
            if (AllProfiles.SerializePermissions)
            {
                byte ILen = Reader.ReadByte();
                Individuals.Clear();
                for (int i = 0; i < ILen; i++) Individuals.Add(Reader.ReadString());
                ShareWithFriends = Reader.ReadBoolean();
                ShareWithEveryone = Reader.ReadBoolean();
            }
        }
    }
}
