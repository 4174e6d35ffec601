/*
 * These tests run the updater assembly, loaded under an extern alias, end to end against a stub
 * HTTP server. The constructor starts the server and layers an in-memory configuration source, so
 * individual tests can change settings. It also points health metrics at the server, clears the
 * updater's folders, puts the old app script in place and writes the update location file. Tests
 * then either run the real app loop or call the delegate or view model directly, and check its
 * state, its counters, the files on disk and the metrics the server stored. Dispose closes the
 * configuration scope and then stops the server.
 */
extern alias updater;

namespace SolraBex.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using MonoMac.AppKit;
    using MonoMac.ObjCRuntime;
    using Newtonsoft.Json.Linq;
    using SolraBex.Configuration;
    using SolraBex.Configuration.Items;
    using SolraBex.Configuration.Sources;
    using Xunit;
    using AutoUpdate = updater::Common.AutoUpdateConfiguration;
    using Counters = updater::SolraBex.MetricsConstants.AutoUpgradeMetrics.AutoUpgradeCounters;
    using State = updater::SolraBex.UpdateDownloaderVM.DownloadingState;
    using UpdaterDelegate = updater::SolraBex.AppDelegate;
    using UpdaterWindowController = updater::SolraBex.MainWindowController;
    using UpdateViewModel = updater::SolraBex.UpdateDownloaderVM;

    /// <summary>
    /// The updater (002) against the stub server: the update location file names the server's zip, the
    /// paths are the defaults under the test home, and the old app is a script at the install location.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// The old app does nothing; tests compare the file's text with this to prove that no
        /// install replaced it.
        /// </summary>
        const string OldApp = "#!/bin/sh\nexit 0\n";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own server data folder,
        /// with its own updates and metrics subfolders.
        /// </summary>
        readonly string _data = Path.Combine(Path.GetTempPath(), "solrabex-updater-" + Guid.NewGuid().ToString("N"));
        readonly WebApplication _server;
        readonly IDisposable _scope;
        readonly MemoryConfigurationSource _settings = new MemoryConfigurationSource();

        public UpdaterTests()
        {
            // Port 0 lets the system choose a free port, so the real address must be read back
            // from Urls.
            _server = SolraBex.Stubs.StubServer.Start(new[] { "--port", "0", "--data", _data, "--email", "user@example.com", "--password", "pw" });
            var address = _server.Urls.First() + "/";
            _scope = ConfigurableManager.Initialize();
            // Values set on _settings later, in the constructor or in a test, are what the updater
            // reads through the configuration items.
            ConfigurableManager.AddSource(_settings);
            _settings.SetValue(HealthMetricsConfiguration.BaseAddress, address + "metrics/det");
            // As in the updater's own process, nobody has signed in.
            UserInfo.Domain = null;

            // Both folders are emptied and recreated so that files from an earlier test cannot
            // pass for an install or an unzip.
            foreach (var path in new[] { AutoUpdate.UpdaterLocalTempUnzippedDirectory.ValueAsPath, AutoUpdate.InstallLocation.ValueAsPath })
            {
                if (Directory.Exists(path))
                    Directory.Delete(path, true);
                Directory.CreateDirectory(path);
            }
            // With the zip gone, a test can assert that no download happened.
            File.Delete(AutoUpdate.UpdaterLocalTempPathZipped.ValueAsPath);
            File.WriteAllText(AutoUpdate.MainAppLocationLocal.ValueAsPath, OldApp);
            // This names updates/SolraBex.zip on the stub server; that file exists only after
            // Publish, which the missing-update test relies on.
            File.WriteAllText(AutoUpdate.JsonFilePathForCheckingStatusUpdate.ValueAsPath,
                new JObject { ["DownloadBaseUri"] = address + "updates/", ["DownloadRelativeUri"] = "SolraBex.zip" }.ToString());
        }

        public void Dispose()
        {
            _scope.Dispose();
            _server.DisposeAsync().AsTask().Wait();
        }

        [Fact]
        public async Task Updater_DownloadsInstallsReportsAndRelaunchesTheApp()
        {
            Publish();

            // As the program starts it: the loop runs until the updater closes its last window.
            NSApplication.AppDelegateType = typeof(UpdaterDelegate);
            // NSApplication.Main blocks until the app ends, so it gets its own long-running thread
            // while the test waits on the task.
            var run = Task.Factory.StartNew(() => { NSApplication.Init(); NSApplication.Main(new string[0]); }, TaskCreationOptions.LongRunning);
            Assert.True(SpinWait.SpinUntil(() => NSApplication.SharedApplication.Running, 10000));
            var viewModel = ViewModel();
            // The updater ends its loop itself after installing; 60 seconds caps a hang.
            await run.WaitAsync(TimeSpan.FromSeconds(60));

            // WebClient reports progress on pool threads, so the last value seen may fall short of 100.
            Assert.InRange(viewModel.ProgressPercentage, 2, 100);
            Assert.True(viewModel.IsUpdateInstalledSuccessfully);
            // The new app is at the install location and was started from there.
            Assert.True(SpinWait.SpinUntil(() => File.Exists(Launched), 5000));
            // The server stores each metrics post as a file under metrics/det. The two checks
            // expect one download status of 200 and the full set of install counters.
            var metrics = Directory.GetFiles(Path.Combine(_data, "metrics", "det")).Select(File.ReadAllText).ToArray();
            Assert.Contains(metrics, m => m.Contains("CloudDriveMac:AutoUpdateDownloadStatus:200=1:"));
            Assert.Contains(metrics, m => m.Contains("CloudDriveMac:AutoUpdate:DownloadSuccess=1, InstallationFailed=0, Installed=1, UpdateAvailable=1, UpdateCheckFailed=0:"));
        }

        [Fact]
        public void Updater_MissingUpdateClosesWithoutInstalling()
        {
            // Nothing was published, so the zip the location file names is missing and the update
            // check fails.
            var viewModel = Start();

            Assert.Equal(State.CloseApplication, viewModel.UpdaterDownloadingState);
            Assert.Equal(1, (int)viewModel.counters[Counters.UpdateCheckFailed]);
            Assert.False(File.Exists(AutoUpdate.UpdaterLocalTempPathZipped.ValueAsPath));
            Assert.Equal(OldApp, File.ReadAllText(AutoUpdate.MainAppLocationLocal.ValueAsPath));
        }

        [Fact]
        public void Updater_CancelConfirmedDuringTheDownloadClosesWithoutInstalling()
        {
            Publish();
            var viewModel = Start();
            // The 8 MB padding keeps the download running long enough for this state to be seen.
            Assert.Equal(State.Downloading, viewModel.UpdaterDownloadingState);

            // The Cancel button; the alert answers Yes.
            Assert.True(NSApplication.SharedApplication.SendAction(new Selector("DownloadCancelClicked:"), null, null));

            Assert.True(SpinWait.SpinUntil(() => viewModel.UpdaterDownloadingState == State.CloseApplication, 10000));
            // WebClient may still finish the zip when the cancel comes before its request is under way; a
            // finished download after Cancel is not installed either.
            Assert.False(SpinWait.SpinUntil(() => viewModel.UpdaterDownloadingState != State.CloseApplication, 2000));
            // The counter must stay 0 even when WebClient finishes the file after Cancel.
            Assert.Equal(0, (int)viewModel.counters[Counters.DownloadSuccess]);
            Assert.Equal(OldApp, File.ReadAllText(AutoUpdate.MainAppLocationLocal.ValueAsPath));
            Assert.False(File.Exists(Launched));
        }

        [Fact]
        public async Task Updater_AnEmptyAddressFallsBackToTheBackup_ACorruptUpdateLeavesTheOldAppInPlace()
        {
            // With both parts of the address empty, the updater falls back to
            // UpdaterRemoteBackupPath, which here names the same file on the server.
            File.WriteAllText(AutoUpdate.JsonFilePathForCheckingStatusUpdate.ValueAsPath,
                new JObject { ["DownloadBaseUri"] = "", ["DownloadRelativeUri"] = "" }.ToString());
            _settings.SetValue(AutoUpdate.UpdaterRemoteBackupPath, _server.Urls.First() + "/updates/SolraBex.zip");
            // Plain text is not a zip, so the download succeeds but the unzip cannot, and the old
            // app must stay in place.
            File.WriteAllText(Path.Combine(_data, "updates", "SolraBex.zip"), "a truncated download");
            var viewModel = new UpdateViewModel(new updater::SolraBex.UpdateDownloader(), new CancellationTokenSource());

            Assert.True(viewModel.StartDownloading());
            Assert.True(SpinWait.SpinUntil(() => viewModel.UpdaterDownloadingState == State.DownloadCompleted, 10000));
            await viewModel.StartInstalling();

            Assert.Equal(OldApp, File.ReadAllText(AutoUpdate.MainAppLocationLocal.ValueAsPath));
        }

        [Fact]
        public void Updater_AFailedDownloadIsReportedAsAnError()
        {
            Publish();
            // The folder "missing" is never created, so saving the download fails and the state
            // must become DownloadingErrored.
            _settings.SetValue(AutoUpdate.UpdaterLocalTempPathZipped, Path.Combine(_data, "missing", "SolraBex.zip"));
            var viewModel = new UpdateViewModel(new updater::SolraBex.UpdateDownloader(), new CancellationTokenSource());

            Assert.True(viewModel.StartDownloading());
            Assert.True(SpinWait.SpinUntil(() => viewModel.UpdaterDownloadingState == State.DownloadingErrored, 10000));
        }

        static string Launched
        {
            // The published script creates this file next to itself when it runs, so its presence
            // shows the new app was started from the install location.
            get { return Path.Combine(AutoUpdate.InstallLocation.ValueAsPath, "launched"); }
        }

        /// <summary>
        /// The update the server hands out: a zip holding the new app, a script that notes its start and
        /// then megabytes of padding, so that the download takes a while.
        /// </summary>
        void Publish()
        {
            // 8 << 20 = 8,388,608 bytes. Seed 1 gives the same bytes on every run, and
            // NoCompression keeps the zip at about this size.
            var padding = new byte[8 << 20];
            new Random(1).NextBytes(padding);
            using (var zip = ZipFile.Open(Path.Combine(_data, "updates", "SolraBex.zip"), ZipArchiveMode.Create))
            {
                // The entry takes the file name of UpdaterLocalTempPath, which is the name the
                // updater looks for after unzipping.
                var entry = zip.CreateEntry(Path.GetFileName(AutoUpdate.UpdaterLocalTempPath.ValueAsPath), CompressionLevel.NoCompression);
                // Octal 100755 is a regular file with rwxr-xr-x permissions. Zip keeps Unix modes
                // in the top 16 bits of the external attributes, so the extracted script is
                // executable.
                entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
                using (var stream = entry.Open())
                {
                    // $(dirname "$0") puts the launched marker in the folder the script runs from.
                    var script = Encoding.ASCII.GetBytes("#!/bin/sh\ntouch \"$(dirname \"$0\")/launched\"\nexit 0\n");
                    stream.Write(script, 0, script.Length);
                    // The padding follows exit 0, so the shell stops before reading it as
                    // commands.
                    stream.Write(padding, 0, padding.Length);
                }
            }
        }

        /// <summary>
        /// What FinishedLaunching starts, without the main loop (the main thread's work runs in place).
        /// </summary>
        static UpdateViewModel Start()
        {
            // DownloadUpdate opens the updater window and begins the check on the calling thread,
            // with no event loop running.
            new UpdaterDelegate().DownloadUpdate();
            return ViewModel();
        }

        static UpdateViewModel ViewModel()
        {
            UpdaterWindowController controller = null;
            // This polls for up to 10 seconds for the newest window whose controller is the
            // updater's and whose view model is set. The assignment inside the lambda keeps the
            // controller that was found.
            Assert.True(SpinWait.SpinUntil(() => (controller = NSApplication.SharedApplication.Windows.Select(w => w.WindowController).OfType<UpdaterWindowController>().LastOrDefault()) != null
                                                 && controller.MyUpdateDownloaderVM != null, 10000));
            return controller.MyUpdateDownloaderVM;
        }
    }
}
