/*
 * Turns paths the user drops or selects into queued uploads and runs the upload's start, pause,
 * resume and cancel. The drop command waits for the account's quota and usage tasks. If no run is
 * active it starts one, then enumerates the paths on a background task. That task creates remote
 * folders for directories, skips photo-library directories found through PhotoLibraryFactory, and
 * adds each file with its size to the upload queue. Progress and error counts are read back from
 * the queue. Pausing cancels a token source that is linked with the transfer token, and
 * CanUploadTransferItem refuses items that do not fit in the remaining quota.
 */
namespace SolraBex.ViewModels.Transfer
{
    using Common;
    using MonoMac;
    using MonoMac.Foundation;
    using SolraBex.Diagnostics.Logging;
    using SolraBex.Diagnostics.Logging.Metrics;
    using SolraBex.Diagnostics.Metrics;
    using SolraBex.Services;
    using SolraBex.Services.CDS;
    using SolraBex.Services.Storage.CDS;
    using SolraBex.UXModels.Transfer;
    using SolraBex.UXModels.Transfer.Items;
    using SolraBex.Utility;
    using SolraBex.Utility.UI;
    using Amazon.Auth.Map;
    using Platform.Utility;
    using Newtonsoft.Json;
    using ReactiveUI;
    using ReactiveUI.Legacy;
    using System.Reactive;
    using System.Reactive.Concurrency;
    using System.Reactive.Disposables;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using System.Threading.Tasks;
    using CloudDriveCore;

    public partial class UploadViewModel : TransferViewModel
    {
        /// <summary>
        /// Finds the topmost directory that is a photo library and encloses, or is, a given file or
        /// directory, else returns null. Answers are cached by full path, so repeated lookups
        /// during one enumeration do not query the file system again.
        /// </summary>
        public class PhotoLibraryFactory
        {
            /// <summary>
            /// Maps a directory's FullName to its enclosing library, or to null when no library
            /// lies at or above it, so negative answers are cached as well.
            /// </summary>
            Dictionary<string, DirectoryInfo> dictPhotoLibraries = new Dictionary<string, DirectoryInfo>();

            /// <summary>
            /// Warms the cache with each given path. Null leaves the cache empty, and paths that
            /// are neither file nor directory cache nothing.
            /// </summary>
            public PhotoLibraryFactory(string[] initialPaths = null)
            {
                if (initialPaths == null)
                    return;

                foreach (string path in initialPaths)
                {
                    this.GetPhotoLibrary(path);
                }
            }

            /// <summary>
            /// Reads the directory's type identifier through NSUrl and accepts it if it matches one
            /// of four MacConstants identifiers. A lookup error throws InvalidOperationException,
            /// which is not caught here; inside PopulateStats it reaches the catch that logs
            /// EnumerationFailure.
            /// </summary>
            bool IsPhotoLibrary(DirectoryInfo directory)
            {
                NSError error;
                NSUrl file = NSUrl.FromFilename(directory.FullName);
                NSDictionary resources = file.GetResourceValues(new NSString[] { NSUrl.TypeIdentifierKey }, out error);

                if (error != null)
                {
                    throw new InvalidOperationException(error.LocalizedDescription);
                }

                // Only the first key and first value are examined, because exactly one resource
                // key was requested.
                if (resources == null || resources.Keys.Length <= 0 ||
                    resources.Keys[0].ToString() != NSUrl.TypeIdentifierKey.ToString() ||
                    resources.Values.Length <= 0 ||
                    (resources.Values[0].ToString() != MacConstants.PhotoLibrary_NSUrl_Resource_TypeIdentifierKey &&
                     resources.Values[0].ToString() != MacConstants.ApertureLibrary_NSUrl_Resource_TypeIdentifierKey &&
                     resources.Values[0].ToString() != MacConstants.MigratediPhotoLibrary_NSUrl_Resource_TypeIdentifierKey &&
                     resources.Values[0].ToString() != MacConstants.PhotosAppLibrary_NSUrl_Resource_TypeIdentifierKey))
                {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// A file is looked up through its containing directory, and a path that is neither a
            /// file nor a directory yields null.
            /// </summary>
            public DirectoryInfo GetPhotoLibrary(string path)
            {
                if (FileSystemUtility.IsFile(path))
                    return this.GetPhotoLibrary(new FileInfo(path));
                else
                if (FileSystemUtility.IsDirectory(path))
                    return this.GetPhotoLibrary(new DirectoryInfo(path));
                else
                    return null;
            }

            /// <summary>
            /// Recurses through Parent up to the root, where Parent is null and the null info falls
            /// to the final else and returns null. For example, for /u/Lib/Masters/a.jpg every
            /// ancestor down from / is resolved and cached. If Lib matches, Masters and a.jpg both
            /// resolve to Lib.
            /// </summary>
            public DirectoryInfo GetPhotoLibrary(FileSystemInfo info)
            {
                DirectoryInfo directory;
                if (info is DirectoryInfo)
                    directory = info as DirectoryInfo;
                else
                if (info is FileInfo)
                    directory = (info as FileInfo).Directory;
                else
                    return null;

                DirectoryInfo resultPhotoLibrary;
                if (this.dictPhotoLibraries.TryGetValue(directory.FullName, out resultPhotoLibrary))
                    return resultPhotoLibrary;

                // The parent is resolved before the directory itself, so the outermost library
                // wins, and a directory inside a library is never tested itself.
                resultPhotoLibrary = GetPhotoLibrary(directory.Parent);
                if (resultPhotoLibrary == null && IsPhotoLibrary(directory))
                    resultPhotoLibrary = directory;
                // The key cannot already be present here: the lookup above missed, and the
                // recursion only adds ancestors.
                this.dictPhotoLibraries.Add(directory.FullName, resultPhotoLibrary);
                return resultPhotoLibrary;
            }
        }

        // Constants, readonly variables and types

        private static Logger _log = LogManager.GetLogger(typeof(UploadViewModel));

        /// <summary>
        /// Snapshots the account quota state, builds the drop and select commands, and subscribes
        /// to quota changes and to Cancel.
        /// </summary>
        public UploadViewModel(
            UploadQueueModel uploadQueue,
            CDSStorageService storageService,
            IObservable<Unit> halt,
            INetworkDetector detector,
            Amazon.Auth.Map.INetworkChangeEventSource networkChangeSource,
            IPowerModeChangeEventSource powerModeChangeSource,
            AccountViewModel acctViewModel)
            : base(uploadQueue, storageService, halt, detector, acctViewModel, networkChangeSource, powerModeChangeSource)
        {
			UploadQueue = uploadQueue;
			_previousState = _acctViewModel.QuotaState;

			DropPathsCommand = new ReactiveUI.Legacy.ReactiveCommand();
            EnumerationsCompleted = DropPathsCommand.RegisterAsyncAction(async (pathsObj) =>
            {
                // Waits for the account view model's quota and usage tasks before any run is
                // started or any path is enumerated.
                await Task.WhenAll(_acctViewModel.AwaitQuotaTask(), _acctViewModel.AwaitUsageTask());

                // A drop while a run is active only adds its paths to the existing queue.
                // Otherwise a fresh run is prepared: counters are reset, the progress timer and
                // metric logger start, and StartUpload runs before enumeration begins.
                if (State != TransferState.Running && State != TransferState.Paused)
                {
					// Prevent Automatic termination using Activity API introduced in OSX 10.9, 
					// Attention: This might have some bad implications on battery life
					if (Platform.Environment.OSVersionInfo >= new Version(10, 9))
					{
						// On 10.9 and later, an activity is begun that is user-initiated, allows
						// idle system sleep and disables sudden termination.
						ActivityObject = NSProcessInfo.ProcessInfo.BeginActivity(NSActivityOptions.UserInitiated | NSActivityOptions.UserInitiatedAllowingIdleSystemSleep | NSActivityOptions.SuddenTerminationDisabled, "Uploading to Nimbus Storage");
					}

					State = TransferState.Running;
                    Reset();
                    FrozenProgressTimer.Start();
                    MetricLoggerConnection = _metricLogger.Connect();
                    UploadQueue.EnumeratingFileSystem = true;
                    StartUpload();
                }

                // The cast throws unless the command parameter is a string array, which
                // SelectFolderAndUploadCommand always passes.
                String[] paths = (String[])pathsObj;
                // Enumeration runs in the background so the command completes at once. FileTotal
                // is then taken from the queue, replacing the running count made during
                // enumeration, also when the enumeration fails or is cancelled part way.
                Task.Run(async () =>
                {
                    // Set again here because a drop into an active run skips the block above.
                    UploadQueue.EnumeratingFileSystem = true;
                    try
                    {
                        // Failures are logged with the comma-joined drop paths and are not
                        // rethrown, so the flag is cleared and FileTotal refreshed after an error
                        // too.
                        await PopulateStats(paths, TransferCancellationToken);
                    }
                    catch (Exception ex)
                    {
                        _log.Event(LogEvents.EnumerationFailure, ex, string.Join(", ", paths));
                    }
                    UploadQueue.EnumeratingFileSystem = false;
                    FileTotal = UploadQueue.GetFileTotal();
                }, TransferCancellationToken);

            }, null);

            // Ignores a null, non-array or empty parameter. It records Button as the initiation
            // method so the metric fired at the end of PopulateStats reports it.
            SelectFolderAndUploadCommand = new RelayCommand(sourceUrls =>
            {
                string[] pathsArr = sourceUrls as string[];
                if (pathsArr == null || pathsArr.Length == 0)
                    return;

                InitiationMethod = UploadInitiationMethod.Button;
                DropPathsCommand.Execute(pathsArr);
            });

            // Keeps RemainingCloudDriveSpace equal to the account's available bytes, which
            // CanUploadTransferItem compares against item sizes.
            _acctViewModel.WhenAnyValue(x => x.AccountQuotaAvailableBytes).Subscribe(nopParam =>
            {
                RemainingCloudDriveSpace = _acctViewModel.AccountQuotaAvailableBytes;
            });

            // Cancelling stops the transfer first and then empties the queue.
            this.Cancel.Subscribe(nopParam =>
            {
                CancelTransfer();
                UploadQueue.ClearQueue();
            });
        }

        /// <summary>
        /// Clears per-run progress and error flags and re-snapshots the quota state before the base
        /// reset.
        /// </summary>
        public override void Reset()
        {
            _totalBytesUploaded = 0;
            _previousState = _acctViewModel.QuotaState;

            IsSkippingiPhotoErrorOccurred = false;
            IsUploadOnOverQuotaErrorOccurred = false;
            IsRootDirectoryUploaded = false;
            
            base.Reset();
        }

		/// <summary>
		/// Walks each dropped path, growing FileTotal and TransferBytes and adding files to the
		/// queue with the dropped path as their user-selected root. Empty or missing paths are
		/// skipped. A directory that is, or lies inside, a photo library is reported as
		/// SkippingiPhoto. Any other directory gets a remote folder and has its descendants
		/// enumerated. Cancellation is checked at entry and before each file inside a directory.
		/// </summary>
		private async Task PopulateStats(string[] paths, CancellationToken transferCancellationToken)
		{
            bool isDirectoryDropped = false;

            if (transferCancellationToken.IsCancellationRequested)
                return;

			MonoMac.Foundation.NSFileManager fileManager = MonoMac.Foundation.NSFileManager.DefaultManager;
            // Seeded with the dropped paths so their library lookups are already cached.
            var libraryFactory = new PhotoLibraryFactory(paths);            

            foreach (string path in paths)
            {
                if (String.IsNullOrEmpty(path))
                    continue;

                bool isDirectory = false;
                // FileExists also fills isDirectory through the ref argument.
                if (!fileManager.FileExists(path, ref isDirectory))
                    continue;

                if (!isDirectory)
                {
                    string fileFullName = path;
                    NSFileAttributes fileAttributes = fileManager.GetAttributes(fileFullName);

                    FileTotal++;
                    TransferBytes += Convert.ToInt64(fileAttributes.FileSize);
                    // For a single dropped file, the path serves both as the file's full name and
                    // as its user-selected root.
                    UploadQueue.Add(fileFullName, path, Convert.ToInt64(fileAttributes.FileSize), libraryFactory);

                    continue;
                }

                // If the dropped directory is itself a library or inside one, none of its contents
                // are queued.
                DirectoryInfo libraryDirectory = libraryFactory.GetPhotoLibrary(path);
                if (libraryDirectory != null)
                {
                    OnTransferErrorOccurred(new TransferError(TransferErrorState.SkippingiPhoto, path, TransferType.Uploading));
                    continue;
                }

                isDirectoryDropped = true;

                NSDirectoryEnumerator enumerator = fileManager.GetEnumerator(path);
                NSObject current;

                CDSResponse<CDSUploadResponse> createFolderResp;
                // create folders instead of uploading them
                if (IsNetworkAvailable)
                {
                    // The dropped folder's own completion path is computed relative to its parent.
                    // A null response means that parent was missing or "/", which sets
                    // IsRootDirectoryUploaded, and then the whole directory is skipped. Without
                    // network no folder is created and enumeration goes on.
                    createFolderResp = await CreateFolderAsync(path, path, transferCancellationToken);
                    if (createFolderResp == null)
                        continue;
                }

                // The enumerator recurses below path and yields paths relative to it.
                // SkipDescendents prunes the subtree of the current entry.
                while ((current = enumerator.NextObject()) != null)
                {
                    string relativePath = current.ToString();
                    // Entries whose last component equals MacConstants.Hidden_Ignore_File_DS_Store
                    // are neither queued nor created.
                    if (String.Equals((string)((NSString)current).LastPathComponent, MacConstants.Hidden_Ignore_File_DS_Store, StringComparison.InvariantCulture))
                        continue;

                    string childFileFullName = Path.Combine(path, relativePath);
                    isDirectory = false;
                    if (!fileManager.FileExists(childFileFullName, ref isDirectory))
                        continue;

                    // Directory:  child folder
                    libraryDirectory = libraryFactory.GetPhotoLibrary(childFileFullName);
                    if (isDirectory == true)
                    {
                        if (libraryDirectory != null)
                        {
                            // The reported path joins the library's full path with its name minus
                            // extension. For example, relativePath "Pics/My.photoslibrary" reports
                            // ".../Pics/My.photoslibrary/My".
                            OnTransferErrorOccurred(new TransferError(TransferErrorState.SkippingiPhoto, 
                                                                      Path.Combine(childFileFullName, Path.GetFileNameWithoutExtension(relativePath)),
                                                                      TransferType.Uploading));
                            // The library's contents are not enumerated, so its files never reach
                            // the queue.
                            enumerator.SkipDescendents();

                            continue;
                        }

                        // The response is ignored here, so a failed subfolder does not stop
                        // enumeration of its siblings or contents.
                        if (IsNetworkAvailable)
                            await CreateFolderAsync(childFileFullName, path, transferCancellationToken);

                        continue;
                    }

                    // A cancel leaves the counts and queue entries of files already added.
                    if (transferCancellationToken.IsCancellationRequested)
                        return;

                    {
                        NSFileAttributes fileAttributes = fileManager.GetAttributes(childFileFullName);
                        FileTotal++;
                        TransferBytes += Convert.ToInt64(fileAttributes.FileSize);
                        UploadQueue.Add(childFileFullName, path, Convert.ToInt64(fileAttributes.FileSize), libraryFactory);
                    }
                } // while
            } //foreach

            // FoldersUploaded is chosen if any dropped directory got past the library check, even
            // if its folder creation then returned null. The count is every dropped path, skipped
            // ones included.
            BusinessMetricEventName metricEvent = isDirectoryDropped ? BusinessMetricEventName.FoldersUploaded : BusinessMetricEventName.FilesUploaded;
            BusinessMetrics.Fire(metricEvent, InitiationMethod.ToString(), paths.Length);
        } // PopulateStats()

        /// <summary>
        /// Computes the parent of the user-selected path and uploads an UploadItem built only from
        /// the folder's completion path relative to that parent. A null or "/" parent sets
        /// IsRootDirectoryUploaded and returns null without a request. A non-success response is
        /// logged but still returned, so the caller goes on.
        /// </summary>
        private async Task<CDSResponse<CDSUploadResponse>> CreateFolderAsync(String directory, String userSelectedPath, CancellationToken transferCancellationToken)
        {
            String parentPath = TransferItem.CalculateLocalParentDirectory(userSelectedPath);

            if (parentPath == null || parentPath.Equals("/"))
            {
                this.IsRootDirectoryUploaded = true;
                return null;
            }
            String completionPath = TransferItem.CalculateCompletionPath(directory, parentPath);
            UploadItem item = new UploadItem(completionPath);
            var createFolderResp = await this._storageService.UploadAsync(item, transferCancellationToken);
            if (createFolderResp.Status != RequestStatus.Success)
            {
                _log.Event(LogEvents.DirectoryError, directory);
            }
            return createFolderResp;
        }

        /// <summary>
        /// Re-prepares the pause token source, disposes the previous linked source and links the
        /// pause token with the transfer token, so either a pause or a cancel trips the linked
        /// token. Progress is reloaded from the queue, and only then is the upload task started.
        /// </summary>
        void StartUpload()
        {
            State = TransferState.Running;
            MakeSureCancellationTokenSourceIsInGoodState(ref _pauseUploadCancelTokenSource);

            if(_linkedTokenSource != null)
            {
                _linkedTokenSource.Dispose();
            }
            _linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_pauseUploadCancelTokenSource.Token, TransferCancellationToken);

            RefreshUploadProgressStats();

            StartUploadTask(); 
        }

        /// <summary>
        /// Undoes one file's share of progress. For example, 500 bytes uploaded minus a 200-byte
        /// file gives 300, and the current file number drops by one.
        /// </summary>
        void BackoutUploadProgress(long currentFileBytes)
        {
            _totalBytesUploaded -= currentFileBytes;
            CurrentTransferringFileNumber--;
            OnTransferNext(_totalBytesUploaded);
        }

        /// <summary>
        /// Takes progress from the queue's stored totals, so a resumed run continues from what the
        /// queue recorded rather than from zero.
        /// </summary>
        void RefreshUploadProgressStats()
        {
            _totalBytesUploaded = UploadQueue.FetchTotalBytesUploaded();
            CurrentTransferringFileNumber = UploadQueue.GetFileCompletedTotal();
            OnTransferNext(_totalBytesUploaded);
        }

        /// <summary>
        /// Checks run in order: unlimited everything, then image MIME type with unlimited photos,
        /// then no space left, then item larger than the space. With 100 bytes remaining, a
        /// 150-byte item is cancelled as FilePutsAccountOverQuota, while a 100-byte item passes
        /// because the test is strict.
        /// </summary>
        bool CanUploadTransferItem(TransferItem item)
        {
            // UNLIMITED ACCOUNTS
            if (this.IsUnlimitedEverything)
                return true;
            if (MimeTypeChecker.GetMimeType(item.LocalPath).Contains("image/") && this.IsUnlimitedPhotos)
                return true;

            if (RemainingCloudDriveSpace <= 0)
            {
                item.Cancel(FileState.Error, TransferErrorState.AccountOverQuota);

                // The over-quota flag is raised once per run, and only when the quota state at the
                // run's start was neither Near nor Fine.
                if (IsUploadOnOverQuotaErrorOccurred == false && _previousState != CloudDriveCore.AccountQuotaStates.Near && _previousState != CloudDriveCore.AccountQuotaStates.Fine)
                {
                    IsUploadOnOverQuotaErrorOccurred = true;
                }

                // Refused items are counted as completed so the run's completed total still
                // includes them.
                ++TransferQueue.TotalCompleted;

                return false;
            }

            if (RemainingCloudDriveSpace < item.Item.Size)
            {
                item.Cancel(FileState.Error, TransferErrorState.FilePutsAccountOverQuota);

                ++TransferQueue.TotalCompleted;

                return false;
            }

            return true;
        }

        /// <summary>
        /// RaiseAndSetIfChanged notifies only when the value actually changes.
        /// </summary>
        public bool IsSkippingiPhotoErrorOccurred 
        { 
            get { return _isSkippingiPhotoErrorOccurred; } 
            set { this.RaiseAndSetIfChanged(ref _isSkippingiPhotoErrorOccurred, value); }
        }

        public bool IsUploadOnOverQuotaErrorOccurred 
        { 
            get { return _isUploadOnOverQuotaErrorOccurred; } 
            set { this.RaiseAndSetIfChanged(ref _isUploadOnOverQuotaErrorOccurred, value); }
        }

        /// <summary>
        /// SkippingiPhoto errors only set a flag and never reach the base handler, while every
        /// other error does.
        /// </summary>
        protected override void WhenTransferErrorOccurred(TransferError errorInfo)
        {
            if (errorInfo.ErrorState == SolraBex.UXModels.Transfer.TransferErrorState.SkippingiPhoto)
            {
				if(IsSkippingiPhotoErrorOccurred == false)
				{
					IsSkippingiPhotoErrorOccurred = true;
				}	                
            }
            else
            {
                // let's not deal with uploading viewmodel-specific skipping iphotos part
                base.WhenTransferErrorOccurred(errorInfo);
            }
        }

        // Properties

        public long RemainingCloudDriveSpace { get; set;}

        public UploadInitiationMethod InitiationMethod { get; set; }

		public UploadQueueModel UploadQueue { get; private set; }

        // IsRootDirectoryUploaded is necessary after almost nothing uploaded after 
        //  dropping a root directory of ~4700 files, window told client root is uploaded.
        public bool IsRootDirectoryUploaded
        {
            get { return _isRootDirectoryUploaded; }
            set { this.RaiseAndSetIfChanged(ref _isRootDirectoryUploaded, value); }
        }

        /// <summary>
        /// Reflects the queue flag that the drop command sets during enumeration.
        /// </summary>
        public override bool Enumerating
        {
            get
            {
                return UploadQueue.EnumeratingFileSystem;
            }
        }

        public ReactiveUI.Legacy.ReactiveCommand DropPathsCommand {get; private set;}

        /// <summary>
        /// The registered action starts the enumeration task without awaiting it, so this reports
        /// the end of the command's action, not of the enumeration.
        /// </summary>
        public IObservable<Unit> EnumerationsCompleted { get; private set; }

        public RelayCommand SelectFolderAndUploadCommand { get; set; }

        /// <summary>
        /// Rebuilds TransferError objects from the queue's failed entries, using each entry's error
        /// state and source path.
        /// </summary>
        public override List<TransferError> GetErrors()
        {
            List<SolraBex.UXModels.Transfer.Items.QueueFileUpload> errorList = UploadQueue.GetErrors();

            return errorList.Select(x =>
            {
                return new TransferError(x.Error, x.SourcePath, TransferType.Uploading);
            }).ToList<TransferError>();
        }

        // nop for uploading queue model as errors are added automatically as part of concurrent upload task handling
        public override void AddError(TransferError errorItem)
        {
        }

        /// <summary>
        /// Counted by the queue itself, as errors are recorded there rather than through AddError.
        /// </summary>
        public override int GetErrorCount()
        {
            return UploadQueue.GetErrorCount();
        }

		public override TransferType TransferType
		{
			get { return SolraBex.ViewModels.Transfer.TransferType.Uploading; }
		}

        protected override BusinessMetricEventName ComputerSuspendingMetricEvent
        {
            get { return BusinessMetricEventName.ComputerSuspendingDuringUpload; }
        }

        protected override BusinessMetricEventName NetworkDisconnectedMetricEvent
        {
            get { return BusinessMetricEventName.NetworkDisconnectedDuringUpload; }
        }

        /// <summary>
        /// Templates for this view model's log events. The {0}, {1} and {2} placeholders are filled
        /// from the arguments of each log call, such as the joined drop paths for
        /// EnumerationFailure.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate UploadQueueCanceled = new LogEventTemplate.Builder
            {
                Name = "UploadQueueCanceled",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate UploadQueueCompleted = new LogEventTemplate.Builder
            {
                Name = "UploadQueueCompleted",
                Level = Level.Info
            }.Build();

            public static LogEventTemplate UploadQueueError = new LogEventTemplate.Builder
            {
                Name = "UploadQueueError",
                Level = Level.Error
            }.Build();

            public static LogEventTemplate WorkQueueError = new LogEventTemplate.Builder
            {
                Name = "WorkQueueError",
                Level = Level.Error
            }.Build();

            public static LogEventTemplate DirectoryError = new LogEventTemplate.Builder
            {
                Name = "DirectoryError",
                Message = "{0}",
                Level = Level.Warn
            }.Build();

            public static LogEventTemplate EnumerationFailure = new LogEventTemplate.Builder
            {
                Name = "EnumerationFailure",
                Message = "Drop target: {0}",
                Level = Level.Warn,
            }.Build();

            public static LogEventTemplate FileError = new LogEventTemplate.Builder
            {
                Name = "FileError",
                Message = "{0}",
                Level = Level.Warn
            }.Build();

            public static LogEventTemplate UploadQueueOnComplete = new LogEventTemplate.Builder
            {
                Name = "WorkQueueError",
                Message = "File: {0}, State: {1}, Error: {2}",
                Level = Level.Info
            }.Build();
        }

        // Fields

        long _totalBytesUploaded = 0;

		/// <summary>
		/// Quota state taken at construction and at each Reset; CanUploadTransferItem reads it to
		/// decide whether to raise the over-quota flag.
		/// </summary>
		AccountQuotaStates _previousState;
        bool _isSkippingiPhotoErrorOccurred = false;
		bool _isUploadOnOverQuotaErrorOccurred = false;
		bool _isRootDirectoryUploaded;

		/// <summary>
		/// Cancelled by PauseUpload and recreated in good state by StartUpload; _linkedTokenSource
		/// joins it with the transfer token.
		/// </summary>
		CancellationTokenSource _pauseUploadCancelTokenSource;
		CancellationTokenSource _linkedTokenSource;

		public bool IsSkippingiPhotoErrorPopUpShown { get; set; }

		public bool IsOverQuotaPopUpShown { get; set; }
        
        /// <summary>
        /// Returns at once if already paused. The state changes synchronously, while the token is
        /// cancelled on the thread pool so callbacks registered on it do not run on the caller's
        /// thread. It then logs a Paused health metric of 1.
        /// </summary>
        public void PauseUpload()
        {           
            if (State == TransferState.Paused)
                return;

            State = TransferState.Paused;

            Task.Run(() =>
            {
                _pauseUploadCancelTokenSource.Cancel();
            });

            // Upload queue health metric
            MetricTemplate metricTemplate = new MetricTemplate.Builder
            {
                Level = Level.Info,
                Name = "UploadQueue"
            }.Build();
            Dictionary<UploadQueueHealthMetric, object> values = new Dictionary<UploadQueueHealthMetric, object>
            {
                {UploadQueueHealthMetric.Paused, 1}
            };
            _log.HealthMetric(metricTemplate, values);
        }

        /// <summary>
        /// Returns only if running, so resuming from any other state starts the upload. StartUpload
        /// relinks a fresh pause token before the Resumed health metric of 1 is logged.
        /// </summary>
        public void ResumeUpload()
        {
            if (State == TransferState.Running)
                return;

            StartUpload();

            // Upload queue health metric
            MetricTemplate metricTemplate = new MetricTemplate.Builder
            {
                Level = Level.Info,
                Name = "UploadQueue"
            }.Build();
            Dictionary<UploadQueueHealthMetric, object> values = new Dictionary<UploadQueueHealthMetric, object>
            {
                {UploadQueueHealthMetric.Resumed, 1}
            };
            _log.HealthMetric(metricTemplate, values);
        }
    }
}
