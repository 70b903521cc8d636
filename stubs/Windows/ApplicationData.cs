// Stand-in for the phone OS's Windows.Storage: ApplicationData (LocalSettings.Values, kept in memory
// for the life of the process, and LocalFolder, a folder under the temp folder), StorageFolder and
// StorageFile, handing on to .NET's files. Only the members the apps call.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public sealed class ApplicationData
    {
        private static readonly ApplicationData current = new ApplicationData();
        private readonly ApplicationDataContainer localSettings = new ApplicationDataContainer();
        private readonly StorageFolder localFolder = new StorageFolder(Path.Combine(Path.GetTempPath(), "LocalState-" + Process.GetCurrentProcess().ProcessName));

        public static ApplicationData Current
        {
            get { return current; }
        }

        public ApplicationDataContainer LocalSettings
        {
            get { return localSettings; }
        }

        public StorageFolder LocalFolder
        {
            get { return localFolder; }
        }
    }

    public sealed class ApplicationDataContainer
    {
        private readonly IDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public IDictionary<string, object> Values
        {
            get { return values; }
        }
    }
}

namespace Windows.Storage
{
    public enum CreationCollisionOption
    {
        GenerateUniqueName = 0,
        ReplaceExisting = 1,
        FailIfExists = 2,
        OpenIfExists = 3
    }

    public enum FileAccessMode
    {
        Read = 0,
        ReadWrite = 1
    }

    public sealed class StorageFolder
    {
        internal StorageFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        /// <summary>
        /// Only ReplaceExisting is handled: the file is created empty.
        /// </summary>
        public Task<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options)
        {
            Directory.CreateDirectory(Path);
            string path = System.IO.Path.Combine(Path, desiredName);
            File.WriteAllBytes(path, new byte[0]);
            return Task.FromResult(new StorageFile(path));
        }
    }

    public sealed class StorageFile
    {
        internal StorageFile(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return System.IO.Path.GetFileName(Path); }
        }

        /// <summary>
        /// The access mode is ignored in this stub, so the stream can always be written. In
        /// Windows.Storage, a stream opened with FileAccessMode.Read refuses writes.
        /// </summary>
        public Task<IRandomAccessStream> OpenAsync(FileAccessMode accessMode)
        {
            return Task.FromResult<IRandomAccessStream>(new FileRandomAccessStream(Path));
        }

        private sealed class FileRandomAccessStream : IRandomAccessStream
        {
            private readonly string path;

            public FileRandomAccessStream(string path)
            {
                this.path = path;
            }

            public IOutputStream GetOutputStreamAt(ulong position)
            {
                FileStream file = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                file.Position = (long)position;
                return new DotNetOutputStream(file);
            }

            /// <summary>
            /// Disposing does nothing in this stub. In Windows.Storage, disposing the random access
            /// stream releases the file it opened.
            /// </summary>
            public void Dispose()
            {
            }
        }
    }
}
