/*
 * Drives the auto-update flow for the UI. StartDownloading chooses and checks a download URL,
 * starts UpdateDownloader, and turns its progress, error and completion into the bindable
 * ProgressPercentage and UpdaterDownloadingState. StartInstalling then runs a privileged shell
 * script that unpacks the zip and replaces the installed app. Each step bumps a counter in the
 * shared counters dictionary, and UploadHealthMetrics sends that dictionary in one upload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using ReactiveUI;
using SolraBex.MetricsConstants.AutoUpgradeMetrics;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Diagnostics.Logging.Metrics;
using MonoMac.Security;
using Authorization = MonoMac.Security.Authorization;
namespace SolraBex
{
    public class UpdateDownloaderVM : ReactiveObject
    {
        public enum DownloadingState
        {
            None,
            Downloading,
            DownloadCompleted,
            Installing,
            Canceled,
            InsufficientPermissions,
            DownloadingErrored,
            InstallingErrored,
            InstallationComplete,
            Retry,
            Fatal,
            CloseApplication
        }

        /// <summary>
        /// Holds one boxed int per AutoUpgradeCounters value, seeded with 0 in the constructor so
        /// that LogHealthMetric can cast and increment any entry.
        /// </summary>
        public Dictionary<AutoUpgradeCounters,object> counters = new Dictionary<AutoUpgradeCounters, object>();

        private DETMetricUploader _healthMetricUploader;

        private DownloadingState _updateDownloadingState;

        private UpdateDownloader _updateDownloader;

        private CancellationTokenSource _cancellationTokenSource;

        private int _progressPercentage;

        public UpdateDownloaderVM(UpdateDownloader updateDownloader, CancellationTokenSource cancellationTokenSource)
        {
            _updateDownloader = updateDownloader;
            _cancellationTokenSource = cancellationTokenSource;

            foreach (var metricEntry in Enum.GetValues(typeof(AutoUpgradeCounters)))
            {
                counters[(AutoUpgradeCounters)metricEntry] = 0;
            }
        }

        public bool IsUpdateInstalledSuccessfully { get; set; }

        public DownloadingState UpdaterDownloadingState
        {
            get
            {
                return _updateDownloadingState;
            }

            set
            {
                if (value != _updateDownloadingState)
                {
                    this.RaiseAndSetIfChanged(ref _updateDownloadingState, value, nameof(UpdaterDownloadingState));
                }
            }
        }

        public int ProgressPercentage
        {
            get
            {
                return _progressPercentage;
            }

            set
            {
                this.RaiseAndSetIfChanged(ref _progressPercentage, value, nameof(ProgressPercentage));
            }
        }

        public void CancelUpdater()
        {
            if (_cancellationTokenSource != null)
            {
                // The source is cleared after cancelling, so a second call does nothing, and the
                // download handlers, which test for null, stop changing the state.
                _cancellationTokenSource.Cancel();
                _cancellationTokenSource = null;
            }
        }

        public async Task<bool> UploadHealthMetrics()
        {
            return await HealthMetricLogger.UploadHealthMetric(counters);
        }   

        public bool StartDownloading()
        {
            // The JSON config supplies the preferred URL; when it can't be read, the configured
            // backup path stays in use and UpdateCheckFailed is counted.
            var s3ConfigModel = _updateDownloader.GetS3ConfigFromJson(Common.AutoUpdateConfiguration.JsonFilePathForCheckingStatusUpdate.ValueAsPath);
            var url = Common.AutoUpdateConfiguration.UpdaterRemoteBackupPath.Value;
            if(s3ConfigModel != null)
            {
                url = s3ConfigModel.DownloadBaseUri + s3ConfigModel.DownloadRelativeUri;
            }
            else
            {
                HealthMetricLogger.LogHealthMetric(counters, AutoUpgradeCounters.UpdateCheckFailed);
            }
            
            // A blank or non-absolute combined URL, such as an empty base joined to a relative
            // path, also falls back to the backup path.
            if (String.IsNullOrWhiteSpace(url) || !Uri.IsWellFormedUriString(url, UriKind.Absolute))
            {
                url = Common.AutoUpdateConfiguration.UpdaterRemoteBackupPath.Value;
            }

            var httpStatus = _updateDownloader.GetUrlHttpStatusCode(url);
            HealthMetricLogger.LogStatusHealthMetric(httpStatus);
            // Any status other than 200 ends the flow as Fatal; when the config was also missing,
            // UpdateCheckFailed is counted twice.
            if (httpStatus != HttpStatusCode.OK)
            {
                UpdaterDownloadingState = DownloadingState.Fatal;
                HealthMetricLogger.LogHealthMetric(counters, AutoUpgradeCounters.UpdateCheckFailed);
                return false;
            }

            HealthMetricLogger.LogHealthMetric(counters, AutoUpgradeCounters.UpdateAvailable);
			UpdaterDownloadingState = DownloadingState.Downloading;

            // The error and completion handlers skip their state change once cancellation was
            // requested or the source was cleared.
            _updateDownloader.DownloadProgress.Subscribe(
                progressPercentage =>
                {
                    // Progress below Constants.ProgressStartPercentage is shown as that value, so
                    // the bar never drops under its starting point.
                    var currentDownloadProgressPercentage = Math.Max(progressPercentage, Constants.ProgressStartPercentage);
                    ProgressPercentage = currentDownloadProgressPercentage;
                },
                exception =>
                {
                    // The failure is counted even after a cancellation; only the state change is
                    // suppressed.
                    HealthMetricLogger.LogHealthMetric(counters, AutoUpgradeCounters.UpdateCheckFailed);
                    if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested)
                        UpdaterDownloadingState = DownloadingState.DownloadingErrored;
                },
                () =>
                {
                    if (_cancellationTokenSource != null && !_cancellationTokenSource.IsCancellationRequested) {
                        HealthMetricLogger.LogHealthMetric (counters, AutoUpgradeCounters.DownloadSuccess);
                    	UpdaterDownloadingState = DownloadingState.DownloadCompleted;
                    }
                });

            var uri = new Uri(url);

            // Saves to the zipped temp path that the install script later unpacks and deletes.
            // Returning true means the download started, not that it finished.
            _updateDownloader.DownloadFile(uri, Common.AutoUpdateConfiguration.UpdaterLocalTempPathZipped.ValueAsPath, _cancellationTokenSource.Token);
            return true;
        }

        private bool ExecuteWithPrivileges(Authorization auth, string shellToUse, AuthorizationFlags flags, string command)
        {
            // The shell gets its configured first argument followed by the whole command string.
            var parameters = new string[] { Common.AutoUpdateConfiguration.ShellFirstParameter.Value, command };
            var status = auth.ExecuteWithPrivileges(shellToUse, flags, parameters);
            // True only when the privileged launch returns Constants.ElevatedPermissionsAvailable.
            if (status != Constants.ElevatedPermissionsAvailable)
            {
                return false;
            }
            return true;
        }

        private static string EscapeForShell(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Backslashes are doubled first so the escapes added afterwards aren't doubled again,
            // which turns a"b$c into a\"b\$c.
            return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("$", "\\$").Replace("`", "\\`");
        }

        public bool RunHelperAppWithElevatedPermissions()
        {
            var flags = AuthorizationFlags.Defaults;

            using (var auth = Authorization.Create(flags))
            {
                // Each fragment wraps one escaped, quoted path. A fragment ending in ";" lets the
                // next one run regardless. The "&&" after unzip and after removing the old app
                // means the old app is deleted only if unzip succeeded, and the move runs only if
                // that deletion succeeded.
                string removeTempDir = "\"\"" + "rm -Rf \"" + EscapeForShell(Common.AutoUpdateConfiguration.UpdaterLocalTempPath.ValueAsPath) + "\" ;" + "\"\"";
                string unzip = "\"\"" + "unzip -o \"" + EscapeForShell(Common.AutoUpdateConfiguration.UpdaterLocalTempPathZipped.ValueAsPath) +
                    "\" -d \"" + EscapeForShell(Common.AutoUpdateConfiguration.UpdaterLocalTempUnzippedDirectory.ValueAsPath) + "\" &&" + "\"\"";
                string removeOldApp ="\"\"" + "rm -rf \"" + EscapeForShell(Common.AutoUpdateConfiguration.MainAppLocationLocal.ValueAsPath) + "\" &&\"\"";
                string updateApp = "\"\"" + "mv -f \"" + EscapeForShell(Common.AutoUpdateConfiguration.UpdaterLocalTempPath.ValueAsPath) + 
                    "\" \"" + EscapeForShell(Common.AutoUpdateConfiguration.InstallLocation.ValueAsPath) + "\" ;" + "\"\"";
                string removeZip = "\"\"" + "rm -rf \"" + EscapeForShell(Common.AutoUpdateConfiguration.UpdaterLocalTempPathZipped.ValueAsPath) + "\" ;" + "\"\"";

                // The order is: clear the temp path, unzip the download, delete the installed app,
                // move the temp path to the install location, then delete the zip.
                string command = removeTempDir + unzip + removeOldApp + updateApp + removeZip;

                var executionResponse = ExecuteWithPrivileges(auth, Common.AutoUpdateConfiguration.ShellToUse.Value,flags, command);
                // Install success depends only on the launch status; a failed launch counts
                // InstallationFailed and returns false.
                if (!executionResponse)
                {
                    HealthMetricLogger.LogHealthMetric(counters, AutoUpgradeCounters.InstallationFailed);
                    return executionResponse;
                }
            }
            HealthMetricLogger.LogHealthMetric(counters, AutoUpgradeCounters.Installed);
            return true;
        }

        public Task<bool> StartInstalling()
        {
            // Runs the blocking authorization and install on a thread-pool thread and completes
            // with their result.
            return Task.Run(() =>
            {
                return RunHelperAppWithElevatedPermissions();
            });
        }
    }
}
