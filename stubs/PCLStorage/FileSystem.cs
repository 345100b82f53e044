// Stand-in for PCLStorage as this app calls it: files of the local file system by path.
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum FileAccess
    {
        Read,
        ReadAndWrite
    }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IFileSystem
    {
        Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken));
    }

    public static class FileSystem
    {
        public static IFileSystem Current { get; } = new LocalFileSystem();

        class LocalFileSystem : IFileSystem
        {
            /// <summary>
            /// Null when no file is at the path.
            /// </summary>
            public Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken)
            {
                return Task.FromResult<IFile>(File.Exists(path) ? new LocalFile(path) : null);
            }
        }

        class LocalFile : IFile
        {
            public LocalFile(string path)
            {
                Path = path;
            }

            public string Name
            {
                get { return System.IO.Path.GetFileName(Path); }
            }

            public string Path { get; private set; }

            public Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken)
            {
                Stream stream = fileAccess == FileAccess.Read ? File.OpenRead(Path) : File.Open(Path, FileMode.Open, System.IO.FileAccess.ReadWrite);
                return Task.FromResult(stream);
            }
        }
    }
}
