// Stand-in for the console's storage devices (Microsoft.Xna.Framework.Storage of XNA 4.0). This machine has one
// device, always connected; a container is the folder <SANDTOY_SAVE or $XDG_DATA_HOME|~/.local/share + /SandToy>
// /<container name>, and its files are plain files there.
using System;
using System.IO;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Storage
{
	public class StorageDevice
	{
		static readonly StorageDevice TheDevice = new StorageDevice();

		public bool IsConnected { get { return true; } }

		/// <summary>No selector is shown: the one device is picked at once.</summary>
		public static IAsyncResult BeginShowSelector(AsyncCallback callback, object state)
		{
			return AsyncResult.Begin(TheDevice, callback, state, false);
		}

		public static StorageDevice EndShowSelector(IAsyncResult result)
		{
			return AsyncResult.End<StorageDevice>(result);
		}

		public IAsyncResult BeginOpenContainer(string displayName, AsyncCallback callback, object state)
		{
			string Root = Environment.GetEnvironmentVariable("SANDTOY_SAVE");
			if (string.IsNullOrEmpty(Root))
			{
				string Data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
				if (string.IsNullOrEmpty(Data))
					Data = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
				Root = Path.Combine(Data, "SandToy");
			}
			string Folder = Path.Combine(Root, displayName);
			Directory.CreateDirectory(Folder);
			return AsyncResult.Begin(new StorageContainer(Folder), callback, state, false);
		}

		public StorageContainer EndOpenContainer(IAsyncResult result)
		{
			return AsyncResult.End<StorageContainer>(result);
		}
	}

	public class StorageContainer : IDisposable
	{
		readonly string Folder;

		internal StorageContainer(string Folder)
		{
			this.Folder = Folder;
		}

		/// <summary>The file's path in the folder; '\' in the name separates folders as '/' does.</summary>
		string PathOf(string File)
		{
			return Path.Combine(Folder, File.Replace('\\', '/'));
		}

		public Stream OpenFile(string file, FileMode mode)
		{
			return OpenFile(file, mode, FileAccess.ReadWrite);
		}

		public Stream OpenFile(string file, FileMode mode, FileAccess access)
		{
			return File.Open(PathOf(file), mode, access);
		}

		public bool FileExists(string file)
		{
			return File.Exists(PathOf(file));
		}

		public void DeleteFile(string file)
		{
			File.Delete(PathOf(file));
		}

		/// <summary>Files are written straight to disk, so closing commits nothing more.</summary>
		public void Dispose()
		{
		}
	}
}
