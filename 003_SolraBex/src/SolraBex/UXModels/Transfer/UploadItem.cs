/*
 * Describes one upload, either a single local file taken from a file upload item or a remote
 * directory. The constructor that is used fixes Type, and the Name and PathLocal getters branch on
 * it: file uploads read the item's source path, while directory uploads have only a remote path.
 * For files, the remote path is built from the item's cloud parent directory, completion path and
 * optional modified name. GetFileStreamAsync opens the local file for reading, and it logs and
 * rethrows any access failure.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;
using SolraBex.UXModels.Transfer.Items;
using SolraBex.Utility;
using Platform.Diagnostics;
using Platform.Utility.Streams;

namespace SolraBex.UXModels.Transfer
{
    public class UploadItem
    {
        private static Logger _log = LogManager.GetLogger(typeof(UploadItem));

        #region Properties

        public FileUploadItem FileItem { get; private set; }

        /// <summary>
        /// GetFileStreamAsync does not fill this field, so after file construction it stays null
        /// until a caller assigns it.
        /// </summary>
        private Stream _fileStream;

        public Stream FileStream
        {
            get { return _fileStream; }
            set { _fileStream = value; }
        }

        private string _name = null; // use a custom name to override FileItem's default.

        public string Name
        {
            get
            {
                string name;
                if (Type == UploadType.File)
                {
                    // A null or empty custom name falls back to the source file name, so a
                    // SourcePath of docs/a.txt gives a.txt.
                    name = String.IsNullOrEmpty(_name) ? Path.GetFileName(FileItem.Item.SourcePath) : _name;
                }
                else
                {
                    // Directory uploads have no FileItem, so the name is the last segment of the
                    // remote path.
                    name = Path.GetFileName(PathRemote);
                }

                // Hack log file size - without new line it is easier to read
                if (name.Contains("\r"))
                    name = name.Replace("\r", " ");
                Require.IsNotNull(name, "Name");
                return name;
            }
            set { _name = value; }
        }

        public string PathLocal
        {
            get
            {
                string sourcePath;
                if (Type == UploadType.File)
                {
                    sourcePath = FileItem.Item.SourcePath;
                }
                else
                {
                    // no local path for directory uploads
                    sourcePath = null;                    
                }
                return sourcePath;
            }
        }

        public string PathRemote { get; private set; }

        public UploadType Type { get; private set; }

		#endregion

		#region Constructors

		/// <summary>
		/// Constructs a file upload from a file upload item.
		/// </summary>
        public UploadItem(FileUploadItem fileUploadItem)
		{
            Require.IsNotNull(fileUploadItem, ".ctor");
			// The path is worked out before any property is set; an item that lacks a parent
			// directory or a completion path yields an empty string, not null.
			string remotePath = GetRemotePathFull(fileUploadItem);
			Require.IsNotNull(remotePath, "remotePath");

            FileItem = fileUploadItem;
			PathRemote = remotePath;
            Type = UploadType.File;
            // The modified name is stored as the custom name; when it is null or empty, the Name
            // getter falls back to the source file name.
            Name = fileUploadItem.ModifiedName;
            _fileStream = null;
        }



        public UploadItem(string remoteDirectory)
		{
            Require.IsNotNull(remoteDirectory);
            // An empty directory string is taken to mean the root path supplied by
            // FileSystemUtility.
            if (remoteDirectory == string.Empty)
            {
                remoteDirectory = FileSystemUtility.GetRootPath();
            }
			PathRemote = remoteDirectory;
			// FileItem stays null here, which is why the getters must branch on Type before they
			// touch it.
			Type = UploadType.Directory;
		}

        #endregion

        #region Methods

        /// <summary>
        /// Asynchronously open a FileStream using the full path of the local file being uploaded.
        /// </summary>
        public Task<Stream> GetFileStreamAsync(CancellationToken? cancellationTokenNullable = null)
        {
            // Only file uploads have a local file; for directory uploads the method returns null
            // rather than a task.
            if (Type == UploadType.File)
            {
                try
                {
                    // Existence and readability are checked first, so that a missing or unreadable
                    // file surfaces as a specific exception that carries the path.
                    var manager = MonoMac.Foundation.NSFileManager.DefaultManager;
                    if (!manager.FileExists(PathLocal))
                    {
                        throw new FileNotFoundException("The file doesn't exist.", PathLocal);
                    }
                    if (!manager.IsReadableFile(PathLocal))
                    {
                        throw new UnauthorizedAccessException(String.Format(@"No permissions for {0}", PathLocal));
                    }
                    
                    // The stream goes back in an already completed task, so the file is opened,
                    // and any exception is thrown, during the call itself.
                    var fileStream = File.OpenRead(PathLocal);
                    // With a token, the stream is wrapped in CancellableStream; the opened stream
                    // is neither kept nor disposed here, so closing it is up to the caller.
                    if (cancellationTokenNullable != null)
                    {
                        var cancellationToken = (CancellationToken) cancellationTokenNullable;
                        return Task.FromResult((Stream)(new CancellableStream(fileStream, cancellationToken)));
                    }
                    return Task.FromResult((Stream) fileStream);
                }
                catch (FileNotFoundException ex)
                {
                    // FileNotFoundException derives from IOException, so it has to be caught
                    // before the IOException clause; both clauses log the same event with the path
                    // and rethrow the exception unchanged.
                    _log.Event(LogEvents.FileAccessError, ex, RuntimeUtility.MethodName(), PathLocal);
                    throw;
                }
                catch (IOException ex)
                {
                    _log.Event(LogEvents.FileAccessError, ex, RuntimeUtility.MethodName(), PathLocal);
                    throw;
                }
                catch (UnauthorizedAccessException ex)
                {
                    _log.Event(LogEvents.FileAccessError, ex, RuntimeUtility.MethodName(), PathLocal);
                    throw;
                }
                catch (Exception ex)
                {
                    // Any other failure is logged without the path, because the GeneralException
                    // message takes only the method name.
                    _log.Event(LogEvents.GeneralException, ex, RuntimeUtility.MethodName());
                    throw;
                }
            }
            return null;
        }

		/// <summary>
		/// Convenience function to create the full path name given an item.
		/// </summary>
        public string GetRemotePathFull(FileUploadItem item)
		{
			string fullName;
		    // Both the parent directory and the completion path are needed; without either, the
		    // result is an empty string.
		    if (item.CloudDriveParentDirectory != null && item.CompletionPath != null)
		    {
                if (!string.IsNullOrWhiteSpace(item.ModifiedName))
                {
                    // A modified name replaces the file name but keeps the folder of the
                    // completion path: parent /Cloud, completion path Docs/a.txt and modified name
                    // b.txt give /Cloud/Docs/b.txt.
                    fullName = Path.Combine(item.CloudDriveParentDirectory,
                        Path.GetDirectoryName(item.CompletionPath), item.ModifiedName);
                }
                else
                {
                    // Without a usable modified name the whole completion path is appended, so the
                    // same example gives /Cloud/Docs/a.txt.
                    fullName = Path.Combine(item.CloudDriveParentDirectory, item.CompletionPath);
                }
            }
			else
			{
				fullName = string.Empty;
			}
			return fullName;
		}

		#endregion

		#region Subclasses

        private static class LogEvents
        {
            public static readonly LogEventTemplate FileAccessError;
            public static LogEventTemplate GeneralException;

            static LogEvents()
            {
                // The message takes the method name and the file path, matching the two arguments
                // passed by the file access catch clauses.
                FileAccessError = new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "FileAccessError",
                    Message = "Method={0}, File='{1}'"
                }.Build();

                GeneralException = new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "GeneralException",
                    Message = "Method={0}"
                }.Build();
            }
        }
		#endregion
	}
}
