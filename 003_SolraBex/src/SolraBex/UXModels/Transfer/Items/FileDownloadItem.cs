using System;
using System.Collections.Generic;
using System.IO;
using Environment = Platform.Environment;
using Platform.Diagnostics;
using Platform.Utility.Streams;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;
using SolraBex.ViewModels.Transfer;
using System.Reactive.Linq;
using System.Reactive.Disposables;
using Amazon.Auth.Map;
using System.Runtime.InteropServices;
using System.Threading;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace SolraBex.UXModels.Transfer.Items
{
    public class FileDownloadItem : TransferItem
    {
        #region Constructors

        /// <summary>
        /// The node's path below the drive's root is the file's path below destinationPath,
        /// shortened when it passes the file system's limit.
        /// </summary>
        public FileDownloadItem(CDSNode node, string destinationPath, string path, CDSStorageService service, CancellationToken? transferCancellationTokenNullable)
            : base(new QueueFile(path, node.Size), string.Empty, destinationPath, path, transferCancellationTokenNullable)
        {
            _node = node;
            _service = Require.IsNotNull(service, () => service);
            TruncatePath();
        }

        #endregion

        #region Public properties

        public string TemporaryFileDownloadPath
        {
            get
            {
                // The temporary path is chosen once and reused for the item's lifetime. Writing,
                // hashing, moving and cleanup all refer to the same file.
                if (string.IsNullOrWhiteSpace(_temporaryFileDownloadPath))
                {
                    _temporaryFileDownloadPath = FileSystemUtility.GetTemporaryFileDownloadPath();
                }
                return _temporaryFileDownloadPath;

            }
        }

        public long TransferPosition 
        { 
            get
            {
                // Read atomically, as the copy thread writes it, so a 64-bit value is never torn.
                return Interlocked.Read(ref _transferPosition);
            }
        }

        #endregion

        #region Methods

        public void CreateFolder(string path)
        {
            // The lock is static, so every item shares it. Two downloads into the same new folder
            // cannot race to create it.
            lock (_folderCreationLock)
            {
                // The existence check is repeated inside the lock. A folder created by another
                // item while this one waited is accepted without error.
                if (FileSystemUtility.DirectoryExists(path))
                {
                    return;
                }

                // check for files names that are invalid in Windows.
                // https://msdn.microsoft.com/en-us/library/windows/desktop/aa363647(v=vs.85).aspx
                var fileName = Path.GetFileName(path).ToUpperInvariant();
                if (Environment.InvalidFileNames.Contains(fileName))
                {
                    _log.Event(LogEvents.FolderCreateFailed, path);
                    TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.InvalidPath, path, TransferType.Downloading));
                    throw new BadFolderException(path);
                }

                try
                {
                    // A folder is created only under an existing LocalParentDirectory. Otherwise
                    // the item fails with InvalidPath, not by building a whole new tree.
                    if (FileSystemUtility.DirectoryExists(LocalParentDirectory))
                    {
                        Directory.CreateDirectory(path);
                        _log.Event(LogEvents.FolderCreateCompleted, path);
                    }
                    else
                    {
                        _log.Event(LogEvents.FolderCreateFailed, path);
                        TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.InvalidPath, path, TransferType.Downloading));
                        throw new BadFolderException(path);
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    _log.Event(LogEvents.FolderCreateFailed, ex, path);
                    TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.FolderPermissionViolation, path, TransferType.Downloading));
                    throw new BadFolderException(path);
                }
                catch (IOException ex)
                {
                    _log.Event(LogEvents.FolderCreateFailed, ex, path);
                    TransferViewModel.OnTransferErrorOccurred(new TransferError(TransferErrorState.UnknownError, path, TransferType.Downloading));
                    throw new BadFolderException(path);
                }
            }
        }


        public async Task<Stream> GetLocalStreamAsync(string remoteMD5String, CancellationToken opToken)
        {
            // Either the item token or the operation token cancels the linked token. The source is
            // kept in a field so Dispose can release it.
            _linkedCancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(ItemCancellationToken, opToken);
            var cancellationToken = _linkedCancellationTokenSource.Token;
            var folder = Path.GetDirectoryName(LocalPath);

            if (!FileSystemUtility.DirectoryExists(folder))
            {
                // A throw from CreateFolder is captured by the task and the continuation does not run.
                CreateFolder(folder);
            }

            // If the local hash cannot be computed, GetLocalMD5String returns null. Neither
            // exception is thrown then, and the download goes on into the temporary file.
            if (FileSystemUtility.FileExists(LocalPath))
            {
                string localMD5String = await GetLocalMD5String(LocalPath);
                if (localMD5String != null)
                {
                    // Equal hashes mean the content is already in place. The FileExistsException
                    // becomes a Skipped state, not an error.
                    if (localMD5String == remoteMD5String)
                    {
                        throw new FileExistsException(LocalPath);
                    }

                    // A different hash means local content would be replaced. The
                    // FileConflictException becomes a Conflict state, and the existing file is
                    // left untouched.
                    throw new FileConflictException(LocalPath);
                }
            }

            // Track the TransferPosition as the stream reports its position.
            var stream = new PositionReportingStream(File.OpenWrite(TemporaryFileDownloadPath));
            // Progress callbacks arrive on the copy thread while TransferPosition is read
            // elsewhere. Interlocked.Exchange makes the 64-bit write atomic, so a reader never
            // sees a torn value.
            stream.Subscribe(bytesTransferred => Interlocked.Exchange(ref _transferPosition, bytesTransferred), ex => _log.Event(LogEvents.TransferPositionPropertyException, ex));
            // Writes stop once ItemCancellationToken is cancelled, even though the file stream was
            // opened under the linked token.
            return _localStream = new CancellableStream(stream, ItemCancellationToken);
        }

        /// <summary>
        /// Transfers the item.
        /// </summary>
        /// <returns>An IObservable that marshals the progress of the transfer on a per item basis, and the completion.</returns>
        public override IObservable<long> Transfer(INetworkDetector networkDetector)
        {
            NetworkDetector = networkDetector;            
            // This resets the position so remaining-byte arithmetic starts from zero for this run.
            _transferPosition = 0;
            

            // Do not preform the download if we are already canceled or completed.
            if (State != FileState.WaitingToTransfer)
            {
                // Something bad has gone wrong.  The view model should not set the state more than once.
                return Observable.Throw<long>(new InvalidOperationException("Transfer already started!"));
            }

            if (ItemCancellationToken.IsCancellationRequested)
            {
                // Setting the state here supports a special case where a user has cancelled the whole transfer in the window
                // and the cancelation has been called.  In this case, we need to unwrap our exception a little bit to expose 
                // the TargetInvocation and the Cdssdk exceptions.
                // It would be nice if the AWSSDK did not swallow the operation canceled exception...
                if (GlobalCancellationToken != null)
                {
                    if (GlobalCancellationToken.Value.IsCancellationRequested)
                    {
                        State = FileState.Canceled;
                        // A global cancellation ends the sequence with no bytes reported and a
                        // Canceled state.
                        return Observable.Empty<long>();
                    }
                }

                State = FileState.Error;
                // A cancelled item that was not globally cancelled is an Error. It reports its
                // full size so aggregate progress still completes.
                return Observable.Return<long>(Item.Size);
            }

            State = FileState.Transferring;

            var fileName = Path.GetFileNameWithoutExtension(Item.SourcePath).ToUpperInvariant();
            // The check compares the upper-cased name without its extension against the
            // reserved-name list, so differences in case or extension do not avoid it.
            if (Environment.InvalidFileNames.Contains(fileName))
            {
                State = FileState.Error;
                ErrorState = TransferErrorState.InvalidPath;
                // An invalid name never starts a request. The full size is reported so totals
                // remain consistent.
                return Observable.Return<long>(Item.Size);
            }

            // Not a skip, the file may not have started downloading due to the transfer communication game.   Use the 
            // full size.
            // Create an observable sequence that will marshall the progress of the download attempt
            return Observable.Create<long>(obs =>
            {
                // Ensure that we can marshal the TransferPosition from the worker
                _observer = obs;
                _reportedPosition = 0;

                // If there was a previously canceled transfer, make sure the resources are cleaned up.
                if (_transfer != null)
                {
                    // A repeated subscription would otherwise leave the earlier download and its
                    // temporary file alive.
                    _transfer.Dispose();
                }

                // Handle cancelling the transfer
                NetworkDetector.AvailabilityChanged += NetworkDisconnectionEvent;
                // The frozen-progress timer and the network handler are attached here. Every
                // terminal path detaches them again, so events do not reach a finished item.
                TransferItemFrozenProgressTimer.Start();
                TransferItemFrozenProgressTimer.IntervalElapsed += FrozenProgressEvent;

                // Retry the request.
                // The Do statement logs the start of the download.
                var downloadStream = CDSObservableHelpers.RetryCDSRequest<Stream>(Observable.FromAsync<CDSResponse<Stream>>(nopCancellationToken => _service.DownloadFileAsync(_node, ItemCancellationToken)), 2)
                                        .Do(nopParam => _log.Event(LogEvents.DownloadStarted, LocalPath))
                                                .SelectMany(stream =>
                                                    Observable.Using(() => stream,
                                                    _ => Observable.Using(nopCancellationToken => {
                                                        // Open the local file stream for writing
                                                        // GetLocalStreamAsync does the CreateFolder action as well as the hash comparison.
                                                        return GetLocalStreamAsync(_node.MD5, ItemCancellationToken);
                                                    },
                                                    (fileStream, nopCancellationToken) => Task.Run<IObservable<long>>(() =>
                                                    {
                                                        var progress = stream.NetworkCopyToObservable(fileStream);
                                                        return progress;
                                                    }))));
                // Marshall the results of the observable to the parent observable
                var subscription = downloadStream.Subscribe(
                    total =>
                    {
                        // Witness progress and rest the frozen progress timer
                        TransferItemFrozenProgressTimer.Reset();
                        // Each progress value resets the frozen timer. Only a real stall lets it
                        // elapse and interrupt the transfer.
                        // The copy tells how far it has come; the queue sums what each item
                        // reports, so only the bytes new since the last value are passed on.
                        obs.OnNext(total - Interlocked.Exchange(ref _reportedPosition, total));
                    },
                    ex =>
                    {
                        // Kill the Frozen and Network Interruption timers
                        TransferItemFrozenProgressTimer.Stop();
                        TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                        NetworkDetector.AvailabilityChanged -= NetworkDisconnectionEvent;
                        // Task-based steps wrap failures in AggregateException. Unwrapping first
                        // lets the type checks below match the real cause.
                        while (ex is AggregateException)
                        {
                            ex = ex.InnerException;
                        }

                        // Handle the exception.
                        var hResult = (uint)ex.HResult;

                        if (ex is BadFolderException)
                        {
                            _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hResult);
                            State = FileState.Error;
                            ErrorState = TransferErrorState.ParentDoesNotExist;
                            // Every terminal branch emits the bytes not yet reported, so the
                            // totals for an item still add up to Item.Size. For example, with a
                            // size of 1000 and a position of 400, this emits 600 before
                            // completing.
                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnCompleted();
                        }
                        else if (ex is FileConflictException)
                        {
                            _log.Event(LogEvents.DownloadFileConflict, LocalPath);
                            State = FileState.Conflict;
                            ErrorState = TransferErrorState.ObjectConflict;
                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnCompleted();
                        }
                        else if (ex is FileExistsException)
                        {
                            _log.Event(LogEvents.DownloadFileExists, LocalPath);
                            State = FileState.Skipped;
                            ErrorState = TransferErrorState.None;
                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnCompleted();
                        }
                        else if (ex is OperationCanceledException)
                        {
                            // Unwrap our exception a little bit to expose 
                            // the TargetInvocation and the Cdssdk exceptions.  
                            // It would be nice if the AWSSDK did not swallow the operation canceled exception...
                            if (GlobalCancellationToken != null)
                            {
                                if (GlobalCancellationToken.Value.IsCancellationRequested)
                                {
                                    State = FileState.Canceled;
                                    obs.OnNext(Item.Size - TransferPosition);
                                    obs.OnCompleted();
                                    return;
                                }
                            }

                            // No state assignment here as ItemCancellationToken was likely caught 
                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnCompleted();
                        }
                       else if (ex is IOException)
                        {
                            _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hResult);
                            //  In case of low disk space or an explicit disk full IO exception, cancel the transfer and mark as error.
                            if (hResult == HResultDiskFull || hResult == HResultHandleDiskFull)
                            {
                                State = FileState.Error;
                                ErrorState = TransferErrorState.OutOfStorage;
                            }
                            else if (hResult == HResultFileNameTooLong)
                            {
                                // The file name or path is too long.
                                State = FileState.Error;
                                ErrorState = TransferErrorState.PathTooLong;
                            }
                            else if(hResult == HResultSharingViolation)
                            {
                                State = FileState.Error;
                                ErrorState = TransferErrorState.FileInUse;
                            }
                            else if (hResult == HResultIOError)
                            {
                                // The innermost exception is passed on so the subscriber sees the
                                // underlying cause.
                                while (ex.InnerException != null)
                                {
                                    ex = ex.InnerException;
                                }

                                // Report the progress of the task partially complete so it can be restarted.
                                // Use -1 * the the position to remove the file from the files processed list.
                                obs.OnNext(-1 * TransferPosition);
                                obs.OnError(ex);
                                return;
                            }

                            // Witness the remaining bytes and mark this as completed or error.
                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnCompleted();
                        }
                        else if (ex is  UnauthorizedAccessException)
                        {
                            _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hResult);
                            State = FileState.Error;
                            ErrorState = TransferErrorState.FilePermissionViolation;
                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnCompleted();
                        }
                        else if (ex is ObjectDisposedException || ex is WebException)
                        {
                            // This clause is derived from test results during disconnection.  Looks like ObjectDisposedException
                            // came through while the computer was disconnecting.
                            _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hResult);
                            State = FileState.Error;
                            ErrorState = TransferErrorState.NetworkError;
                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnCompleted();
                        }
                        else
                        {
                            _log.Event(LogEvents.DownloadFailed, ex, LocalPath, hResult);
                            // Unknown error, witness the remaining bytes and pass the error on.
                            obs.OnNext(Item.Size - TransferPosition);
                            obs.OnError(ex);
                        }
                    },
                    async () =>
                    {
                        // The copy completes before its streams are closed; the temporary file
                        // is closed here so that it can be hashed and moved.
                        _localStream.Dispose();
                        TransferItemFrozenProgressTimer.Stop();
                        TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                        NetworkDetector.AvailabilityChanged -= NetworkDisconnectionEvent;
                        _log.Event(LogEvents.DownloadCompleted, LocalPath);
                        FileSystemUtility.ChangeFileDateTimes(TemporaryFileDownloadPath, _node.CreatedDate, _node.ModifiedDate);

                        // The temporary file is hashed after the copy finishes. Only a match with
                        // the remote MD5 moves it into place; anything else is marked
                        // FileIncomplete.
                        var fileHash = await GetLocalMD5String(TemporaryFileDownloadPath);
                        if(fileHash == _node.MD5)
                        {
                            try
                            {
                                FileSystemUtility.MoveFile(TemporaryFileDownloadPath, LocalPath);
                                State = FileState.Completed;
                                ErrorState = TransferErrorState.None;
                            }
                            catch (Exception ex)
                            {
                                State = FileState.Error;
                                ErrorState = TransferErrorState.FileIncomplete;
                                _log.Event(LogEvents.MoveFromTemporaryLocationFailed, ex, TemporaryFileDownloadPath, LocalPath);
                            }
                        }
                        else
                        {
                            State = FileState.Error;
                            ErrorState = TransferErrorState.FileIncomplete;
                        }

                        obs.OnCompleted();
                    });

                // Dispose of all resources
                var cleanup = System.Reactive.Disposables.Disposable.Create(() =>
                {
                    try
                    {
                        // Release the temporary file.
                        FileSystemUtility.DeleteFile(TemporaryFileDownloadPath);
                    }
                    catch (Exception ex)
                    {
                        _log.Event(LogEvents.CleanupFromTemporaryLocationFailed, ex, TemporaryFileDownloadPath, LocalPath);
                    }
                });
                // Disposing the transfer ends the subscription and also deletes the temporary
                // file. This runs after a successful move as well, and after errors or
                // cancellation.
                _transfer = new CompositeDisposable(subscription, cleanup);
                return _transfer;
            });
        }

        /// <summary>
        /// The transfer subscription and the linked token source are released only on the first
        /// call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (_transfer != null)
                {
                    // Cancel the transfer.
                    _transfer.Dispose();
                }

                if (_linkedCancellationTokenSource != null)
                {
                    _linkedCancellationTokenSource.Dispose();
                }
            }

            // The timer and network cleanup runs on every call. Setting the fields to null makes
            // repeated calls do nothing.
            if (TransferItemFrozenProgressTimer != null)
            {
                TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                TransferItemFrozenProgressTimer.Dispose();
                TransferItemFrozenProgressTimer = null;
            }

            if (NetworkDetector != null)
            {
                NetworkDetector.AvailabilityChanged -= NetworkDisconnectionEvent;
                NetworkDetector = null;
            }

            base.Dispose(disposing);
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Gets the MD5 checksum from a local file path.
        /// </summary>
        /// <param name="path">Path to the file.</param>
        /// <returns>The md5 checksum, or null if it could not be computed.</returns>
        private async Task<string> GetLocalMD5String(string path)
        {
            // Any failure, including cancellation of ItemCancellationToken during hashing, is
            // logged and yields null instead of throwing.
            try
            {
                if (FileSystemUtility.FileExists(path))
                {
                    using (Stream stream = System.IO.File.OpenRead(path))
                    {
                        _MD5 = await Platform.Utility.MD5.ComputeMD5Async(stream, ItemCancellationToken);
                        return Platform.Utility.MD5.GetMD5String(_MD5);
                    }
                }
            }
            catch(Exception ex)
            {
                _log.Event(LogEvents.MD5Failed, ex, Item.SourcePath);
            }

            // Null means the file is missing or unreadable. Callers must treat null as "no hash",
            // never as a mismatch.
            return null;
        }

        /// <summary>
        /// This handler fires when no progress arrives within the timer interval. It interrupts the
        /// transfer and records a NetworkError.
        /// </summary>
        private void FrozenProgressEvent(object sender, EventArgs args)
        {
            _log.Event(LogEvents.DownloadCanceledDueToFrozenProgress, Item.SourcePath);
            InterruptTransfer();
            State = FileState.Error;
            ErrorState = TransferErrorState.NetworkError;
        }

        /// <summary>
        /// Any availability change interrupts the transfer, and the item is marked as a
        /// NetworkError.
        /// </summary>
        private void NetworkDisconnectionEvent(object sender, NetworkChangedEventArgs args)
        {
            // Cancel the transfer since we are disconnected.
            _log.Event(LogEvents.DownloadCanceledDueToNetwork, Item.SourcePath);
            InterruptTransfer();
            State = FileState.Error;
            ErrorState = TransferErrorState.NetworkError;
        }


        private void TruncatePath()
        {
            // Now that we are a flat list, the path can be truncated with a greater assurance.
            // Check to see if we exceed the path limit.
            var pathLength = LocalPath.Length;
            // A path strictly shorter than the limit needs no truncation.
            if (pathLength < Environment.OsFilePathLimit)
            {
                return;
            }

            // Verify our path doesn't violate directory names or file paths.
            var parentDirLength = LocalParentDirectory.Length;
            if (parentDirLength > Environment.OsFilePathLimit)
            {
                _log.Event(LogEvents.PathTooLong, LocalPath);
                return;
            }

            // The extra one accounts for the separator after the parent directory.
            parentDirLength = parentDirLength + 1;

            // Chop off a bit more in case the name is exceptionally long.
            var cloudDrivePrefix = CloudDrivePath.Length - Path.GetFileName(CloudDrivePath).Length;
            // The prefix is the part of CloudDrivePath before its file name. Together with the
            // parent directory, it must fit within the directory-name limit.
            var directoryLength = cloudDrivePrefix + parentDirLength;
            // If we exceed the longest directory name, we are still in trouble.  In this case, we should attempt to truncate the orinal file name to fit.
            // but we will bail until it becomes an issue.
            if (directoryLength > Environment.OsDirNameLimit)
            {
                _log.Event(LogEvents.PathTooLong, LocalPath);
                return;
            }
            var cloudDrivePrefixString = CloudDrivePath.Substring(0, cloudDrivePrefix);

            var fileName = Path.GetFileNameWithoutExtension(CloudDrivePath);
            var extension = Path.GetExtension(CloudDrivePath);

            // If we have file name is really short ( < [MinOriginFileNameLength] total characters) we should bail and log an event.
            if(fileName.Length <= MinOriginFileNameLength)
            {
                _log.Event(LogEvents.PathTooLong, LocalPath);
                return;
            }

            var paddedParentDirectory = Path.Combine(LocalParentDirectory, cloudDrivePrefixString);
            int dirLength = 1;
            // If the combined directory already ends in a slash, no extra separator is counted.
            if (paddedParentDirectory.EndsWith('/'.ToString()))
            {
                dirLength = 0;
            }

            // Set aside room for the "~" delimiter + 6 characters of the hash string.
            var fileNameLength = Environment.OsFilePathLimit - (paddedParentDirectory.Length + dirLength + MaxTruncatePrefixLength + extension.Length);

            if (fileNameLength <= 0 || fileNameLength < MinOriginFileNameLength)
            {
                _log.Event(LogEvents.PathTooLong, LocalPath);
                return;
            }

            // (1) Use a hash of the cloud drive path to avoid silent overwrites in case of conflicting file names.
            var pathBytes = Encoding.UTF8.GetBytes(CloudDrivePath);
            var hashBytes = Platform.Utility.MD5.ComputeMD5(pathBytes);
            var hashString = Platform.Utility.MD5.GetMD5String(hashBytes);
            // Remove keeps only the first fileNameLength characters of the name.
            fileName = fileName.Remove(fileNameLength);

            // (2) Append the delimiter and the start of the hash to the shortened file name.
            fileName = fileName + "~" + hashString.Substring(0, MaxTruncateHashLength);

            var truncatedPath = Path.Combine(cloudDrivePrefixString, fileName) + extension;

            // After all this is said and done, truncation was succesful.
            CompletionPath = PathUtilityCore.PathSubtract(truncatedPath, CloudDriveParentDirectory);
            _log.Event(LogEvents.FilePathRenamed, LocalPath);
            
        }


        #endregion
        // Lock used for more than one thread trying to create the same folder
        private static readonly object _folderCreationLock = new object();
        private const int MaxTruncateHashLength = 6;
        /// <summary>
        /// This value must equal one delimiter character plus MaxTruncateHashLength, or the
        /// truncated path overshoots or undershoots the limit.
        /// </summary>
        private const int MaxTruncatePrefixLength = 7;
        private const int MinOriginFileNameLength = 8;

        // HRESULT values of IO exceptions
        private const uint HResultDiskFull = 0x80070070;
        private const uint HResultHandleDiskFull = 0x80070027;
        private const uint HResultFileNameTooLong = 0x800700CE;
        private const uint HResultSharingViolation = 0x80070020;
        private const uint HResultIOError = 0x80131620;

        // Log
        private static Logger _log = LogManager.GetLogger(typeof(FileDownloadItem));

        // Cancelation tokens
        private CancellationTokenSource _linkedCancellationTokenSource;

        // The temporary path is where the file is written to and subsequently moved to once the MD5 hash is verified.
        private string _temporaryFileDownloadPath;

        // The last position reported by the local file stream.
        private long _transferPosition;

        // The last position the copy reported, and the stream it writes the temporary file with.
        private long _reportedPosition;
        private Stream _localStream;

        // The md5 hash computed on the downloaded file.
        private byte[] _MD5;

        // State
        private readonly CDSStorageService _service;
        // Listeners
        private IObserver<long> _observer;
        // A reference to the CDS node.
        private CDSNode _node;
        // A subscription to the transfer
        private IDisposable _transfer;

        private static class LogEvents
        {
            public static LogEventTemplate CleanupFromTemporaryLocationFailed;
            public static LogEventTemplate DownloadCanceledDueToFrozenProgress;
            public static LogEventTemplate DownloadCanceledDueToNetwork;
            public static LogEventTemplate DownloadCompleted;
            public static LogEventTemplate DownloadFailed;
            public static LogEventTemplate DownloadFileConflict;
            public static LogEventTemplate DownloadFileExists;
            public static LogEventTemplate DownloadStarted;
            public static LogEventTemplate FilePathRenamed;
            public static LogEventTemplate FolderCreateCompleted;
            public static LogEventTemplate FolderCreateFailed;
            public static LogEventTemplate MD5Failed;
            public static LogEventTemplate MoveFromTemporaryLocationFailed;
            public static LogEventTemplate NetworkAddressChanged;
            public static LogEventTemplate PathTooLong;
            public static LogEventTemplate PowerModeChanged;
            public static LogEventTemplate TransferPositionPropertyException;

            static LogEvents()
            {
                CleanupFromTemporaryLocationFailed = new LogEventTemplate.Builder()
                {
                    Name = "CleanupFromTemporaryLocationFailed",
                    Message = "File: {1}, Temp: {0}",
                    Level = Diagnostics.Logging.Level.Error
                }.Build();

                DownloadCanceledDueToFrozenProgress = new LogEventTemplate.Builder()
                {
                    Name = "DownloadCanceledDueToFrozenProgress",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Info
                }.Build();

                DownloadCanceledDueToNetwork = new LogEventTemplate.Builder()
                {
                    Name = "DownloadCanceledDueToNetwork",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Info
                }.Build();

                DownloadCompleted = new LogEventTemplate.Builder()
                {
                    Name = "DownloadCompleted",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Info
                }.Build();

                // The second argument is the HRESULT, printed in hexadecimal.
                DownloadFailed = new LogEventTemplate.Builder()
                {
                    Name = "DownloadFailed",
                    Message = "{0} HRESULT 0x{1:X}",
                    Level = Diagnostics.Logging.Level.Error
                }.Build();

                DownloadFileConflict = new LogEventTemplate.Builder()
                {
                    Name = "DownloadFileConflict",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Info
                }.Build();

                DownloadFileExists = new LogEventTemplate.Builder()
                {
                    Name = "DownloadFileExists",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Info
                }.Build();

                DownloadStarted = new LogEventTemplate.Builder()
                {
                    Name = "DownloadStarted",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Info
                }.Build();

                FilePathRenamed = new LogEventTemplate.Builder()
                {
                    Name = "FilePathRenamed",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Debug
                }.Build();

                FolderCreateCompleted = new LogEventTemplate.Builder()
                {
                    Name = "FolderCreateCompleted",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Info
                }.Build();

                FolderCreateFailed = new LogEventTemplate.Builder()
                {
                    Name = "FolderCreateFailed",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Error
                }.Build();

                MD5Failed = new LogEventTemplate.Builder()
                {
                    Level = Diagnostics.Logging.Level.Error,
                    Name = "MD5Failed",
                    Message = "Path: {0}"
                }.Build();

                MoveFromTemporaryLocationFailed = new LogEventTemplate.Builder()
                {
                    Name = "MoveFromTemporaryLocationFailed",
                    Message = "File: {1}, Temp: {0}",
                    Level = Diagnostics.Logging.Level.Error
                }.Build();

                NetworkAddressChanged = new LogEventTemplate.Builder()
                {
                    Level = Diagnostics.Logging.Level.Debug,
                    Name = "NetworkAddressChanged"
                }.Build();

                PathTooLong = new LogEventTemplate.Builder()
                {
                    Name = "PathTooLong",
                    Message = "{0}",
                    Level = Diagnostics.Logging.Level.Error
                }.Build();

                PowerModeChanged = new LogEventTemplate.Builder()
                {
                    Level = Diagnostics.Logging.Level.Debug,
                    Name = "PowerModeChanged"
                }.Build();

                TransferPositionPropertyException = new LogEventTemplate.Builder()
                {
                    Name = "TransferPositionPropertyException",
                    Level = Diagnostics.Logging.Level.Warn
                }.Build();
            }
        }
    }
}
