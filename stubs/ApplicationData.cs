// Stand-in for Windows.Storage.ApplicationData (Windows only): the app's local folder is a real
// folder under the user's local app data.
using System;
using System.IO;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        public static ApplicationData Current { get; } = new ApplicationData();

        public StorageFolder LocalFolder { get; } = new StorageFolder(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), AppDomain.CurrentDomain.FriendlyName, "LocalState"));
    }

    public sealed class StorageFolder
    {
        public string Path { get; }

        internal StorageFolder(string path)
        {
            Directory.CreateDirectory(path);
            Path = path;
        }
    }
}
