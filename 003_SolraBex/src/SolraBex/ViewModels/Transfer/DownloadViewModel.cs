/*
 * Runs a cloud-to-local download. On Start it checks the destination folder and free disk space,
 * waiting for account usage first so those numbers are current. It then loads the cloud listing
 * into a database in the background while database nodes are streamed into the download queue as
 * file and folder items. The queue's byte chunks are summed and passed to base-class progress,
 * error and completion handlers. While running, a timer polls free space and cancels the download
 * if it gets too low.
 */
using System;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive;
using System.Threading.Tasks;
using Logging = SolraBex.Diagnostics.Logging;
using SolraBex.Services.Storage.CDS;
using SolraBex.UXModels.Transfer;
using SolraBex.UXModels.Transfer.Items;
using Platform;
using Platform.Utility;
using ReactiveUI;
using System.IO;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Utility;
using Amazon.Auth.Map;

namespace SolraBex.ViewModels.Transfer
{
	public class DownloadViewModel : TransferViewModel
	{
		static readonly Logging.Logger _log = Logging.LogManager.GetLogger(typeof(DownloadViewModel));

		private static class LogEvents {

			public static Logging.LogEventTemplate DownloadQueueCompleted = new Logging.LogEventTemplate.Builder {
				Name = "DownloadQueueCompleted", Level = Logging.Level.Info
			}.Build();

			public static Logging.LogEventTemplate DownloadQueueError = new Logging.LogEventTemplate.Builder {
				Name = "DownloadQueueError", Level = Logging.Level.Error
			}.Build();

			public static Logging.LogEventTemplate DownloadQueueStarted = new Logging.LogEventTemplate.Builder {
				Name = "DownloadQueueStarted", Level = Logging.Level.Info
			}.Build();

			public static Logging.LogEventTemplate DriveSpaceRetrievalError = new Logging.LogEventTemplate.Builder {
				Name = "DriveSpaceRetrievalError", Level = Logging.Level.Error
			}.Build();
		}

		/// <summary>
		/// Started only after the Start checks pass. It is stopped on halt, on queue completion, or
		/// when free space runs low.
		/// </summary>
		readonly SchedulerTimer _lowDiskCheckTimer;

		public DownloadViewModel(
			DownloadQueueModel queue,
			CDSStorageService storageService,
			IObservable<Unit> halt,
			INetworkDetector detector,
			Amazon.Auth.Map.INetworkChangeEventSource networkChangeSource,
			IPowerModeChangeEventSource powerModeChangeSource,
			AccountViewModel acctViewModel,
			Func<bool> fnLowDiskSpaceContinueAnyway)
			: base(queue, storageService, halt, detector, acctViewModel, networkChangeSource, powerModeChangeSource)
		{
			DownloadQueue = queue;

			// Ticks every 10 seconds while a download runs; each tick goes to
			// OnLowDiskCheckTimerTick.
			_lowDiskCheckTimer = new SchedulerTimer {
				Interval = TimeSpan.FromSeconds(10)
			};
			_lowDiskCheckTimer.IntervalElapsed += OnLowDiskCheckTimerTick;

			// The transfer token is cancelled first, then completion is reported as unsuccessful
			// (false).
			Cancel.Subscribe(_ => {
				CancelTransfer();
				TransferComplete(false);
			});

			_halt.Subscribe(_ => _lowDiskCheckTimer.Stop()); 
			Start.Subscribe(async _ => {
				// A blank or missing destination returns to Idle before any metric fires or sleep
				// is blocked.
				if (string.IsNullOrWhiteSpace(DestinationPath) || !Directory.Exists(DestinationPath)) {
					State = TransferState.Idle;
					return;
				}

				// Metrics downloads initated.
				BusinessMetrics.Fire(BusinessMetricEventName.DownloadInitiated, string.Empty);

				// Prevent computer suspend sleep
				if (Platform.Environment.OSVersionInfo >= new Version(10,9)) {
					ActivityObject = MonoMac.Foundation.NSProcessInfo.ProcessInfo.BeginActivity(MonoMac.Foundation.NSActivityOptions.UserInitiated, "Downloading from SolraBex");
				}

				Reset();

				// Waiting here makes AccountUsageBytes current before the free-space check uses
				// it.
				await _acctViewModel.AwaitUsageTask();

				// Low disk space check
				ulong freeBytes;
				if (FileSystemUtility.DriveFreeBytes(DestinationPath, out freeBytes)) 
				{
					ulong required = (ulong)AccountUsageBytes;
					// The first test short-circuits before the unsigned subtraction could wrap.
					// Example: 50 GiB free and 49.5 GiB required leaves 0.5 GiB, under the 1 GiB
					// margin, so the user is asked.
					if (	freeBytes <= required || 										// Not enough to store download...
							freeBytes - required < (1024ul*1024ul*1024ul))					// ... or not enough to store download and leave 1GB free
					{
						// A null callback counts as a refusal, so the download stays Idle.
						if (fnLowDiskSpaceContinueAnyway == null || !fnLowDiskSpaceContinueAnyway()) {
							State = TransferState.Idle;
							return;
						}
					}
				}
				else
				{
					// If free space cannot be read, the download goes ahead anyway after logging.
					_log.Event(LogEvents.DriveSpaceRetrievalError);
				}

				_log.Event(LogEvents.DownloadQueueStarted);
				State = TransferState.Running;
				_lowDiskCheckTimer.Start();

				// Perform cloud enumeration (in background); if fetching the root or the
				// enumeration fails, the download stops and ends as errored.
				Task.Run(async () => {
					// This task is not awaited, so the database enumeration below runs alongside
					// it. If it faults, the continuation cancels the transfer and reports a queue
					// error.
					var response = await storageService.GetRootAsync(TransferCancellationToken);
					var root = response.Content;
					// Update Amazon Content in user interface.
					TransferBytes = _acctViewModel.AccountUsageTotalBytes;
					FileTotal = _acctViewModel.FileTotal;
					// Async db load of the enumerated cloud.
					await storageService.EnumerateCloudAsync(root, TransferCancellationToken);
				}).ContinueWith(task => {
					CancelTransfer();
					OnTransferError(LogEvents.DownloadQueueError, task.Exception);
				}, TaskContinuationOptions.OnlyOnFaulted);


				FrozenProgressTimer.Start();
				TransferBytes = _acctViewModel.AccountUsageTotalBytes;
				FileTotal = _acctViewModel.FileTotal;
				MetricLoggerConnection = _metricLogger.Connect();

				// Set before items are built so Enumerating reports true as soon as the queue
				// starts.
				_storageService.EnumeratingCloud = true;
				// Only File and Directory nodes become items; other node types are dropped. Only
				// file items are given the storage service, to fetch content.
				var fileDownloads = _storageService
										.EnumerateDatabase(TransferQueue, TransferCancellationToken)
										.Where(node => (node.Type == CDSType.File ||
																node.Type == CDSType.Directory))
										.Select(node => (node.Type == CDSType.File ?
											(TransferItem)new FileDownloadItem(node, DestinationPath, node.Path, storageService, TransferCancellationToken) :
											(TransferItem)new FolderDownloadItem(node, DestinationPath, node.Path, TransferCancellationToken)
										));

				// Scan turns per-chunk byte counts into a running total: chunks of 100, 250 and 50
				// give 100, 350 and 400 to OnTransferNext.
				DownloadQueue.Transfer(fileDownloads)
					 .Scan(0L, (total, chunk) => total + chunk)
					 .Subscribe(OnTransferNext,
						ex => OnTransferError(LogEvents.DownloadQueueError, ex),
						() => {
							// The low-disk timer is stopped before completion is logged, so no
							// late tick can cancel a finished download.
							_lowDiskCheckTimer.Stop();
							OnTransferComplete<DownloadsMetricCounters>("Downloads", LogEvents.DownloadQueueCompleted, DownloadsMetricCounters.SuccessfulDownloads, _log);
							BusinessMetrics.Fire(BusinessMetricEventName.DownloadCompleted, string.Empty, ErrorCount);
						},
						TransferCancellationToken);
			});

			// Keeps FileTotal and TransferBytes matching the account view model whenever either
			// value changes.
			_acctViewModel.WhenAnyValue(vm => vm.FileTotal, vm => vm.AccountUsageTotalBytes)
				.Subscribe(value => {
					FileTotal = value.Item1;
					TransferBytes = value.Item2;
				});
		}

		public event EventHandler ReadOnlyFolderError;

		private void OnLowDiskCheckTimerTick(object sender, EventArgs e)
		{
			var logEvent = new Logging.LogEventTemplate.Builder {
				Level = Logging.Level.Info,
				Name = "LowDiskSpaceStop",
				Message = "{0}"
			}.Build();

			ulong freeBytes;
			if (!string.IsNullOrWhiteSpace(DestinationPath) && FileSystemUtility.DriveFreeBytes(DestinationPath, out freeBytes)) {
				// 100*1024*1024 is 104,857,600 bytes (100 MiB). The timer stops before Cancel so
				// no further tick fires while the message is shown.
				if (freeBytes < (100*1024*1024)) {
					_lowDiskCheckTimer.Stop();
					Cancel.Execute(null);
					Platform.Utility.Pickers.Message ("Disk space warning",
						"There is not enough space available on the selected disk to complete the download. Please free up space and try again.");
					_log.Event (logEvent, freeBytes);
				}
			} else {
				// Also reached when DestinationPath is blank, not only when the free-space lookup
				// fails.
				_log.Event (LogEvents.DriveSpaceRetrievalError);
			}
		}

		public DownloadQueueModel DownloadQueue { get; private set; }

		public override bool Enumerating {
			get { 
				// Reads the storage service's flag, which Start sets to true before the queue
				// begins.
				return _storageService.EnumeratingCloud;
			}
		}
		public override TransferType TransferType { get { return TransferType.Downloading; } }

		protected override BusinessMetricEventName ComputerSuspendingMetricEvent
		{
			get
			{
				return BusinessMetricEventName.ComputerSuspendingDuringDownload;
			}
		}

		protected override BusinessMetricEventName NetworkDisconnectedMetricEvent
		{
			get
			{
				return BusinessMetricEventName.NetworkDisconnectedDuringDownload;
			}
		}
	}
}
