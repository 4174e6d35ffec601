using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using SolraBex.Services.Storage.CDS;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Utility;
using Amazon.Auth.Map;
using MonoMac.Foundation;
using Platform.Diagnostics;
using Platform.Utility;
using ReactiveUI;
using SQLite;
using System.IO;
using System.Reactive.Threading.Tasks;
using System.Reactive.Concurrency;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;

namespace SolraBex.ViewModels.Transfer
{
    public abstract class TransferViewModel : ReactiveObject
    {
        #region Constants

        private static class LogEvents
        {
            public static LogEventTemplate ReactiveUiThrownException;
            public static LogEventTemplate ReusingCancellationTokenSource;

            static LogEvents()
            {
                ReactiveUiThrownException = new LogEventTemplate.Builder
                {
                    Name = "ReactiveCommandThrownException",
                    Level = Level.Warn,
                    Message = "Element = {0}"
                }.Build();

                ReusingCancellationTokenSource = new LogEventTemplate.Builder
                {
                    Name = "ReusingCancellationTokenSource",
                    Level = Level.Info,
                    Message = "{0}",
                }.Build();
            }
        }

        #endregion


        #region Fields

        /// <summary>
        /// Shared by every instance. Each constructor subscribes with a filter on TransferType, so
        /// an upload view model and a download view model never see each other's errors. These
        /// subscriptions are never disposed, so the static subject keeps every constructed instance
        /// alive.
        /// </summary>
        private static Subject<TransferError> _errorOccurredEvents = new Subject<TransferError>();

        private static Logger _log = LogManager.GetLogger(typeof(TransferViewModel));

        /// <summary>
        /// Static like the error subject. The static OnTransferItemChangedState publishes to it,
        /// and each instance keeps only events whose TransferType matches its own.
        /// </summary>
        private static Subject<StateChangedInfo> _stateChangeEvents = new Subject<StateChangedInfo>();

        private readonly ObservableAsPropertyHelper<long> _progressBytesHelper;
        private readonly ObservableAsPropertyHelper<int> _progressPercentageHelper;

        private readonly TransferQueueModel _queue;

        protected readonly CDSStorageService _storageService;

        protected AccountViewModel _acctViewModel;

        private long _accountQuotaBytes;
        private long _accountUsageBytes;
        private int _currentTransferringFileNumber;

        private string _currentTransferringItemPath;

        private string _destinationPath;

        private int _errorCount;

        private TransferItemErrors _errorItems;

        private long _fileTotal;

        private bool _isAccountOverQuotaErrorOccurred;

        private bool _isNetworkAvailable;

        private bool _isPrimeAvailable;

        private bool _isProgressFrozen;

        private bool _isUnlimitedEverything;

        private bool _isUnlimitedPhotos;

        private TransferState _state;
        private int _successfulAndSkippedTransfers;
        private int _successfulTransfers;
        private long _transferBytes;

        private CancellationTokenSource _transferCancellationTokenSource;

        protected Amazon.Auth.Map.INetworkDetector _networkDetector;

        protected IObservable<Unit> _halt;

        // When calling Connect() for IConnectable 'source'
        protected IConnectableObservable<Unit> _metricLogger;

        #endregion

        #region Constructors

        protected TransferViewModel(TransferQueueModel queue
                                  , CDSStorageService storageService
                                  , IObservable<Unit> halt
                                  , Amazon.Auth.Map.INetworkDetector detector
                                  , AccountViewModel acctViewModel
                                  , Amazon.Auth.Map.INetworkChangeEventSource networkChangeSource
                                  , Platform.Utility.IPowerModeChangeEventSource powerModeChangeSource)
        {
            _storageService = Require.IsNotNull(storageService, () => storageService);
            _halt = Require.IsNotNull(halt, () => halt);
            _networkDetector = Require.IsNotNull(detector, () => detector);
            _acctViewModel = Require.IsNotNull(acctViewModel, () => acctViewModel);

            _isAccountOverQuotaErrorOccurred = false;

            // Mirrors the detector's availability into a bindable property. It raises its own
            // change notification, so views bind here rather than to the detector.
            _networkDetector.WhenAnyValue(network => network.IsAvailable)
                .Subscribe(value => IsNetworkAvailable = value);

            // Created up front so TransferCancellationToken is usable before the first Reset.
            _transferCancellationTokenSource = new CancellationTokenSource();

            _stateChangeEvents.Where(IsCorrectTransferViewModel).Subscribe(WhenTransferItemChangedState);
            _errorOccurredEvents.Where(IsCorrectTransferViewModel).Subscribe(WhenTransferErrorOccurred);

            _queue = Require.IsNotNull(queue, () => queue);
            _errorItems = new TransferItemErrors();

            ProgressSubject = new BehaviorSubject<long>(0);

            FrozenProgressTimer = new SchedulerTimer();
            FrozenProgressTimer.Interval = Configurables.FrozenDownloadThresholdInterval.Value;
            FrozenProgressTimer.IntervalElapsed += OnFrozenProgressTimerTick;
            IsProgressFrozen = false;

            // Percent of TransferBytes reached. For example, 250 of 1000 bytes gives 25. The
            // filter drops values while TransferBytes is 0, which avoids a divide by zero, so the
            // percentage keeps its last value until a total is set. Convert.ToInt32 on a decimal
            // rounds half to even, so 12.5 shows as 12.
            _progressPercentageHelper = this.ProgressSubject
                .Where(a => TransferBytes > 0)
                .Select(total => Convert.ToInt32((Convert.ToDecimal(total)/Convert.ToDecimal(TransferBytes))*100))
                .ToProperty(this, me => me.ProgressPercentage);

            _progressBytesHelper = this.ProgressSubject
                .ToProperty(this, me => me.DisplayProgressBytes);
                    
            // The command can execute only while Running or Paused. Cancelled is also accepted in
            // the handler below, so a cancel that arrives late keeps the state Cancelled instead
            // of overwriting it.
            Cancel = new ReactiveCommand(this.WhenAnyValue(t => t.State)
                    .Select(s => s == TransferState.Running || s == TransferState.Paused));
            Cancel.Subscribe(a =>
                {
                    if (State == TransferState.Paused || State == TransferState.Running || State == TransferState.Cancelled)
                    {
                        State = TransferState.Cancelled;
                    }

                    // Cancelling stops the stall timer and clears the stalled flag, so a cancelled
                    // transfer is never shown as frozen.
                    FrozenProgressTimer.Stop();
                    IsProgressFrozen = false;

					ProgressSubject.OnNext(0);
                });

            // Start is enabled in every state except Running, including Paused and the finished
            // states.
            Start = new ReactiveCommand(this.WhenAnyValue(t => t.State)
                    .Select(s => s != TransferState.Running));
            
            // ThrownExceptions is an Observable that fires a notification each time an exception is thrown from any ReactiveCommand.
            // You must subscribe to this Observable, otherwise the exceptions will go unhandled and will crash the application.
            Observable.Merge(_progressPercentageHelper.ThrownExceptions.Select(e => new { Ex = e, Name = "ProgressPercentage" })
                           , _progressBytesHelper.ThrownExceptions.Select(e => new { Ex = e, Name = "ProgressBytes"})
                           , Cancel.ThrownExceptions.Select(e => new { Ex = e, Name = "Cancel"})
                           , Start.ThrownExceptions.Select(e => new { Ex = e, Name = "Start"}))
            .Subscribe(tuple => 
            {
                _log.Event(LogEvents.ReactiveUiThrownException, tuple.Ex, tuple.Name);
            });

            // Copies five account values in one subscription, so quota, usage and plan flags are
            // updated together whenever any one of them changes.
            _acctViewModel.WhenAnyValue(vm => vm.AccountUsageTotalBytes, vm => vm.AccountQuotaBytes, vm => vm.IsPrimeAvailable, vm => vm.IsUnlimitedPhotos, vm => vm.IsUnlimitedEverything)
                .Subscribe(change =>
            {
                this.AccountUsageBytes = change.Item1;
                this.AccountQuotaBytes = change.Item2;
                this.IsPrimeAvailable = change.Item3;
                this.IsUnlimitedPhotos = change.Item4;
                this.IsUnlimitedEverything = change.Item5;
            });

            // Each event fires its business metric in Do, before the merge. Both metrics are
            // recorded as long as the connection is live, even if nothing downstream uses the Unit
            // values.
            _metricLogger = 
                Observable.Merge(
                    Observable.FromEventPattern<EventHandler, EventArgs>(
                        h => networkChangeSource.NetworkDisconnected += h,
                        h => networkChangeSource.NetworkDisconnected -= h
                    ).Do(_ => BusinessMetrics.Fire(NetworkDisconnectedMetricEvent, string.Empty)),
                    Observable.FromEventPattern<EventHandler, EventArgs>(
                        h => powerModeChangeSource.Suspending += h,
                        h => powerModeChangeSource.Suspending -= h
                    ).Do(_ => BusinessMetrics.Fire(ComputerSuspendingMetricEvent, string.Empty))
                )
                .Select(_ => Unit.Default)
                .Publish();
        }

        #endregion

        #region Properties

        public abstract bool Enumerating { get; }

        public NSObject ActivityObject { get; set; }

        /// <summary>
        ///     Gets or sets the maximum amount of disk space available to use on SolraBex (maximum amount usable).
        /// </summary>
        /// <value>The account quota bytes.</value>
        public long AccountQuotaBytes
        {
            get { return _accountQuotaBytes; }
            set { this.RaiseAndSetIfChanged(ref _accountQuotaBytes, value); }
        }
        
        /// <summary>
        ///     Gets or sets the amount of disk space used on SolraBex. (amount usage)
        /// </summary>
        /// <value>The account usage bytes.</value>
        public long AccountUsageBytes
        {
            get { return _accountUsageBytes; }
            set { this.RaiseAndSetIfChanged(ref _accountUsageBytes, value); }
        }

        /// <summary>
        ///     Gets or sets the Cancel command to which the View's cancel button binds.
        /// </summary>
        /// <value>The cancel.</value>
        public ReactiveCommand Cancel { get; protected set; }

        /// <summary>
        ///     Gets or sets the current transferring file number.
        /// </summary>
        /// <value>The current transferring file number.</value>
        public int CurrentTransferringFileNumber
        {
            get { return _currentTransferringFileNumber; }
            set { this.RaiseAndSetIfChanged(ref _currentTransferringFileNumber, value); }
        }

        /// <summary>
        ///     Gets or sets the path of the file currently being transferred.
        /// </summary>
        /// <value>The current transferring item path.</value>
        public string CurrentTransferringItemPath
        {
            get { return _currentTransferringItemPath; }
            private set { this.RaiseAndSetIfChanged(ref _currentTransferringItemPath, value); }
        }

        /// <summary>
        ///     Gets or sets the destination path of the transfer operation.
        /// </summary>
        /// <value>The destination path.</value>
        public string DestinationPath
        {
            get { return _destinationPath; }
            set { this.RaiseAndSetIfChanged(ref _destinationPath, value); }
        }

        /// <summary>
        ///     Gets the current progress in bytes for a file transfer.
        ///     
        ///     Note:
        ///         This property isn't used to communicate actual bytes transferred,
        ///         it's only used to display the current progress as a human readable value.
        /// </summary>
        /// <value>The display progress bytes.</value>
        public long DisplayProgressBytes => _progressBytesHelper.Value;

        /// <summary>
        ///     Gets or sets the number of failed file transfer operations.
        /// </summary>
        /// <value>The error count.</value>
        public int ErrorCount
        {
            get { return _errorCount; }
            protected set { this.RaiseAndSetIfChanged(ref _errorCount, value); }
        }

        public Subject<TransferError> ErrorOccurredEvents => _errorOccurredEvents;

        /// <summary>
        ///     Gets or sets the FileTotal (number of files).
        /// </summary>
        /// <value>The file total.</value>
        public long FileTotal
        {
            get { return _fileTotal; }
            protected set { this.RaiseAndSetIfChanged(ref _fileTotal, value); }
        }

        /// <summary>
        ///     Gets or sets a flag that identifies if an Account Over Quota error has happened
        /// </summary>
        public bool IsAccountOverQuotaErrorOccurred
        {
            get { return _isAccountOverQuotaErrorOccurred; }
            set { this.RaiseAndSetIfChanged(ref _isAccountOverQuotaErrorOccurred, value); }
        }

        /// <summary>
        /// Gets a flag that identifies whether the transfer is complete for any reason (cancelled, complete, etc)
        /// </summary>
        public bool IsInCompletedState => State == TransferState.Idle ||
                                          State == TransferState.Completed ||
                                          State == TransferState.Cancelled ||
                                          State == TransferState.Errored;
        
        /// <summary>
        ///    Gets or sets a flag that indicates if the network connectivity is currently available.
        /// </summary>
        /// <value><c>true</c> if the network connective is available; otherwise, <c>false</c>.</value>
        public bool IsNetworkAvailable
        {
            get { return _isNetworkAvailable; }
            set { this.RaiseAndSetIfChanged(ref _isNetworkAvailable, value); }
        }

         /// <summary>
        ///     Gets or sets a flag that indicates if the user has a paid PRIME account or authenticated via AV or SRT and has not selected any of the services (AV or Prime)
        /// </summary>
        public bool IsPrimeAvailable
        {
            get { return _isPrimeAvailable; }
            set { this.RaiseAndSetIfChanged(ref _isPrimeAvailable, value); }
        }

        /// <summary>
        ///     Gets or sets a flag that indicates if the transfer progress has stopped advancing
        /// </summary>
        public bool IsProgressFrozen
        {
            get { return _isProgressFrozen; }
            set { this.RaiseAndSetIfChanged(ref _isProgressFrozen, value); }
        }

        /// <summary>
        ///    Gets or sets a flag that indicates if the user has a paid PRIME account or authenticated via SRT
        /// </summary>
        public bool IsUnlimitedEverything
        {
            get { return _isUnlimitedEverything; }
            set { this.RaiseAndSetIfChanged(ref _isUnlimitedEverything, value); }
        }

        /// <summary>
        ///     Gets or sets a flag that indicates if the user can/cannot use shareable photos using SRT
        /// </summary>
        public bool IsUnlimitedPhotos
        {
            get { return _isUnlimitedPhotos; }
            set { this.RaiseAndSetIfChanged(ref _isUnlimitedPhotos, value); }
        }

        /// <summary>
        ///     Gets or sets the progress amount as a percentage (0 - 100%).
        /// </summary>
        /// <value>The progress percentage.</value>
        public int ProgressPercentage => _progressPercentageHelper.Value;

        public BehaviorSubject<long> ProgressSubject { get; private set; }

        /// <summary>
        ///     Gets or sets the Start command to which the View's start button binds.
        /// </summary>
        /// <value>The start.</value>
        public ReactiveCommand Start { get; protected set; }

        /// <summary>
        ///     Gets or sets the state.
        /// </summary>
        /// <value>The state.</value>
        public TransferState State
        {
            get { return _state; }
            set { this.RaiseAndSetIfChanged(ref _state, value); }
        }

        /// <summary>
        ///     Gets or sets the number of successful file transfers (files successfully transferred).
        /// </summary>
        /// <value>The successful transfers.</value>
        public int SuccessfulTransfers
        {
            get { return _successfulTransfers; }
            protected set { this.RaiseAndSetIfChanged(ref _successfulTransfers, value); }
        }

        /// <summary>
        ///     Gets or sets the number of successful transfers and skipped transfers (e.g., 12 successful transfers, 3 skipped, would be 15 total)
        /// </summary>
        /// <value>The successful transfers and skipped transfers.</value>
        public int SuccessfulTransfersAndSkippedTransfers
        {
            get { return _successfulAndSkippedTransfers; }
            protected set { this.RaiseAndSetIfChanged(ref _successfulAndSkippedTransfers, value); }
        }

        /// <summary>
        ///     Gets or sets the transfer bytes (summary of bytes).
        /// </summary>
        /// <value>The bytes to transfer.</value>
        public long TransferBytes
        {
            get { return _transferBytes; }
            set
            {
                this.RaiseAndSetIfChanged(ref _transferBytes, value);
            }
        }

        public TransferQueueModel TransferQueue => _queue;

        public abstract TransferType TransferType { get; }

        protected SchedulerTimer FrozenProgressTimer { get; private set; }

        protected IDisposable MetricLoggerConnection { get; set; }

        protected CancellationToken TransferCancellationToken => _transferCancellationTokenSource.Token;

        private TransferItemErrors ErrorItems => _errorItems;

        protected abstract BusinessMetricEventName ComputerSuspendingMetricEvent { get; }
        protected abstract BusinessMetricEventName NetworkDisconnectedMetricEvent { get; }
        #endregion

        #region Methods

        /// <summary>
        /// Entry point for any code that reports a transfer error. The error reaches only view
        /// models whose TransferType equals error.Type.
        /// </summary>
        public static void OnTransferErrorOccurred(TransferError error)
        {
            _errorOccurredEvents.OnNext(error);
        }

        /// <summary>
        ///     Called when a TransferItem and its state is changed.
        /// </summary>
        /// <param name="item">The file item that changed.</param>
        public static void OnTransferItemChangedErrorState(TransferItem item, TransferErrorState state)
        {
            // Retryable upload errors are ignored until the maximum number of attempts is reached.
            if (state.GetTransferErrorType() == TransferErrorType.RetryableErrorType && item.Item is QueueFileUpload &&
                ((QueueFileUpload) item.Item).Attempts < Configurables.UploadMaxTransferAttempts.Value)
            {
                return;
            }

            // The check uses the item's own ErrorState, not the state argument, so an item that
            // has already returned to None is not reported.
            if (item.ErrorState == TransferErrorState.None)
            {
                return;
            }

            // FileUploadItem errors are not published from here. Any other item, including
            // download items, becomes a TransferError.
            if (!(item is FileUploadItem))
            {
                var error = new TransferError(item, state);
                _errorOccurredEvents.OnNext(error);
            }
        }

        /// <summary>
        ///     Called when a TransferItem and its state is changed.
        /// </summary>
        /// <param name="item">The file item that changed.</param>
        public static void OnTransferItemChangedState(TransferItem item, FileState state)
        {
            var info = new StateChangedInfo(item);
            _stateChangeEvents.OnNext(info);
        }

        public virtual void CancelTransfer()
        {
            if (_transferCancellationTokenSource != null)
            {
                // Any exception from Cancel, such as one from an already disposed source or from a
                // registered callback, is swallowed, so Reset always continues.
                try
                {
                    _transferCancellationTokenSource.Cancel();
                }
                catch
                {
                    
                }
            }
        }

        public virtual int GetErrorCount()
        {
            return _errorItems.Count();
        }

        public virtual void AddError(TransferError errorItem)
        {
            ErrorItems.Add(errorItem);
        }

        public virtual List<TransferError> GetErrors()
        {
            return _errorItems.GetAll();
        }

        /// <summary>
        /// Order matters. The running transfer is cancelled first, then caches and the queue are
        /// cleared, then counters are zeroed. The token source is renewed last, so work still
        /// holding the old token sees it as cancelled.
        /// </summary>
        public virtual void Reset()
        {
            CancelTransfer();
            _storageService.ResetCache();
            TransferQueue.Reset();
            
            ProgressSubject.OnNext(0);
            ErrorItems.Clear();
            ErrorCount = 0;

            IsAccountOverQuotaErrorOccurred = false;
            SuccessfulTransfers = 0;
            SuccessfulTransfersAndSkippedTransfers = 0;

            CurrentTransferringFileNumber = 0;
            CurrentTransferringItemPath = null;
            FileTotal = 0;
            TransferBytes = 0;

            FrozenProgressTimer.Stop();
            IsProgressFrozen = false;
            
            // After CancelTransfer the source normally has cancellation requested, so this
            // replaces it with a fresh one for the next transfer.
            MakeSureCancellationTokenSourceIsInGoodState(ref _transferCancellationTokenSource);
        }

        #region Protected Methods

        /// <summary>
        /// Leaves cts usable for a new transfer. A null source is created. A cancelled source is
        /// disposed and replaced. An unused source is kept and its reuse is logged. If reading
        /// Token throws, as it does on a disposed source, a new one is assigned.
        /// </summary>
        protected void MakeSureCancellationTokenSourceIsInGoodState(ref CancellationTokenSource cts)
        {
            if (cts == null)
            {
                cts = new CancellationTokenSource();
                return;
            }

            if (cts.IsCancellationRequested)
            {
                cts.Dispose();
                cts = new CancellationTokenSource();
                return;
            }

            try
            {
                var token = cts.Token;
                _log.Event(LogEvents.ReusingCancellationTokenSource, token);
            }
            catch
            {
                cts = new CancellationTokenSource();
            }
        }

        /// <summary>
        ///     Sets the transferring state appropriately based on telemetry data.
        /// </summary>
        /// <param name="metricName">Name of the metric.</param>
        /// <param name="completedEvent">The completed event.</param>
        /// <param name="metricCounter">The metric counter.</param>
        /// <param name="logger">The logger.</param>
        /// <typeparam name="T">HealthMetric counter to record.</typeparam>
        protected virtual void OnTransferComplete<T>(string metricName
                                                   , LogEventTemplate completedEvent
                                                   , T metricCounter
                                                   , Logger logger)
        {
            // MetricLoggerConnection must have been set by Connect before this point, or this
            // throws before any completion metrics are written.
            MetricLoggerConnection.Dispose();

            FrozenProgressTimer.Stop();
            IsProgressFrozen = false;
            
            var template = new MetricTemplate.Builder
            {
                Level = Level.Info,
                Name = metricName
            }.Build();

            // Records one health metric keyed by the caller's counter, with SuccessfulTransfers as
            // its value. TransferComplete then records the outcome metric.
            logger.HealthMetric(template
                , new Dictionary<T, object>
                {
                    {metricCounter, SuccessfulTransfers}
                });
            logger.Event(completedEvent);

            TransferComplete(false);
        }

        protected virtual void OnTransferError(LogEventTemplate error, Exception ex)
        {
            FrozenProgressTimer.Stop();
            IsProgressFrozen = false;

            _log.Event(error, ex);
            TransferComplete(true);
        }

        /// <summary>
        /// Each progress report restarts the stall timer. IsProgressFrozen becomes true only when
        /// no report arrives for FrozenDownloadThresholdInterval.
        /// </summary>
        protected virtual void OnTransferNext(long bytesTransferred)
        {
            ProgressSubject.OnNext(bytesTransferred);
            FrozenProgressTimer.Reset();
            IsProgressFrozen = false;
        }

        protected virtual void TransferComplete(bool isErrored)
        {
            // App Nap activity objects exist from OS X 10.9 onward. Ending the activity lets the
            // system throttle the app again once the transfer stops.
            if (Platform.Environment.OSVersionInfo >= new Version(10, 9))
            {
                NSObject localActivityObject = null;
                // This copies ActivityObject into the local variable. The ActivityObject property
                // itself is not cleared here.
                Interlocked.Exchange(ref localActivityObject, ActivityObject);

                //Inform Mac that App Nap need to turn off
                if (localActivityObject != null)
                {
                    NSProcessInfo.ProcessInfo.EndActivity(localActivityObject);
                    localActivityObject = null;
                }
            }

            // Record metrics
            var dimensionName = TransferType.ToString();

            var errorStatus = CustomerTransferHealthMetric.None;

            try
            {
                // No stored errors means Success. Any unknown or network error makes the run
                // FailedForUnknownReason. Any other errors make it FailedForCorrectableReason.
                errorStatus = GetErrorCount() == 0
                                    ? CustomerTransferHealthMetric.Success
                                    : GetErrors().Any(x => x.ErrorState == TransferErrorState.UnknownError || x.ErrorState == TransferErrorState.NetworkError)
                                        ? CustomerTransferHealthMetric.FailedForUnknownReason
                                        : CustomerTransferHealthMetric.FailedForCorrectableReason;
            }
            catch
            {
                // Reached if the error store cannot be read. The count is retried and any errors
                // are reported as FailedForUncorrectableReason.
                errorStatus = GetErrorCount() == 0
                                    ? CustomerTransferHealthMetric.Success
                                    : CustomerTransferHealthMetric.FailedForUncorrectableReason;
            }
            

            // Precedence is Errored, then Cancelled if cancellation was requested on the current
            // source, then Completed.
            State = isErrored == true
                        ? TransferState.Errored
                        : (_transferCancellationTokenSource != null && _transferCancellationTokenSource.IsCancellationRequested == true)
                            ? TransferState.Cancelled
                            : TransferState.Completed;

            // A cancelled run is always reported as Canceled, whatever errors were recorded before
            // the cancel.
            if (State == TransferState.Cancelled)
            {
                errorStatus = CustomerTransferHealthMetric.Canceled;
            }

            var template = new MetricTemplate.Builder
            {
                Level = Level.Info,
                Name = dimensionName
            }.Build();

            _log.HealthMetric(template
                , new Dictionary<CustomerTransferHealthMetric, object>
                {
                    {errorStatus, 1}
                });

            // The storage cache is cleared on every finish path, whether the run succeeded,
            // errored or was cancelled.
            _storageService.ResetCache();
        }

        protected virtual void WhenTransferErrorOccurred(TransferError errorInfo)
        {
            // The metric name comes from the runtime type name of errorInfo.Type with
            // "FileErrorState" appended. The state is the key and the count is 1.
            var template = new MetricTemplate.Builder
            {
                Level = Level.Warn,
                Name = errorInfo.Type.GetType().Name + "FileErrorState"
            }.Build();

            _log.HealthMetric(template
                , new Dictionary<TransferErrorState, object>
                {
                    {errorInfo.ErrorState, 1}
                });

            AddError(errorInfo);

            // ErrorCount is reread from the store rather than incremented. InsertOrReplace can
            // overwrite an existing row, so the count stays equal to the stored rows.
            ErrorCount = GetErrorCount();
            // Once set, the over-quota flag stays true until Reset clears it.
            if (!this.IsAccountOverQuotaErrorOccurred && errorInfo.ErrorState == TransferErrorState.AccountOverQuota)
            {
                this.IsAccountOverQuotaErrorOccurred = true;
            }
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Runs only when the interval passes with no progress report, since OnTransferNext resets
        /// the timer.
        /// </summary>
        private void OnFrozenProgressTimerTick(object sender, EventArgs e)
        {
            if (!IsProgressFrozen)
            {
                var template = new MetricTemplate.Builder
                {
                    Level = Level.Info,
                    Name = TransferType + "FrozenProgress"
                }.Build();

                _log.HealthMetric(template
                    , new Dictionary<FrozenProgressCounters, object>
                    {
                        {FrozenProgressCounters.Frozen, 1}
                    });
            }

            IsProgressFrozen = true;
        }

        private void WhenTransferItemChangedState(StateChangedInfo info)
        {
            if (IsIncorrectTransferViewModel(info))
            {
                return;
            }

            // Each item state change is recorded as a health metric named after the item's class,
            // before any filtering below.
            var template = new MetricTemplate.Builder
            {
                Level = Level.Info,
                Name = info.ClassName + "FileState"
            }.Build();

            _log.HealthMetric(template
                , new Dictionary<FileState, object>
                {
                    {info.State, 1}
                });

            if (info.State != info.State)
            {
                return;
            }

            // Folder download items are excluded, so file counts and the current file number
            // reflect only individual files.
            if (info.TransferType == TransferType.Downloading &&
                info.DownloadType == StateChangedInfo.DownloadTypes.Folder)
            {
                return;
            }

            // Skipped counts only toward the combined total, while Completed counts toward both.
            // For example, 12 completed and 3 skipped gives 12 and 15.
            switch (info.State)
            {
                case FileState.Skipped:
                    SuccessfulTransfersAndSkippedTransfers++;
                    break;

                case FileState.Completed:
                    SuccessfulTransfers++;
                    SuccessfulTransfersAndSkippedTransfers++;
                    break;
                
                // Every move into Transferring increments the number, so an item that enters
                // Transferring twice is counted twice.
                case FileState.Transferring:
                    CurrentTransferringItemPath = info.LocalPath;
                    CurrentTransferringFileNumber++;
                    break;
            }
        }

        private bool IsCorrectTransferViewModel(StateChangedInfo info)
        {
            return this.TransferType == info.TransferType;
        }

        private bool IsCorrectTransferViewModel(TransferError info)
        {
            return this.TransferType == info.Type;
        }

        private bool IsIncorrectTransferViewModel(StateChangedInfo info)
        {
            return IsCorrectTransferViewModel(info) == false;
        }

        private bool IsIncorrectTransferViewModel(TransferError info)
        {
            return IsCorrectTransferViewModel(info) == false;
        }

        #endregion

        #endregion

        #region StateChangedInfo

        /// <summary>
        ///     Stores info that finds out which TransferItem call this method.
        /// </summary>
        private class StateChangedInfo
        {
            /// <summary>
            /// The values are copied from the item at creation time, so later changes to the item
            /// do not alter an event already queued.
            /// </summary>
            public StateChangedInfo(TransferItem item)
            {
                ClassName = item.GetType().Name;
                LocalPath = item.LocalPath;
                State = item.State;

                if (item is FileUploadItem)
                {
                    TransferType = TransferType.Uploading;
                }
                else if (item is FileDownloadItem || item is FolderDownloadItem)
                {
                    TransferType = TransferType.Downloading;
                    if (item is FileDownloadItem)
                    {
                        DownloadType = DownloadTypes.File;
                    }
                    else if (item is FolderDownloadItem)
                    {
                        DownloadType = DownloadTypes.Folder;
                    }
                }
                else
                {
                    // Items of any other type get TransferType.None and match no view model whose
                    // type is Uploading or Downloading.
                    TransferType = TransferType.None;
                }
            }

            public string ClassName { get; set; }
            public DownloadTypes DownloadType { get; set; }
            public string LocalPath { get; set; }
            public FileState State { get; set; }
            public TransferType TransferType { get; set; }

            public enum DownloadTypes
            {
                Unknown = 0,
                File = 1,
                Folder = 2
            }
        }

        #endregion

        #region TransferItemErrors

        /// <summary>
        ///     A data store that keeps track of the errors that has occurred that were transferring TransferItems.
        /// </summary>
        private class TransferItemErrors
        {
            // Simple on-disk database.
            private SQLiteConnection _db;

            public TransferItemErrors()
            {
                if (!Directory.Exists(Platform.Environment.AppDataPath))
                {
                    Directory.CreateDirectory(Platform.Environment.AppDataPath);
                }

                // The error store is a file named errors.db in the app data folder. The folder is
                // created first, because opening the connection needs it to exist.
                _db = new SQLiteConnection(Path.Combine(Platform.Environment.AppDataPath, "errors.db"), true);
                // A write blocked by another connection waits up to one minute for the lock before
                // it fails.
                _db.BusyTimeout = TimeSpan.FromMinutes(1.0);
                // Dropping and recreating the table means errors from any earlier run or instance
                // are discarded on construction.
                Clear();
            }

            /// <summary>
            /// The connection is closed only when the object is finalized. Nothing else in this
            /// class closes it.
            /// </summary>
            ~TransferItemErrors()
            {
                if (_db != null)
                {
                    _db.Close();
                    _db.Dispose();
                    _db = null;
                }
            }

            public void Add(TransferError error)
            {
                AddToDatabaseWithRetry(error);
            }

            public void Clear()
            {
                // The table is dropped and recreated rather than having its rows deleted, which
                // also resets the table schema to the current TransferError mapping.
                _db.DropTable<TransferError>();
                _db.CreateTable<TransferError>();
            }

            public int Count()
            {
                return _db.Table<TransferError>().Count();
            }

            public List<TransferError> GetAll()
            {
                return _db.Table<TransferError>().ToList();
            }

            /// <summary>
            /// Retries only on SQLiteException, with a 500 ms pause between tries. The seventh
            /// failure is rethrown, so the longest wait is 6 × 500 ms = 3 s plus the busy timeouts.
            /// The rethrow goes through AddError to the caller.
            /// </summary>
            private void AddToDatabaseWithRetry(object obj)
            {
                var success = false;
                var retry = 0;
                do
                {
                    try
                    {
                        _db.InsertOrReplace(obj);
                        success = true;
                    }
                    catch (SQLiteException ex)
                    {
                        if (retry > 5)
                            throw ex;

                        Thread.Sleep(500);
                        retry++;
                    }
                }
                while (!success);

            }
        }

        #endregion
    }
}
