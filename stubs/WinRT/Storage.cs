// Stand-in for the Windows Runtime on Mono (net48 build only; net8 uses the real Windows SDK projections).
// Windows.Storage: files and folders are plain paths on disk; ffmpeg/ffprobe (Media.cs) read and write them
// by path.
using Windows.Foundation;
using Windows.Storage.Streams;

namespace Windows.Storage
{
    public enum FileAccessMode { Read = 0, ReadWrite = 1 }

    public enum CreationCollisionOption { ReplaceExisting = 1 }

    public interface IStorageFile
    {
        string Name { get; }
        string Path { get; }
    }

    public sealed class StorageFile : IStorageFile
    {
        private StorageFile(string path) => Path = path;

        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public static IAsyncOperation<StorageFile> GetFileFromPathAsync(string path) => Async.Run(() =>
        {
            // WinRT takes full paths only.
            if (!System.IO.Path.IsPathRooted(path)) throw new ArgumentException("The parameter is incorrect: " + path, nameof(path));
            if (!File.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
            return new StorageFile(System.IO.Path.GetFullPath(path));
        });

        public IAsyncOperation<IRandomAccessStream> OpenAsync(FileAccessMode accessMode) => Async.Run<IRandomAccessStream>(() =>
            new RandomAccessFileStream(accessMode == FileAccessMode.Read
                ? new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)
                : new FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read)));

        internal static StorageFile At(string path) => new(path);
    }

    public sealed class StorageFolder
    {
        private StorageFolder(string path) => Path = path;

        public string Name => System.IO.Path.GetFileName(Path);
        public string Path { get; }

        public static IAsyncOperation<StorageFolder> GetFolderFromPathAsync(string path) => Async.Run(() =>
        {
            if (!System.IO.Path.IsPathRooted(path)) throw new ArgumentException("The parameter is incorrect: " + path, nameof(path));
            if (!Directory.Exists(path)) throw new FileNotFoundException("The system cannot find the file specified.", path);
            return new StorageFolder(System.IO.Path.GetFullPath(path));
        });

        /// <summary>
        /// The options argument is never read, so the file is always created empty or emptied; the
        /// real WinRT StorageFolder.CreateFileAsync acts on the option given, and ReplaceExisting
        /// is the only value this stub's enum defines.
        /// </summary>
        public IAsyncOperation<StorageFile> CreateFileAsync(string desiredName, CreationCollisionOption options) => Async.Run(() =>
        {
            // ReplaceExisting: a file already there is emptied.
            var path = System.IO.Path.Combine(Path, desiredName);
            File.Create(path).Dispose();
            return StorageFile.At(path);
        });
    }
}
