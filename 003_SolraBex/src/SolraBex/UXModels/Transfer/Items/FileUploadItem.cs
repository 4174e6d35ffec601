/*
 * Uploads one queued local file to the CDS storage service and reports progress as a stream of
 * byte counts. Transfer checks the path length, any flagged error, the expected state and
 * cancellation before switching to Transferring. It then returns a lazy observable whose
 * subscription runs TransferSubscription. That method opens the file stream, counts each read
 * through a ReadReportingStream and forwards the counts to the observer, while a frozen-progress
 * timer and network changes can interrupt the upload. Failure and skip paths finish by setting
 * State and ErrorState and emitting the bytes not yet reported, so the item's total reaches its
 * size; unrecognised errors emit the negative of what was sent, returning the total to zero.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;
using Amazon.Auth.Map;
using Platform;
using Platform.Diagnostics;
using Platform.Utility;
using Platform.Utility.Streams;

namespace SolraBex.UXModels.Transfer.Items
{
    public class FileUploadItem : TransferItem
    {
        private readonly string _modifiedName;

        private readonly CDSStorageService _service;

        private static readonly Logger _log = LogManager.GetLogger(typeof(FileUploadItem));

        /// <summary>
        /// Cached digest of the source file; null until the MD5 getter or CreateFileMD5 fills it.
        /// </summary>
        private byte[] _MD5;

        /// <summary>
        /// Observer of the current subscription, kept so CancelCurrentItem can complete it when the
        /// item is already in Error.
        /// </summary>
        private IObserver<long> _observer;

        /// <summary>
        /// Disposable of the latest subscription; Transfer disposes it before handing out a new
        /// observable, and Dispose releases it.
        /// </summary>
        private IDisposable _transfer;

        /// <summary>
        /// Bytes reported so far for the current attempt; reset to 0 when the upload task starts,
        /// and used to compute the final remainder or rollback count.
        /// </summary>
        private long _transferPosition;

        /// <summary>
        /// The remote path is the queued completion path below the drive's root.
        /// </summary>
        public FileUploadItem(QueueFileUpload upload, CDSStorageService service, CancellationToken? transferCancellationTokenNullable)
            : base(upload, string.Empty, upload.LocalParentDirectory, upload.CompletionPath, transferCancellationTokenNullable)
        {
            _service = Require.IsNotNull(service, () => service);
            // Null when the queued upload keeps its original file name, since QueueFileUpload
            // defaults the override to null.
            _modifiedName = upload.OverriddenFileName;
        }

        /// <summary>
        /// Hashed on first read by opening the source file and blocking on the asynchronous
        /// computation, then served from _MD5; a missing source file raises FileExistsException and
        /// leaves the cache null.
        /// </summary>
        public byte[] MD5
        {
            get
            {
                if (_MD5 == null)
                {
                    if (!FileSystemUtility.FileExists(Item.SourcePath))
                    {
                        throw new FileExistsException(Item.SourcePath);
                    }

                    _MD5 = Platform.Utility.MD5.ComputeMD5Async(File.OpenRead(Item.SourcePath), ItemCancellationToken).Result;
                }

                return _MD5;
            }
        }

        public string ModifiedName
        {
            get { return _modifiedName; }
        }

        /// <summary>
        /// The checks run in a fixed order: path length, a flagged error, the expected
        /// WaitingToTransfer state, then cancellation; only when all of them pass does State become
        /// Transferring.
        /// </summary>
        public override IObservable<long> Transfer(INetworkDetector networkDetector)
        {
            NetworkDetector = networkDetector;

            if (LocalPath.Length > Platform.Environment.OsFilePathLimit)
            {
                string message = String.Format(CultureInfo.InvariantCulture, "File path too long ({0} characters, " +
                    "limit is {1})", LocalPath.Length, Platform.Environment.OsFilePathLimit);
                State = FileState.Error;
                ErrorState = TransferErrorState.PathTooLong;
                // Emitting Item.Size accounts for all of the file's bytes at once, the same way
                // the failure paths in TransferSubscription emit the remainder.
                return Observable.Return(Item.Size);
            }

            if (State == FileState.Error && ErrorState != TransferErrorState.None)
            {// Should not transfer if an error has been flagged
                return Observable.Return(Item.Size);
            }

            if (State != FileState.WaitingToTransfer)
            {// Not sure how we'd get this one, but let the UI know anyway
                string message = String.Format(CultureInfo.InvariantCulture, "Expected initial file state incorrect: " +
                    "expecting '{0}', actual '{1}'", FileState.WaitingToTransfer, State);
                // A wrong starting state is the one early case that errors the sequence instead of
                // completing it.
                return Observable.Throw<long>(new InvalidOperationException(message));
            }

            // An item-level cancel counts as a cancellation only when the global token has also
            // fired; otherwise the item becomes an error and reports its full size.
            if (ItemCancellationToken.IsCancellationRequested)
            {
                if (GlobalCancellationToken != null)
                {
// ReSharper disable once PossibleInvalidOperationException
                    if (GlobalCancellationToken.Value.IsCancellationRequested)
                    {
                        State = FileState.Canceled;
                        return Observable.Empty<long>();
                    }
                }

                State = FileState.Error;
                return Observable.Return(Item.Size);
            }

            State = FileState.Transferring;

            // Disposing the previous subscription stops it before a new one can start; each
            // subscribe to the returned observable then replaces _transfer with its own
            // subscription.
            if (_transfer != null)
            {
                _transfer.Dispose();
            }

            // Nothing is uploaded until the caller subscribes.
            return Observable.Create<long>(
                observer => { return _transfer = TransferSubscription(observer); });
        }

        /// <summary>
        /// Active or waiting items are canceled through the base Cancel. An item already in Error
        /// instead has its observer completed and its timer and network handlers detached, as the
        /// failure path does, without changing its state.
        /// </summary>
        protected void CancelCurrentItem()
        {
            if (State == FileState.Transferring || State == FileState.WaitingToTransfer)
            {
                Cancel(FileState.Canceled);
            }
            else if (State == FileState.Error)
            {// Canceling due to a timeout, fail the transfer
                if (_observer != null)
                {
                    _observer.OnCompleted();
                }

                if (TransferItemFrozenProgressTimer != null)
                {
                    TransferItemFrozenProgressTimer.Stop();
                    TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                }

                if (NetworkDetector != null)
                {
                    NetworkDetector.AvailabilityChanged -= NetworkDisconnectionEvent;
                }
            }
        }

        /// <summary>
        /// The current subscription is released only on the first call. The timer and network
        /// detector are detached and set to null, so later calls find nothing left to release
        /// before the base class runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (_transfer != null)
                {
                    _transfer.Dispose();
                }
            }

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

        /// <summary>
        /// Asynchronous counterpart of the MD5 getter: a missing file leaves _MD5 untouched, and
        /// failures are logged instead of thrown.
        /// </summary>
        private async Task CreateFileMD5()
        {
            try
            {
                if (FileSystemUtility.FileExists(Item.SourcePath))
                {
                    _MD5 = await Platform.Utility.MD5.ComputeMD5Async(File.OpenRead(Item.SourcePath), ItemCancellationToken);
                }
            }
            catch (Exception exception)
            {
                _log.Event(LogEvents.MD5Failed, exception, Item.SourcePath);
            }
        }

        /// <summary>
        /// Both interruption handlers log their reason and then hand off to InterruptTransfer.
        /// </summary>
        private void FrozenProgressEvent(object sender, EventArgs args)
        {
            _log.Event(LogEvents.UploadCanceledDueToFrozenProgress, Item.SourcePath);
            InterruptTransfer();
        }

        private void NetworkDisconnectionEvent(object sender, NetworkChangedEventArgs args)
        {
            _log.Event(LogEvents.UploadCanceledDueToNetwork, Item.SourcePath);
            InterruptTransfer();
        }

        /// <summary>
        /// Builds and subscribes the upload pipeline for one observer; the returned disposable ends
        /// the subscription and runs the cleanup action.
        /// </summary>
        private IDisposable TransferSubscription(IObserver<long> observer)
        {
            // Measures the time from subscription to success for the UploadCompleted log.
            Stopwatch transferStopwatch = Stopwatch.StartNew();
            var uploadItem = new UploadItem(this);
            _observer = observer;

            // Both are detached again when the upload fails or the item is disposed.
            NetworkDetector.AvailabilityChanged += NetworkDisconnectionEvent;
            TransferItemFrozenProgressTimer.IntervalElapsed += FrozenProgressEvent;

            // Observable.Using opens the file stream through UploadItem and disposes it when the
            // upload sequence ends. The cancellation tokens it supplies go unused, and
            // ItemCancellationToken is passed instead.
            var uploadObservable = Observable.Using<CDSResponse<CDSUploadResponse>, Stream>(
                async nopCancellationToken => await uploadItem.GetFileStreamAsync(ItemCancellationToken),
                (stream, nopCancellationToken) =>
                {
                    // The task's result is an observable built with Observable.FromAsync, which
                    // runs the upload when it is subscribed.
                    var transferTask = Task.Run(() =>
                    {
                        _transferPosition = 0;
                        IObservable<CDSResponse<CDSUploadResponse>> progressObservable =
                            Observable.FromAsync(async () =>
                            {
                                using (var readStream = new ReadReportingStream(stream))
                                {
                                    bool frozenProgressTimerStarted = false;
                                    // Worked trace: reads of 0, 65536 and 65536 bytes start the
                                    // frozen-progress timer on the first 65536, reset it on all
                                    // three reads, and leave _transferPosition at 131072.
                                    readStream.BytesRead += bytesRead =>
                                    {
                                        if (bytesRead != 0 && !frozenProgressTimerStarted)
                                        {// Progress timer does not start until non-0 sized package is uploaded, so as to preserve server processing time
                                            TransferItemFrozenProgressTimer.Start();
                                            frozenProgressTimerStarted = true;
                                        }

                                        TransferItemFrozenProgressTimer.Reset();
                                        observer.OnNext(bytesRead);
                                        _transferPosition += bytesRead;
                                    };
                                    return await _service.UploadAsync(readStream, uploadItem, ItemCancellationToken);
                                }
                            });
                        return progressObservable;
                    });

                    return transferTask;
                });

            // The success handler ignores the response value; reaching it is enough to mark the
            // upload complete.
            var subscription = CDSObservableHelpers.UnwrapCDSRequest(uploadObservable, 1).Subscribe(nopParam =>
            {// OnNext
                // Success emits no final count, because the per-read counts already sent are the
                // item's progress; the log records the elapsed milliseconds and _transferPosition
                // bytes.
                transferStopwatch.Stop();
                _log.Event(LogEvents.UploadCompleted, LocalPath, transferStopwatch.ElapsedMilliseconds, _transferPosition);
                TransferItemFrozenProgressTimer.Stop();
                State = FileState.Completed;
                observer.OnCompleted();
            }, exception =>
            {// OnError
                // The interruption handlers are detached first, so a late timer tick or network
                // change no longer triggers InterruptTransfer for an upload that has already
                // failed.
                TransferItemFrozenProgressTimer.IntervalElapsed -= FrozenProgressEvent;
                NetworkDetector.AvailabilityChanged -= NetworkDisconnectionEvent;
                TransferItemFrozenProgressTimer.Stop();

                // Strips nested AggregateExceptions down to the first non-aggregate one, so a
                // Task-wrapped IOException reaches its own branch below.
                for (; exception is AggregateException; exception = exception.InnerException)
                ;

                // HResult is reinterpreted as unsigned so the switch can compare it with the hex
                // constants and UploadFailed can print it as 0x{1:X}.
                var resultCode = (uint)exception.HResult;
                // Branch order matters: BadFolderException, FileConflictException and
                // FileExistsException derive from IOException, so they must be tested before the
                // IOException branch or they would be handled as generic I/O failures.
                if (exception is ArgumentNullException)
                {
                    _log.Event(LogEvents.UploadFailed, exception, LocalPath, resultCode);
                    State = FileState.Error;
                    ErrorState = TransferErrorState.IOFailure;
                    // With Item.Size 1000 and 300 bytes already reported, this emits 700, so the
                    // item's reported total reaches 1000 before completion.
                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else if (exception is BadFolderException)
                {
                    _log.Event(LogEvents.UploadFailed, exception, LocalPath, resultCode);
                    State = FileState.Error;
                    ErrorState = TransferErrorState.ParentDoesNotExist;
                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else if (exception is FileConflictException)
                {
                    _log.Event(LogEvents.UploadFileConflict, LocalPath);
                    State = FileState.Conflict;
                    ErrorState = TransferErrorState.ObjectConflict;
                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else if (exception is FileExistsException)
                {
                    _log.Event(LogEvents.UploadFileExists, LocalPath);
                    // An existing remote file is a skip rather than an error, so ErrorState is
                    // cleared.
                    State = FileState.Skipped;
                    ErrorState = TransferErrorState.None;
                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else if (exception is IOException)
                {
                    _log.Event(LogEvents.UploadFailed, exception, LocalPath, resultCode);
                    switch (resultCode)
                    {
                        case 0x800700CE:
                        {
                            State = FileState.Error;
                            ErrorState = TransferErrorState.PathTooLong;
                            break;
                        }

                        case 0x80070020:
                        {
                            State = FileState.Error;
                            ErrorState = TransferErrorState.FileInUse;
                            break;
                        }

                        // The one failure branch that errors the observer: it rolls back the
                        // progress already reported and passes on the innermost exception of the
                        // chain instead of completing.
                        case 0x80131620:
                        {
                            for (; exception.InnerException != null; exception = exception.InnerException);
                            observer.OnNext(-1 * _transferPosition);
                            observer.OnError(exception);
                            return;
                        }

                        default:
                        {
                            // I/O failures other than FileNotFoundException leave State and
                            // ErrorState as they were, yet still report the remainder and
                            // complete.
                            if (exception is FileNotFoundException)
                            {
                                State = FileState.Error;
                                ErrorState = TransferErrorState.FileNotFound;
                            }
                            break;
                        }
                    }

                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else if (exception is OperationCanceledException)
                {
                    // The item becomes Canceled only when the global token fired; an item-level
                    // cancel keeps its current state but still reports the remainder.
                    if (GlobalCancellationToken != null)
                    {
// ReSharper disable once PossibleInvalidOperationException
                        if (GlobalCancellationToken.Value.IsCancellationRequested)
                        {
                            State = FileState.Canceled;
                            observer.OnNext(Item.Size - _transferPosition);
                            observer.OnCompleted();
                            return;
                        }
                    }

                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else if (exception is OverQuotaException)
                {
                    _log.Event(LogEvents.UploadFailed, exception, LocalPath, resultCode);
                    State = FileState.Error;
                    ErrorState = TransferErrorState.AccountOverQuota;
                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else if (exception is UnauthorizedAccessException)
                {
                    _log.Event(LogEvents.UploadFailed, exception, LocalPath, resultCode);
                    State = FileState.Error;
                    ErrorState = TransferErrorState.FilePermissionViolation;
                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else if (exception is ObjectDisposedException || exception is WebException)
                {// WebException thrown on some network connection errors, for example when connection goes down
                    _log.Event(LogEvents.UploadFailed, exception, LocalPath, resultCode);
                    State = FileState.Error;
                    ErrorState = TransferErrorState.NetworkError;
                    observer.OnNext(Item.Size - _transferPosition);
                    observer.OnCompleted();
                }
                else
                {// Unknown/unhandled exception, abort transfer
                    _log.Event(LogEvents.UploadFailed, exception, LocalPath, resultCode);
                    // Rolls back everything reported: with 300 bytes sent this emits -300,
                    // bringing the item's total to 0, and completes without setting an error
                    // state.
                    observer.OnNext(-1 * _transferPosition);
                    observer.OnCompleted();
                }
            }, () =>
            {// OnComplete
            });

            var cleanup = Disposable.Create(
                () =>
                {
                    if (State == FileState.Completed) return;

                    try
                    {
                    }
                    catch (Exception e)
                    {
                        _log.Event(LogEvents.CleanupFailed, e, LocalPath);
                    }
                });
            // Disposing the result unsubscribes from the upload pipeline and runs the cleanup
            // action; Transfer stores it in _transfer.
            return new CompositeDisposable(subscription, cleanup);
        }

        /// <summary>
        /// Templates for this item's log events; each Message's placeholders take the arguments
        /// that follow the template in the matching _log.Event call, by index.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate CleanupFailed = new LogEventTemplate.Builder
            {
                Name = "CleanupFailed",
                Message = "{0}",
                Level = Level.Trace,
            }.Build();

            public static LogEventTemplate MD5Failed = new LogEventTemplate.Builder
            {
                Level = Level.Trace,
                Name = "MD5Failed",
                Message = "Path: {0}"
            }.Build();

            public static LogEventTemplate NetworkAddressChanged = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name = "NetworkAddressChanged",
            }.Build();

            public static LogEventTemplate PowerModeChanged = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name = "PowerModeChanged",
            }.Build();

            public static LogEventTemplate UploadCanceledDueToFrozenProgress = new LogEventTemplate.Builder
            {
                Name = "UploadCanceledDueToFrozenProgress",
                Message = "{0}",
                Level = Level.Info,
            }.Build();

            public static LogEventTemplate UploadCanceledDueToNetwork = new LogEventTemplate.Builder
            {
                Name = "UploadCanceledDueToNetwork",
                Message = "{0}",
                Level = Level.Info,
            }.Build();

            /// <summary>
            /// Placeholders are reordered: the call passes path, elapsed milliseconds and byte
            /// count, and the message prints time and bytes before the path.
            /// </summary>
            public static LogEventTemplate UploadCompleted = new LogEventTemplate.Builder
            {
                Name = "UploadCompleted",
                Message = "TransferTime={1}, TransferBytes={2}, {0}",
                Level = Level.Info,
            }.Build();

            /// <summary>
            /// {0} is the local path and {1:X} the unsigned result code in hex; the exception is
            /// the call's earlier argument.
            /// </summary>
            public static LogEventTemplate UploadFailed = new LogEventTemplate.Builder
            {
                Name = "UploadFailed",
                Message = "{0} HRESULT 0x{1:X}",
                Level = Level.Trace,
            }.Build();

            public static LogEventTemplate UploadFileConflict = new LogEventTemplate.Builder
            {
                Name = "UploadFileConflict",
                Message = "{0}",
                Level = Level.Info,
            }.Build();

            public static LogEventTemplate UploadFileExists = new LogEventTemplate.Builder
            {
                Name = "UploadFileExists",
                Message = "{0}",
                Level = Level.Info,
            }.Build();

            public static LogEventTemplate UploadStarted = new LogEventTemplate.Builder
            {
                Name = "UploadStarted",
                Message = "{0}",
                Level = Level.Info,
            }.Build();
        }
    }
}
