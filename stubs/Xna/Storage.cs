// Stand-in for XNA 3.1's Microsoft.Xna.Framework.Storage: the storage device is always connected,
// and a container is the folder SavedGames/<title> under the working directory.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Storage
{
	public class StorageDevice
	{
		internal StorageDevice()
		{
		}

		public bool IsConnected
		{
			get { return true; }
		}

		/// <summary>
		/// Makes the container's folder if it is missing.
		/// </summary>
		public StorageContainer OpenContainer(string titleName)
		{
			string path = System.IO.Path.GetFullPath(System.IO.Path.Combine("SavedGames", titleName));
			Directory.CreateDirectory(path);
			return new StorageContainer(path);
		}
	}

	public class StorageContainer : IDisposable
	{
		internal StorageContainer(string path)
		{
			Path = path;
		}

		public string Path { get; private set; }

		public void Dispose()
		{
		}
	}
}
