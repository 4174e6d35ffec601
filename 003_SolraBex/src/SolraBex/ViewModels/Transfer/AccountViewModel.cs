/*
 * Polls four account metrics (file total, available benefits, quota and usage) on a repeating
 * timer on the task pool, and publishes each result through a change-notifying property until the
 * halt observable fires. StartFetchAccountMetrics starts four independent Rx pipelines, one per
 * metric. The quota and usage pipelines also complete one-shot TaskCompletionSources on their
 * first outcome, so AwaitQuotaTask and AwaitUsageTask let callers wait for the first fetch.
 * Responses that are not successful are filtered out, which leaves the matching properties at
 * their previous values.
 */
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using SolraBex.Services.CDS;
using SolraBex.Services.Storage;
using SolraBex.Services.Storage.CDS;
using SolraBex.Utility;
using CloudDriveCore;
using Platform.Diagnostics;
using ReactiveUI;

namespace SolraBex.ViewModels.Transfer
{
    public class AccountViewModel : ReactiveObject
    {
        #region MemberVariables

        private static readonly Logger _log = LogManager.GetLogger(typeof(AccountViewModel));

        /// <summary>
        /// Completed by the first quota outcome: true for a Success response, false for a null
        /// response, a non-success status or an error. TrySetResult ignores every later call, so
        /// polls after the first cannot change the result. Nothing in this class completes it
        /// unless StartFetchAccountMetrics has been called.
        /// </summary>
        protected TaskCompletionSource<bool> _accountQuotaTask;
        protected TaskCompletionSource<bool> _accountUsageTask;
        private readonly IQuotaHandler _quotaHandler;

        private readonly ICDSStorageService _storageService;
        private long _accountQuotaAvailableBytes;
        private long _accountQuotaBytes;
        private long _accountUsageBillableBytes;
        private long _accountUsageTotalBytes;
        private long _fileTotal;
        /// <summary>
        /// The first value from this observable stops every polling timer through TakeUntil.
        /// </summary>
        private IObservable<Unit> _halt;
        private bool _isPrimeAvailable;
        private bool _isUnlimitedEverything;
        private bool _isUnlimitedPhotos;
        private AccountQuotaStates _quotaState;
        private bool _showApl;

        private static class LogEvents
        {
            public static LogEventTemplate GetAvailableBenefitsFailed;
            public static LogEventTemplate GetFileTotalFailed;
            public static LogEventTemplate GetQuotaFailed;
            public static LogEventTemplate GetUsageFailed;

            static LogEvents()
            {
                GetAvailableBenefitsFailed = new LogEventTemplate.Builder
                {
                    Name = "GetAvailableBenefitsFailed",
                    Level = Level.Error
                }.Build();
                GetFileTotalFailed = new LogEventTemplate.Builder
                {
                    Name = "GetFileTotalFailed",
                    Level = Level.Error
                }.Build();
                GetQuotaFailed = new LogEventTemplate.Builder
                {
                    Name = "GetQuotaFailed",
                    Level = Level.Error
                }.Build();
                GetUsageFailed = new LogEventTemplate.Builder
                {
                    Name = "GetUsageFailed",
                    Level = Level.Error
                }.Build();
            }
        }

        #endregion

        #region Properties

        public long AccountQuotaAvailableBytes
        {
            get { return _accountQuotaAvailableBytes; }
            set { this.RaiseAndSetIfChanged(ref _accountQuotaAvailableBytes, value); }
        }

        public long AccountQuotaBytes
        {
            get { return _accountQuotaBytes; }
            set { this.RaiseAndSetIfChanged(ref _accountQuotaBytes, value); }
        }

        public long AccountUsageBillableBytes
        {
            get { return _accountUsageBillableBytes; }
            set { this.RaiseAndSetIfChanged(ref _accountUsageBillableBytes, value); }
        }

        public long AccountUsageTotalBytes
        {
            get { return _accountUsageTotalBytes; }
            set { this.RaiseAndSetIfChanged(ref _accountUsageTotalBytes, value); }
        }

        public long FileTotal
        {
            get { return _fileTotal; }
            set { this.RaiseAndSetIfChanged(ref _fileTotal, value); }
        }

        public bool IsPrimeAvailable
        {
            get { return _isPrimeAvailable; }
            set { this.RaiseAndSetIfChanged(ref _isPrimeAvailable, value); }
        }

        public bool IsUnlimitedEverything
        {
            get { return _isUnlimitedEverything; }
            set { this.RaiseAndSetIfChanged(ref _isUnlimitedEverything, value); }
        }

        public bool IsUnlimitedPhotos
        {
            get { return _isUnlimitedPhotos; }
            set { this.RaiseAndSetIfChanged(ref _isUnlimitedPhotos, value); }
        }

        public AccountQuotaStates QuotaState
        {
            get { return _quotaState; }
            set { this.RaiseAndSetIfChanged(ref _quotaState, value); }
        }

        public bool ShowApl
        {
            get { return _showApl; }
            set { this.RaiseAndSetIfChanged(ref _showApl, value); }
        }

        #endregion

        #region ConstructorsDestructors

        /// <summary>
        /// Both completion sources are created here, before any polling starts, so callers can
        /// begin awaiting as soon as the object exists.
        /// </summary>
        public AccountViewModel(CDSStorageService storageService, IObservable<Unit> halt, IQuotaHandler quotaHandler)
        {
            _storageService = Require.IsNotNull(storageService, () => storageService);
            _halt = Require.IsNotNull(halt, () => halt);
            _quotaHandler = Require.IsNotNull(quotaHandler, () => quotaHandler);

            _accountUsageTask = new TaskCompletionSource<bool>();
            _accountQuotaTask = new TaskCompletionSource<bool>();
            ShowApl = false;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Waits only until the first quota outcome is known; the bool result is discarded, so
        /// success and failure look the same to the caller.
        /// </summary>
        public async Task AwaitQuotaTask()
        {
            await _accountQuotaTask.Task;
        }

        public async Task AwaitUsageTask()
        {
            await _accountUsageTask.Task;
        }

        /// <summary>
        /// The subscriptions are not stored, so only _halt ends them. Each call subscribes a
        /// further set of four timers.
        /// </summary>
        public void StartFetchAccountMetrics()
        {
            GetFileTotalPolled();
            GetAvailableBenefitsPolled();
            GetQuotaPolled();
            GetUsagePolled();
        }

        private void GetAvailableBenefitsPolled()
        {
            // A due time of zero fires at once and then fires again at every interval. SelectMany
            // starts one request per tick without waiting for earlier ones, so slow requests can
            // overlap and their results arrive in completion order.
            Observable.Timer(TimeSpan.Zero, Configurables.UpdateAccountMetricsRepeatInterval.Value, TaskPoolScheduler.Default)
                .TakeUntil(_halt).
                SelectMany(nopParam => _storageService.GetAvailableBenefitsAsync()).
                Where(response => response.Status == RequestStatus.Success).Select(response => response.Content)
                .Subscribe(
                    (response) => { IsPrimeAvailable = _storageService.Service.IsPrimeAvailableForRegion(response); },
                    (exception) =>
                    {
                        // Reaching onError ends this subscription, so benefits are not polled
                        // again after the first exception.
                        _log.Event(LogEvents.GetAvailableBenefitsFailed, exception);
                    });
        }

        private void GetFileTotalPolled()
        {
            // Same pattern as the benefits poll, but FileTotal is set directly from the response
            // content.
            Observable.Timer(TimeSpan.Zero, Configurables.UpdateAccountMetricsRepeatInterval.Value, TaskPoolScheduler.Default)
                .TakeUntil(_halt).
                SelectMany(nopParam => _storageService.GetFileTotalAsync()).
                Where(response => response.Status == RequestStatus.Success).Select(response => response.Content)
                .Subscribe(
                    (fileTotal) => { FileTotal = fileTotal; },
                    (exception) =>
                    {
                        _log.Event(LogEvents.GetFileTotalFailed, exception);
                    });
        }

        private void GetQuotaPolled()
        {
            Observable.Timer(TimeSpan.Zero, Configurables.UpdateAccountMetricsRepeatInterval.Value, TaskPoolScheduler.Default)
                .TakeUntil(_halt).
                SelectMany(nopParam => _storageService.GetQuotaAsync()).
                Where((response) => {
                    // A null response is logged without an exception and dropped here, because the
                    // later stages read response.Status. If it is the first outcome, it also
                    // completes the quota task with false.
                    if (response == null)
                    {
                        _log.Event(LogEvents.GetQuotaFailed);
                        
                        _accountQuotaTask.TrySetResult(false);
     
                        return false;
                    }
                    return true;
                    }).
                Do((response) => {
                    // This runs before the success filter, so every non-null response counts. Only
                    // the first one decides the task result: if the first poll returns a failure
                    // status, the task holds false even if later polls succeed.
                    _accountQuotaTask.TrySetResult(response.Status == RequestStatus.Success);
                }).
                Where(response => response.Status == RequestStatus.Success).Select(response => response.Content)
                .Subscribe(
                    (response) =>
                    {
                        // Photos count as unlimited when the plan has unlimited photos or has
                        // Prime.
                        IsUnlimitedPhotos = _storageService.Service.HasUnlimitedPhotos(response) || _storageService.Service.HasPrime(response);
                        IsUnlimitedEverything = _storageService.Service.HasUnlimitedEverything(response);
                        AccountQuotaBytes = response.quota;
                        AccountQuotaAvailableBytes = response.available;
                        // The quota state is derived by the injected handler from the same
                        // response that set the byte counts above.
                        QuotaState = _quotaHandler.HandleQuotaResponse(response);
                    },
                    (exception) =>
                    {
                        _log.Event(LogEvents.GetQuotaFailed, exception);
                        // The task is set to false only if it is still pending, and quota polling
                        // stops after this error.
                        _accountQuotaTask.TrySetResult(false);        
                    });
        }

        private void GetUsagePolled()
        {
            Observable.Timer(TimeSpan.Zero, Configurables.UpdateAccountMetricsRepeatInterval.Value, TaskPoolScheduler.Default)
                .TakeUntil(_halt).
                SelectMany(nopParam => _storageService.GetUsageAsync()).
                Where((response) =>
                    {
                        // Same null handling as the quota poll, applied to the usage task.
                        if (response == null)
                        {
                            _log.Event(LogEvents.GetUsageFailed);
                            
                            _accountUsageTask.TrySetResult(false);
                            return false;
                        }
                        return true;
                    }).
                Do((response) => {
                    // The first non-null usage response fixes the usage task result; later
                    // responses only update the byte properties.
                    _accountUsageTask.TrySetResult(response.Status == RequestStatus.Success);
     
                    }).
                Where(response => response.Status == RequestStatus.Success).Select(response => response.Content)
                .Subscribe(
                    (response) =>
                    {
                        // Billable bytes are summed over the four categories. For example, doc 100
                        // + other 0 + photo 250 + video 50 gives 400.
                        AccountUsageBillableBytes = response.doc.billable.bytes + response.other.billable.bytes +
                                                    response.photo.billable.bytes + response.video.billable.bytes;
                        // Total bytes are summed over the same four categories as a separate
                        // figure, so it can differ from the billable sum.
                        AccountUsageTotalBytes = response.doc.total.bytes + response.other.total.bytes +
                                                 response.photo.total.bytes + response.video.total.bytes;
                    },
                    (exception) =>
                    {
                        _log.Event(LogEvents.GetUsageFailed, exception);
                        // As with quota, this completes the usage task with false if it is still
                        // pending, and usage polling stops.
                        _accountUsageTask.TrySetResult(false);
                    });
        }

        #endregion
    }
}
