// Replacement for PCLStorage (FileSystem.Current, IFolder, IFile) over System.IO, with the members the parts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PCLStorage
{
    public enum CreationCollisionOption
    {
        ReplaceExisting,
        OpenIfExists
    }

    public enum FileAccess
    {
        Read,
        ReadAndWrite
    }

    public interface IFileSystem
    {
        IFolder LocalStorage { get; }
        Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken));
        Task<IFolder> GetFolderFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IFolder
    {
        string Path { get; }
        Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken));
        Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken));
        Task<IList<IFile>> GetFilesAsync(CancellationToken cancellationToken = default(CancellationToken));
    }

    public interface IFile
    {
        string Name { get; }
        string Path { get; }
        Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default(CancellationToken));
        Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken));
        Task<string> ReadAllTextAsync();
        Task WriteAllTextAsync(string contents);
    }

    /// <summary>
    /// The machine's file system. A path that does not exist gives null rather than an exception.
    /// </summary>
    public class FileSystem : IFileSystem
    {
        public static IFileSystem Current { get; } = new FileSystem();

        public IFolder LocalStorage
        {
            get { return new FileSystemFolder(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData, System.Environment.SpecialFolderOption.Create)); }
        }

        public Task<IFile> GetFileFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IFile>(File.Exists(path) ? new FileSystemFile(path) : null);
        }

        public Task<IFolder> GetFolderFromPathAsync(string path, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IFolder>(Directory.Exists(path) ? new FileSystemFolder(path) : null);
        }
    }

    public class FileSystemFolder : IFolder
    {
        public FileSystemFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public Task<IFile> CreateFileAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = System.IO.Path.Combine(Path, desiredName);
            if (option == CreationCollisionOption.ReplaceExisting || !File.Exists(path))
            {
                File.Create(path).Dispose();
            }
            return Task.FromResult<IFile>(new FileSystemFile(path));
        }

        public Task<IFolder> CreateFolderAsync(string desiredName, CreationCollisionOption option, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = System.IO.Path.Combine(Path, desiredName);
            if (option == CreationCollisionOption.ReplaceExisting && Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }
            Directory.CreateDirectory(path);
            return Task.FromResult<IFolder>(new FileSystemFolder(path));
        }

        public Task<IList<IFile>> GetFilesAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult<IList<IFile>>(Directory.GetFiles(Path).Select(f => (IFile)new FileSystemFile(f)).ToList());
        }
    }

    public class FileSystemFile : IFile
    {
        public FileSystemFile(string path)
        {
            Path = path;
        }

        public string Name { get { return System.IO.Path.GetFileName(Path); } }
        public string Path { get; private set; }

        public Task<Stream> OpenAsync(FileAccess fileAccess, CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            Stream stream = fileAccess == FileAccess.Read
                ? new FileStream(Path, FileMode.Open, System.IO.FileAccess.Read, FileShare.ReadWrite, 4096, true)
                : new FileStream(Path, FileMode.Open, System.IO.FileAccess.ReadWrite, FileShare.Read, 4096, true);
            return Task.FromResult(stream);
        }

        public Task DeleteAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A missing file is silently ignored here, while PCLStorage throws
            // FileNotFoundException.
            File.Delete(Path);
            return Task.CompletedTask;
        }

        public Task<string> ReadAllTextAsync()
        {
            return File.ReadAllTextAsync(Path, Encoding.UTF8);
        }

        public Task WriteAllTextAsync(string contents)
        {
            return File.WriteAllTextAsync(Path, contents, new UTF8Encoding(false));
        }
    }
}
