/*
 * Checks settings sources, the health and business metric loggers and uploaders, the network probe
 * and a few core utilities against a stub server of its own. Settings opens a ConfigurableManager
 * scope with an empty in-memory source that each test fills and disposes at the end. The metric
 * loggers start only once per process, through LoggersStarted, and write to the shared Logs
 * folder. Tests read the live file and the rolled files by the names the LogName settings yield.
 * Eventually polls a condition, because logging, exports and uploads are only seen to finish
 * later.
 */
namespace SolraBex.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Threading;
    using System.Threading.Tasks;
    using CloudDriveCore;
    using Newtonsoft.Json.Linq;
    using SolraBex.Configuration;
    using SolraBex.Configuration.Items;
    using SolraBex.Configuration.Sources;
    using SolraBex.Diagnostics;
    using SolraBex.Diagnostics.Logging;
    using SolraBex.Diagnostics.Logging.Backends;
    using SolraBex.Diagnostics.Metrics;
    using SolraBex.Services;
    using SolraBex.Services.Account;
    using Xunit;

    /// <summary>
    /// Settings, logging back-ends, metric uploads and the network probe, against the stub server.
    /// </summary>
    public class CoreTests
    {
        /// <summary>
        /// One temp root per run holds the server data, the log files, the export folder and the
        /// cached remote file.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "solrabex-core-" + Guid.NewGuid().ToString("N"));
        private static readonly string Data = Path.Combine(Root, "server");
        private static readonly string Logs = Path.Combine(Root, "logs");
        /// <summary>
        /// Started once on a free port; the trailing slash lets relative paths be appended.
        /// </summary>
        private static readonly Lazy<string> Server = new Lazy<string>(() =>
            SolraBex.Stubs.StubServer.Start(new[] { "--port", "0", "--data", Data, "--email", "core@example.com", "--password", "pw", "--quota", "1000000" }).Urls.First() + "/");

        /// <summary>
        /// The metric loggers start once for the test process, as the app starts them once, with
        /// small files so that a few metrics roll them.
        /// </summary>
        private static readonly Lazy<bool> LoggersStarted = new Lazy<bool>(() =>
        {
            Directory.CreateDirectory(Logs);
            // The settings exist only while Start runs, in their own scope. The 1000-byte file
            // limit lets the forty metrics of one test roll several files.
            using (Settings(out var memory))
            {
                memory.SetValue(HealthMetricsConfiguration.LogRoot, Logs);
                memory.SetValue(BusinessMetricsConfiguration.LogRoot, Logs);
                memory.SetValue(HealthMetricsConfiguration.MaxPerFileBytes, 1000);
                memory.SetValue(BusinessMetricsConfiguration.MaxPerFileBytes, 1000);
                // Both loggers report to TestLog.Bus, where tests watch for events such as
                // UploadFailed.
                HealthMetricLogger.Start(TestLog.Bus, TestLog.Bus);
                BusinessMetricLogger.Start(TestLog.Bus, TestLog.Bus);
            }
            return true;
        });

        /// <summary>
        /// Returns the Initialize scope for the caller to dispose, and hands back the memory source
        /// so the test can set values after it has been added.
        /// </summary>
        private static IDisposable Settings(out MemoryConfigurationSource memory)
        {
            var scope = ConfigurableManager.Initialize();
            memory = new MemoryConfigurationSource();
            ConfigurableManager.AddSource(memory);
            return scope;
        }

        /// <summary>
        /// Polls every 50 ms. The condition is checked before the deadline, so a condition that
        /// becomes true just in time passes; otherwise the test fails with "timed out".
        /// </summary>
        private static void Eventually(Func<bool> condition, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(50);
            }
        }

        private static string[] Rolled(Configurable<string> logName)
        {
            // LogName is a format with one {0} placeholder, and splitting on it gives a prefix and
            // a suffix. For "hm.{0}.log", "hm.17.log" counts as rolled, while "hm.current.log"
            // does not, because only digits may sit between them. An empty middle also passes All.
            string[] parts = logName.Value.Split("{0}");
            return Directory.GetFiles(Logs).Select(Path.GetFileName)
                            .Where(n => n.StartsWith(parts[0]) && n.EndsWith(parts[1]) && n.Substring(parts[0].Length, n.Length - parts[0].Length - parts[1].Length).All(char.IsDigit))
                            .ToArray();
        }

        private static string Live(Configurable<string> logName)
        {
            // The live file is the LogName with "current" in place of {0}. A missing file reads as
            // empty, so Eventually can wait for it to appear.
            string path = Path.Combine(Logs, string.Format(logName.Value, "current"));
            return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
        }

        [Fact]
        public void ExportedRemoteFileIsDownloadedCachedAndOverridesDefaults()
        {
            string folder = Path.Combine(Root, "export");
            using (Settings(out var memory))
            {
                // Writes the Remote-option configurables of the core assembly to Remote.json,
                // tagged "exported". The test waits until the file ends in a closing brace, taken
                // as a sign that the whole JSON is written.
                ConfigurableManager.ExportConfigurables(new[] { typeof(ClientInfo).Assembly.GetName() }, ConfigurableOption.Remote, folder, new[] { "exported" });
                string exported = Path.Combine(folder, "Remote.json");
                Eventually(() => File.Exists(exported) && File.ReadAllText(exported).EndsWith("}"));

                var file = JObject.Parse(File.ReadAllText(exported));
                var settings = (JObject)file["SolraBex"]["Configurables"]["SolraBex.Core"];
                // The tag list sits under the module version. MaxLogFiles is exported as its
                // default of 5, and S3Configuration is not exported at all.
                Assert.Equal("exported", (string)file["SolraBex"][ClientInfo.ModuleVersion.Value][0]);
                Assert.Equal("5", (string)settings["HealthMetricsConfiguration"]["MaxLogFiles"]);
                Assert.Null(settings["S3Configuration"]);

                // The local copy downloads the file every second, its own Interval; the server holds the edited file.
                settings["S3Configuration"] = new JObject { ["IsDownloadEnabled"] = "true", ["Interval"] = "00:00:01", ["BaseAddress"] = Server.Value + "config/", ["RelativeUri"] = "remote.json" };
                // Large, so that it loads slower than the refreshes start, as at a cold start.
                settings["Padding"] = new string('x', 20 << 20);
                // The cached copy keeps the padding and MaxLogFiles 5. The server copy, written
                // after the padding is removed and the value raised to 7, is small.
                string cached = Path.Combine(Root, "cache", "remote.json");
                Directory.CreateDirectory(Path.GetDirectoryName(cached));
                File.WriteAllText(cached, file.ToString());
                settings.Remove("Padding");
                settings["HealthMetricsConfiguration"]["MaxLogFiles"] = "7";
                File.WriteAllText(Path.Combine(Data, "config", "remote.json"), file.ToString());
                // The local path is set before the remote source is added, so the source finds the
                // cached copy.
                memory.SetValue(S3Configuration.LocalPath, cached);

                // As the app adds it: the download replaces the local copy.
                using (var remote = new S3ConfigurationSource("Remote", new HttpClientProvider(null)))
                {
                    ConfigurableManager.AddSource(remote);
                    // Waits up to 5 seconds for the downloaded 7 to replace the cached 5.
                    Eventually(() => HealthMetricsConfiguration.MaxLogFiles.Value == 7, 5);
                }
                // The cache now holds exactly the server's file, with the padding gone.
                Assert.Equal(file.ToString(), File.ReadAllText(cached));
            }

            // The next start reads the kept copy before any download.
            using (Settings(out var memory))
            {
                memory.SetValue(S3Configuration.LocalPath, Path.Combine(Root, "cache", "remote.json"));
                // With memory settings only, the default 5 applies.
                Assert.Equal(5, HealthMetricsConfiguration.MaxLogFiles.Value);
                using (var remote = new S3ConfigurationSource("Remote", new HttpClientProvider(null)))
                {
                    ConfigurableManager.AddSource(remote);
                    // No waiting here: adding the source reads the kept copy at once, giving 7.
                    Assert.Equal(7, HealthMetricsConfiguration.MaxLogFiles.Value);
                }
            }
        }

        [Fact]
        public void MetricsLandInRollingFilesThatRollAtTheSizeLimit()
        {
            // Starts the shared loggers on first use; a later test reuses them.
            Assert.True(LoggersStarted.Value);

            CrashReporter.LogHealthMetric(CrashMetricCounters.Crashed);
            BusinessMetrics.Fire(BusinessMetricEventName.AppLaunched, "first", 3);
            // Health lines carry the counter and its count separated by colons, while business
            // lines are JSON; both are awaited in the live files.
            Eventually(() => Live(HealthMetricsConfiguration.LogName).Contains("CloudDriveMac:Crash:Crashed=1:CrashReporter"));
            Eventually(() => Live(BusinessMetricsConfiguration.LogName).Contains("\"EventName\":\"AppLaunched\",\"Status\":\"None\",\"Details\":\"first\",\"Value\":3"));

            // Forty events against a 1000-byte limit roll several files and push the "first" event
            // out of the kept ones.
            for (int i = 0; i < 40; i++)
            {
                BusinessMetrics.Fire(BusinessMetricEventName.ButtonClicked, "metric " + i);
            }
            Eventually(() => Live(BusinessMetricsConfiguration.LogName).Contains("metric 39"));

            // Files stay within the limit, and only the newest MaxLogFiles are kept.
            string[] rolled = Rolled(BusinessMetricsConfiguration.LogName);
            // Exactly MaxLogFiles rolled files remain, each between 1 and 1000 bytes long.
            Assert.Equal(BusinessMetricsConfiguration.MaxLogFiles.Value, rolled.Length);
            Assert.All(rolled, name => Assert.InRange(new FileInfo(Path.Combine(Logs, name)).Length, 1, 1000));
            Assert.DoesNotContain("first", string.Concat(rolled.Select(name => File.ReadAllText(Path.Combine(Logs, name)))));
        }

        [Fact]
        public void UploadLogsSendsRolledFilesAndDeletesOnlyThoseTheServerTook()
        {
            Assert.True(LoggersStarted.Value);
            // Set when the uploader reports UploadFailed on the bus, which is how the test knows
            // the refused upload has finished.
            var refused = new ManualResetEventSlim();
            using (TestLog.Bus.OfType<LogEvent>().Where(e => e.Name == "UploadFailed").Subscribe(_ => refused.Set()))
            using (Settings(out var memory))
            {
                memory.SetValue(HealthMetricsConfiguration.LogRoot, Logs);
                memory.SetValue(BusinessMetricsConfiguration.LogRoot, Logs);
                // Both uploaders post to stub paths that take uploads; later, only the health
                // address is switched to one the server refuses.
                memory.SetValue(HealthMetricsConfiguration.BaseAddress, Server.Value + "metrics/det/DETLogServlet");
                memory.SetValue(BusinessMetricsConfiguration.BaseAddress, Server.Value + "metrics/forester");

                CrashReporter.LogHealthMetric(CrashMetricCounters.BackgroundCrash);
                BusinessMetrics.Fire(BusinessMetricEventName.Logout, "uploaded");
                Eventually(() => Live(HealthMetricsConfiguration.LogName).Contains("BackgroundCrash") && Live(BusinessMetricsConfiguration.LogName).Contains("uploaded"));

                new DETMetricUploader(new HttpClientProvider(null), null).UploadLogs();
                new ForesterUploader(new HttpClientProvider(null)).UploadLogs();

                // After the upload, neither live file holds its metric and no rolled files remain,
                // so uploading rolls the live file and deletes what was sent.
                Eventually(() => !Live(HealthMetricsConfiguration.LogName).Contains("BackgroundCrash") && Rolled(HealthMetricsConfiguration.LogName).Length == 0);
                Eventually(() => !Live(BusinessMetricsConfiguration.LogName).Contains("uploaded") && Rolled(BusinessMetricsConfiguration.LogName).Length == 0);
                string[] det = Directory.GetFiles(Path.Combine(Data, "metrics", "det"));
                // The server stores the health upload under a name ending in
                // "-SolraBex.hmetrics.<digits>.log", so the file is matched both by content and by
                // that pattern.
                Assert.Contains(det, f => File.ReadAllText(f).Contains("Crash:BackgroundCrash=1") && System.Text.RegularExpressions.Regex.IsMatch(f, @"-SolraBex\.hmetrics\.\d+\.log$"));
                Assert.Contains(Directory.GetFiles(Path.Combine(Data, "metrics", "forester")), f => File.ReadAllText(f).Contains("\"Details\":\"uploaded\""));

                // An address the server refuses leaves the rolled file for the next upload.
                memory.SetValue(HealthMetricsConfiguration.BaseAddress, Server.Value + "metrics/refused/DETLogServlet");
                // A new metric is logged after the address change, so the refused upload can leave
                // only its file.
                CrashReporter.LogHealthMetric(CrashMetricCounters.ForegroundCrash);
                Eventually(() => Live(HealthMetricsConfiguration.LogName).Contains("ForegroundCrash"));
                new DETMetricUploader(new HttpClientProvider(null), null).UploadLogs();

                // The refused upload finishes in the background, so the test waits for
                // UploadFailed before checking that the single rolled file is kept with the metric
                // in it.
                Assert.True(refused.Wait(TimeSpan.FromSeconds(20)));
                string kept = Assert.Single(Rolled(HealthMetricsConfiguration.LogName));
                Assert.Contains("ForegroundCrash", File.ReadAllText(Path.Combine(Logs, kept)));
            }
        }

        [Fact]
        public async Task NetworkDetectorNeedsTheProbeBody()
        {
            using (Settings(out var memory))
            {
                // The full probe path answers with the body the detector needs; the bare probe/
                // path below lacks that body, so the check turns false.
                memory.SetValue(NetworkDetector.NetworkCheckerRemoteAddress, Server.Value + "probe/is_the_internet_accessible");
                var detector = new NetworkDetector(new Amazon.Auth.Map.Mac.NetworkChangeEventSource(), new Platform.Utility.PowerModeChangeEventListener());
                Assert.True(await detector.CheckAvailabilityAsync());
                await detector.WaitForInternetAvailabilityAsync();

                memory.SetValue(NetworkDetector.NetworkCheckerRemoteAddress, Server.Value + "probe/");
                Assert.False(await detector.CheckAvailabilityAsync());
                detector.Dispose();
            }
        }

        /// <summary>
        /// An account service whose first endpoint request fails as on a network error.
        /// </summary>
        private class FlakyAccounts : ADriveAccountService
        {
            /// <summary>
            /// The endpoint that the second request reports; the test expects ResolvedEndpoint to
            /// equal it.
            /// </summary>
            public static readonly Uri Endpoint = new Uri("https://endpoint.example/drive/");
            /// <summary>
            /// Counts calls to GetEndpointsExternalAsync; only the first call, while the count is
            /// still zero, throws.
            /// </summary>
            private int _calls;

            public Task<ServiceResponse> CreateAccountAsync(CancellationToken cancellationToken) => Task.FromResult(new ServiceResponse(RequestStatus.Success));

            public Task<AccountDetailsResponse> GetAccountDetailsAsync(CancellationToken cancellationToken) => Task.FromResult(new AccountDetailsResponse());

            public async Task<EndpointResponse> GetEndpointsExternalAsync(CancellationToken cancellationToken)
            {
                // Completes asynchronously, as a real request would, before it either throws or
                // answers.
                await Task.Yield();
                if (_calls++ == 0)
                {
                    throw new System.Net.Http.HttpRequestException("network down");
                }
                return new EndpointResponse { StatusCode = RequestStatus.Success, CustomerExists = true, Endpoint = Endpoint };
            }
        }

        [Fact]
        public async Task EndpointRefreshRunsAgainAfterAFailedOne()
        {
            using (Settings(out _))
            {
                var source = new ADriveConfigurationSource("ADrive", new FlakyAccounts());
                ConfigurableManager.AddSource(source);
                // The first refresh throws the network error. The second must run again rather
                // than reuse the failed attempt, and its endpoint becomes ResolvedEndpoint.
                await Assert.ThrowsAsync<System.Net.Http.HttpRequestException>(() => source.RefreshEndpointAsync(CancellationToken.None));
                await source.RefreshEndpointAsync(CancellationToken.None);
                Assert.Equal(FlakyAccounts.Endpoint, ADriveConfiguration.ResolvedEndpoint.Value);
            }
        }

        [Fact]
        public void DisabledCustomCursorButtonTakesTheDisabledColor()
        {
            // 001 has a CustomCursorButton of the same name, so the core library's is taken from its assembly.
            dynamic button = Activator.CreateInstance(typeof(ClientInfo).Assembly.GetType("SolraBex.CustomCursorButton"));
            button.Title = "Upload";
            button.NormalColor = MonoMac.AppKit.NSColor.Black;
            button.DisabledColor = MonoMac.AppKit.NSColor.White;
            button.Enabled = false;
            // With Enabled false, the attributed title must carry DisabledColor as its foreground
            // colour at index 0.
            MonoMac.Foundation.NSAttributedString title = button.AttributedTitle;
            Assert.Same(MonoMac.AppKit.NSColor.White, title.GetAttribute(MonoMac.Foundation.NSAttributedString.ForegroundColorAttributeName, 0, out _));
        }

        [Fact]
        public void LinkWithoutAFormatStillEndsInTheNoBrowserMessage()
        {
            // Callback has no entry in the link formats, and no browser opens any URL.
            var unable = new ManualResetEventSlim();
            using (TestLog.Bus.Where(e => e.ToString().Contains("\"EventName\":\"UnableToLaunchLink\",\"Status\":\"None\",\"Details\":\"Callback\"")).Subscribe(_ => unable.Set()))
            using (Settings(out _))
            {
                // Both launch paths throw, so the command can only end in the no-browser path.
                Action<string> noBrowser = url => throw new InvalidOperationException("no browser");
                var command = (ReactiveUI.Legacy.ReactiveCommand)new SolraBex.Utility.LinkCommandFactory(UserLinks.LinkFormats, noBrowser, noBrowser).GetCommand(SolraBex.Utility.UserLink.Callback);
                Exception thrown = null;
                // ThrownExceptions collects anything the command lets escape; the test expects
                // nothing there, and an UnableToLaunchLink metric with Callback as its details.
                using (command.ThrownExceptions.Subscribe(e => thrown = e))
                {
                    command.Execute(null);
                    // Waits until the command can run again, which means its execution has ended.
                    Eventually(() => command.CanExecute(null));
                }
                Assert.Null(thrown);
                Assert.True(unable.IsSet);
            }
        }

        private class Worker : SolraBex.Utility.Threading.BackgroundThread
        {
            /// <summary>
            /// Run queues an action on the background thread through Dispatch.
            /// </summary>
            public void Run(Action action) => Dispatch(action);
        }

        [Fact]
        public void BackgroundThreadGoesOnAfterAFailedAction()
        {
            var worker = new Worker();
            var ran = new ManualResetEventSlim();
            // The second action can only set the event if the worker keeps running after the first
            // one threw; otherwise the 10-second wait fails the test.
            worker.Run(() => throw new InvalidOperationException("failed"));
            worker.Run(ran.Set);
            Assert.True(ran.Wait(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void PathFixDropsTheRootBeforeReplacingCharacters()
        {
            // The leading slash is dropped before the separators become underscores, so the result
            // has no leading underscore.
            Assert.Equal("Users_me_notes.txt", SolraBex.Utility.PathUtilityCore.PathFix("/Users/me/notes.txt"));
        }
    }
}
