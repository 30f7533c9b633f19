// Stand-in for the phone's isolated storage (System.IO.IsolatedStorage as the phone has it): one
// folder per app, PhoneHost.StorageFolder, that the host can point elsewhere; both \ and /
// separate, and GetFileNames/GetDirectoryNames return bare names, as on the phone. The
// application settings are kept in memory for the running app, per folder.
using System.Collections.Generic;
using System.Linq;

namespace System.IO.IsolatedStorage
{
    public sealed class IsolatedStorageFile : IDisposable
    {
        private readonly string root;

        private IsolatedStorageFile(string root)
        {
            this.root = root;
            Directory.CreateDirectory(root);
        }

        public static IsolatedStorageFile GetUserStoreForApplication()
        {
            return new IsolatedStorageFile(Microsoft.Phone.PhoneHost.StorageFolder);
        }

        private string Full(string path)
        {
            return Path.Combine(root, path.Replace('\\', '/').TrimStart('/'));
        }

        /// <summary>
        /// Free space on the host's drive here, not what is left of the store's quota as on the
        /// phone.
        /// </summary>
        public long AvailableFreeSpace { get { return new DriveInfo(root).AvailableFreeSpace; } }

        public bool DirectoryExists(string path) { return Directory.Exists(Full(path)); }

        public bool FileExists(string path) { return File.Exists(Full(path)); }

        public void CreateDirectory(string dir) { Directory.CreateDirectory(Full(dir)); }

        public void DeleteFile(string file) { File.Delete(Full(file)); }

        public void DeleteDirectory(string dir) { Directory.Delete(Full(dir)); }

        public string[] GetFileNames(string searchPattern)
        {
            string full = Full(searchPattern);
            return Directory.GetFiles(Path.GetDirectoryName(full), Path.GetFileName(full)).Select(Path.GetFileName).ToArray();
        }

        public string[] GetDirectoryNames(string searchPattern)
        {
            string full = Full(searchPattern);
            return Directory.GetDirectories(Path.GetDirectoryName(full), Path.GetFileName(full)).Select(Path.GetFileName).ToArray();
        }

        public IsolatedStorageFileStream OpenFile(string path, FileMode mode)
        {
            return new IsolatedStorageFileStream(Full(path), mode);
        }

        public void Dispose() { }
    }

    public class IsolatedStorageFileStream : FileStream
    {
        internal IsolatedStorageFileStream(string path, FileMode mode)
            : base(path, mode, mode == FileMode.Open ? FileAccess.Read : FileAccess.ReadWrite, FileShare.ReadWrite)
        {
        }
    }

    public sealed class IsolatedStorageSettings
    {
        private static readonly Dictionary<string, IsolatedStorageSettings> byFolder = new Dictionary<string, IsolatedStorageSettings>();
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static IsolatedStorageSettings ApplicationSettings
        {
            get
            {
                lock (byFolder)
                {
                    IsolatedStorageSettings settings;
                    if (!byFolder.TryGetValue(Microsoft.Phone.PhoneHost.StorageFolder, out settings))
                        byFolder[Microsoft.Phone.PhoneHost.StorageFolder] = settings = new IsolatedStorageSettings();
                    return settings;
                }
            }
        }

        public bool Contains(string key)
        {
            lock (values)
                return values.ContainsKey(key);
        }

        public object this[string key]
        {
            get { lock (values) return values[key]; }
            set { lock (values) values[key] = value; }
        }
    }
}
