/*
 * Exercises uploads, downloads and account quota through the transfer and account view models.
 * Each test starts its own stub server on a free port with its own data folder, and signs in
 * through TestSession. Start must run first, because it creates the server, the session and the
 * AccountViewModel that NewUpload and NewDownload pass to each transfer view model. Results are
 * read from the view models and, through ServerTree, from the server's state.json and content
 * files. Dispose fires the shared halt subject, then closes the session's configuration scope and
 * stops the server.
 */
namespace SolraBex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reactive;
    using System.Reactive.Linq;
    using System.Reactive.Subjects;
    using System.Reactive.Threading.Tasks;
    using System.Text.Json.Nodes;
    using System.Threading;
    using Amazon.Auth.Map.Mac;
    using CloudDriveCore;
    using Microsoft.AspNetCore.Builder;
    using Newtonsoft.Json.Linq;
    using Platform.Utility;
    using ReactiveUI;
    using SolraBex.Configuration;
    using SolraBex.Diagnostics.Logging.Metrics;
    using SolraBex.Configuration.Items;
    using SolraBex.Services;
    using SolraBex.Services.Authentication;
    using SolraBex.Services.Authentication.Panda;
    using SolraBex.Services.Backoff;
    using SolraBex.Services.CDS;
    using SolraBex.Services.Storage.CDS;
    using SolraBex.UXModels.Transfer;
    using SolraBex.ViewModels.Transfer;
    using Xunit;

    /// <summary>
    /// Uploads, downloads and the account, through the view models as the main window gets them,
    /// against the stub server with a tree of files made here.
    /// </summary>
    public class TransferTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per test instance keeps local and server files from being shared between
        /// tests.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "solrabex-transfers-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Given to every view model as its halt signal; Dispose fires it once.
        /// </summary>
        private readonly Subject<Unit> _halt = new Subject<Unit>();
        private WebApplication _server;
        private TestSession _session;
        private AccountViewModel _account;

        public void Dispose()
        {
            _halt.OnNext(Unit.Default);
            _session?.Dispose();
            _server?.StopAsync().Wait();
        }

        private string Data => Path.Combine(_dir, "server");

        /// <summary>
        /// The default quota is 100 MiB (104857600 bytes). Tests pass a small quota to reach the
        /// over-quota and near-quota cases.
        /// </summary>
        private void Start(long quota = 100 * 1024 * 1024)
        {
            Directory.CreateDirectory(Data);
            _server = SolraBex.Stubs.StubServer.Start(new[] { "--port", "0", "--data", Data, "--email", "user@example.com", "--password", "secret", "--quota", quota.ToString() });
            _session = TestSession.SignIn(_server.Urls.First(), "user@example.com", "secret");
            // The upload and download view models get this account view model, which starts
            // fetching quota and usage here.
            _account = new AccountViewModel(_session.Storage, _halt, new QuotaHandler());
            _account.StartFetchAccountMetrics();
        }

        private UploadViewModel NewUpload() =>
            new UploadViewModel(new UploadQueueModel(_session.Detector), _session.Storage, _halt, _session.Detector,
                                _session.NetworkChanges, _session.PowerChanges, _account);

        private DownloadViewModel NewDownload() =>
            new DownloadViewModel(new DownloadQueueModel(_session.Storage, _session.Detector), _session.Storage, _halt, _session.Detector,
                                  _session.NetworkChanges, _session.PowerChanges, _account, () => true);

        /// <summary>Files (path below the root, content) of a new local tree.</summary>
        private string MakeTree(string name, params (string Path, string Content)[] entries)
        {
            var root = Path.Combine(_dir, "local", name);
            foreach (var (path, content) in entries)
            {
                // Each file's parent folders are created first, so nested paths such as
                // Drop/sub/b.txt work.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
                File.WriteAllText(Path.Combine(root, path), content);
            }
            return root;
        }

        /// <summary>Path below the drive root -> content (null for a folder), from the server's data folder.</summary>
        private Dictionary<string, byte[]> ServerTree()
        {
            // Keeps only nodes whose status is AVAILABLE, keyed by id. Nodes in any other status
            // are left out of the tree.
            var nodes = JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "state.json")))["nodes"].AsObject()
                .Select(p => p.Value).Where(n => (string)n["status"] == "AVAILABLE").ToDictionary(n => (string)n["id"]);
            // Walks the first parent up to the root. A child of the root is its bare name, and
            // deeper nodes append "/" and their name to the parent's path. For example, a.txt in
            // Drop under the root becomes Drop/a.txt. The root itself gives null.
            string PathOf(JsonNode n) => (bool)n["isRoot"] ? null
                : nodes[(string)n["parents"][0]] is var parent && (bool)parent["isRoot"] ? (string)n["name"] : PathOf(parent) + "/" + (string)n["name"];
            // Folders map to null, and files map to the bytes stored under the node's id in the
            // content folder.
            return nodes.Values.Where(n => !(bool)n["isRoot"]).ToDictionary(PathOf,
                n => (string)n["kind"] == "FILE" ? File.ReadAllBytes(Path.Combine(Data, "content", (string)n["id"])) : null);
        }

        private static void WaitFor(Func<bool> condition, int seconds = 30)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            // Checks the condition before the deadline, so a condition that is already true
            // returns at once. Otherwise it retries every 50 ms and fails with "timed out" once
            // the given seconds pass.
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < end, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>Chooses the paths as the upload button does and waits for the transfer to end.</summary>
        private static void Upload(UploadViewModel upload, params string[] paths)
        {
            // Skip(1) drops the current State that WhenAnyValue emits on subscribe, so a Completed
            // state left by an earlier upload does not end the wait. Subscribing before Execute
            // means a fast transfer's change is still seen.
            var ended = upload.WhenAnyValue(u => u.State).Skip(1).FirstAsync(s => s == TransferState.Completed || s == TransferState.Errored).ToTask();
            upload.SelectFolderAndUploadCommand.Execute(paths);
            // Wait returns false if neither state arrives within 60 seconds.
            Assert.True(ended.Wait(TimeSpan.FromSeconds(60)), "timed out");
        }

        [Fact]
        public void Upload_NameThatExistsAndFilePastTheQuotaAreListedAsErrors()
        {
            // With a 1000-byte quota, the 5-byte "first" fits and the 2000-byte big.bin does not.
            Start(quota: 1000);
            var root = MakeTree("Errors", ("taken.txt", "first"), ("big.bin", new string('x', 2000)));
            var upload = NewUpload();
            // This puts taken.txt on the drive, so the second upload of the same name conflicts.
            Upload(upload, Path.Combine(root, "taken.txt"));
            Assert.Equal(0, upload.ErrorCount);

            Upload(upload, Path.Combine(root, "taken.txt"), Path.Combine(root, "big.bin"));

            // Errors on single files still end the transfer as Completed, not Errored.
            Assert.Equal(TransferState.Completed, upload.State);
            Assert.Equal(2, upload.ErrorCount);
            var errors = upload.GetErrors().ToDictionary(e => Path.GetFileName(e.ErrorPath), e => e.ErrorState);
            Assert.Equal(TransferErrorState.ObjectConflict, errors["taken.txt"]);
            Assert.Equal(TransferErrorState.FilePutsAccountOverQuota, errors["big.bin"]);
            // Only the first taken.txt reached the server.
            Assert.Single(ServerTree());
        }

        [Fact]
        public void Upload_RetriesAFailedFileUntilTheAttemptLimit()
        {
            Start();
            var root = MakeTree("Retry", ("once.txt", "retried"), ("never.txt", "given up"));
            var retries = new List<UploadRetriesHealthMetric>();
            // Each report's counter keys are collected. The lock guards the list against reports
            // arriving on other threads.
            using (TestLog.Bus.OfType<Metric<UploadRetriesHealthMetric>>().Subscribe(e => { lock (retries) retries.AddRange(e.Counters.Keys); }))
            {
                var upload = NewUpload();
                var http = new System.Net.Http.HttpClient();
                http.PostAsync(_server.Urls.First() + "/stub/fail-once?status=400&count=1&prefix=/content", null).Wait();
                Upload(upload, Path.Combine(root, "once.txt"));
                Assert.Equal(0, upload.ErrorCount);
                // That one retry produced exactly one retry metric.
                Assert.Single(retries);

                // A hundred failures outlast every attempt, so never.txt is given up.
                http.PostAsync(_server.Urls.First() + "/stub/fail-once?status=400&count=100&prefix=/content", null).Wait();
                Upload(upload, Path.Combine(root, "never.txt"));

                Assert.Equal(TransferErrorState.UnknownError, Assert.Single(upload.GetErrors()).ErrorState);
                // One entry comes from once.txt, and the remaining UploadMaxTransferAttempts
                // entries come from never.txt.
                Assert.Equal(1 + Configurables.UploadMaxTransferAttempts.Value, retries.Count);
                Assert.Equal(UploadRetriesHealthMetric.MaxRetriesExceeded, retries.Last());
                Assert.Equal(new[] { "once.txt" }, ServerTree().Keys);
            }
        }

        [Fact]
        public void Upload_FolderThatCannotBeMadeInTheCloudEndsTheEnumeration()
        {
            Start();
            // The drive holds a file named like the dropped folder, so no folder of that name can be made.
            var upload = NewUpload();
            // Uploading a file named Drop first puts a file of that name at the drive root.
            Upload(upload, Path.Combine(MakeTree("File", ("Drop", "a file")), "Drop"));
            var root = MakeTree("Folder", ("Drop/sub/b.txt", "beta"));

            // Drop cannot be made as a folder over that file, and the upload must still finish and
            // stop enumerating rather than hang.
            Upload(upload, Path.Combine(root, "Drop"));

            Assert.Equal(TransferState.Completed, upload.State);
            Assert.False(upload.Enumerating);
        }

        [Fact]
        public void Download_RootThatCannotBeFetchedEndsAsErrored()
        {
            Start();
            var download = NewDownload();
            // A new, empty folder is used as the destination.
            download.DestinationPath = Directory.CreateDirectory(Path.Combine(_dir, "downloads")).FullName;
            // Two failures: the account's first file count may take one of them.
            new System.Net.Http.HttpClient().PostAsync(_server.Urls.First() + "/stub/fail-once?status=400&count=2&prefix=/drive/v1/nodes", null).Wait();

            download.Start.Execute(null);

            // Errored rather than Completed, because the root's nodes could not be fetched.
            WaitFor(() => download.State == TransferState.Errored);
        }

        [Fact]
        public void Download_AFileThatFailsIsListedAsAnError()
        {
            Start();
            var root = MakeTree("Drop", ("a.txt", "alpha"), ("b.txt", "beta"));
            // Uploading the whole tree puts Drop, holding a.txt and b.txt, on the drive.
            Upload(NewUpload(), root);
            var destination = Path.Combine(_dir, "downloads");
            Directory.CreateDirectory(Path.Combine(destination, "Drop"));
            // A local a.txt with different content makes that file conflict on download.
            File.WriteAllText(Path.Combine(destination, "Drop", "a.txt"), "changed here");
            var download = NewDownload();

            download.DestinationPath = destination;
            download.Start.Execute(null);
            WaitFor(() => download.State == TransferState.Completed);

            var error = Assert.Single(download.GetErrors());
            Assert.Equal(TransferErrorState.ObjectConflict, error.ErrorState);
            // The error path is given below the destination, with a "/" separator.
            Assert.Equal("Drop/a.txt", error.ErrorPath);
            Assert.Equal(1, download.ErrorCount);
            Assert.Equal("beta", File.ReadAllText(Path.Combine(destination, "Drop", "b.txt")));
            // The conflicting local file is left as it was, while b.txt is still downloaded.
            Assert.Equal("changed here", File.ReadAllText(Path.Combine(destination, "Drop", "a.txt")));
        }

        [Fact]
        public void Account_ReportsQuotaStateUsageAndPrimeFromTheServer()
        {
            Start(quota: 1000);
            var root = MakeTree("Used", ("used.bin", new string('u', 950)));
            // 950 of 1000 bytes used leaves 50, less than a tenth of the quota, so the state is
            // Near.
            Upload(NewUpload(), Path.Combine(root, "used.bin"));

            // A new account view model, so its first fetch already sees the uploaded file.
            var account = new AccountViewModel(_session.Storage, _halt, new QuotaHandler());
            account.StartFetchAccountMetrics();
            // Both fetches must finish, and then WaitFor polls until the view model shows the
            // uploaded file's usage and count.
            Assert.True(account.AwaitQuotaTask().Wait(TimeSpan.FromSeconds(30)) && account.AwaitUsageTask().Wait(TimeSpan.FromSeconds(30)));
            WaitFor(() => account.QuotaState != AccountQuotaStates.Unknown && account.AccountUsageTotalBytes == 950 && account.FileTotal == 1);

            Assert.Equal(AccountQuotaStates.Near, account.QuotaState);
            Assert.Equal(1000, account.AccountQuotaBytes);
            Assert.Equal(50, account.AccountQuotaAvailableBytes);
            Assert.False(account.IsPrimeAvailable);
            Assert.False(account.IsUnlimitedEverything);
        }

        [Theory]
        [InlineData(0, 0, AccountQuotaStates.Unknown)]
        [InlineData(1000, 0, AccountQuotaStates.Over)]
        [InlineData(1000, 99, AccountQuotaStates.Near)]
        [InlineData(1000, 100, AccountQuotaStates.Fine)]
        public void QuotaHandler_NearBelowATenthLeftOverWhenNoneLeft(long quota, long available, AccountQuotaStates expected)
        {
            // A zero quota gives Unknown. With a quota of 1000, 0 left is Over, 99 left (under a
            // tenth) is Near, and 100 left is Fine.
            Assert.Equal(expected, new QuotaHandler().HandleQuotaResponse(new CDSGetQuotaResponse { quota = quota, available = available }));
        }

        /// <summary>
        /// The services as AppDelegateModel and MapContainer build them, with the settings pointed
        /// at the stub server, signed in with the server's account.
        /// </summary>
        private sealed class TestSession : IDisposable
        {
            private IDisposable _scope;

            public NetworkDetector Detector { get; private set; }
            public NetworkChangeEventSource NetworkChanges { get; private set; }
            public PowerModeChangeEventListener PowerChanges { get; private set; }
            public CDSStorageService Storage { get; private set; }

            public static TestSession SignIn(string url, string email, string password)
            {
                // Each session opens its own configuration scope, which is disposed with the
                // session.
                var session = new TestSession { _scope = ConfigurableManager.Initialize() };
                var auth = new Uri(url + "/auth/");
                // Points the drive, the probe and three sign-in regions at this test's server.
                // RegionMapByCountry holds only UserInfo.AuthCountry.
                ConfigurableManager.AddSource(new Settings()
                    .Set(CDSConfiguration.CDSExternalBaseUri, new Uri(url + "/drive/v1/"))
                    .Set(NetworkDetector.NetworkCheckerRemoteAddress, url + "/probe/is_the_internet_accessible")
                    .Set(PandaConfiguration.RegionMap, new[] { "en-US", "ja-JP", "zh-CN" }.ToDictionary(region => region, region => auth))
                    .Set(PandaConfiguration.RegionMapByCountry, new Dictionary<string, Uri> { { UserInfo.AuthCountry, auth } }));

                session.NetworkChanges = new NetworkChangeEventSource();
                session.PowerChanges = new PowerModeChangeEventListener();
                // The detector listens to the same change sources that the view models are given.
                session.Detector = new NetworkDetector(session.NetworkChanges, session.PowerChanges);
                // The probe must succeed before sign-in.
                Assert.True(session.Detector.CheckAvailabilityAsync().Result);
                var clients = new HttpClientProvider(session.Detector);
                // The Panda service, the login service and storage share one client provider and
                // one detector.
                var panda = new HttpPandaService(clients, new PandaRetryHandler(session.Detector));
                var login = new PandaAuthenticationService(panda);
                // Signs in with the server's account; .Result blocks the test thread until it is
                // done.
                Assert.Equal(RequestStatus.Success, login.LoginAsync(new LoginCredentials(email, password), CancellationToken.None).Result.StatusCode);
                // Storage requests are signed with the tokens from this login.
                session.Storage = new CDSStorageService(new PandaAuthenticatedHttpClientProvider(clients, panda, login), CancellationToken.None, session.Detector);
                return session;
            }

            public void Dispose()
            {
                _scope.Dispose();
            }
        }

        /// <summary>Settings of any type, as a remote configuration file would give them.</summary>
        private sealed class Settings : ConfigurationSource
        {
            /// <summary>
            /// Values are held as JSON tokens, as a remote file would hold them, and GetValue
            /// returns null for items that were not set.
            /// </summary>
            private readonly Dictionary<IConfigurable, JToken> _values = new Dictionary<IConfigurable, JToken>();

            public Settings()
                : base("TransferTests", ConfigurableOption.TestOnly)
            {
            }

            public override Action UpdateConfiguration { get; set; }

            public override ConfigurationValue GetValue(IConfigurable item) =>
                _values.TryGetValue(item, out var value) ? new ConfigurationValue(this, value) : null;

            public Settings Set<T>(Configurable<T> item, T value)
            {
                // Setting an item again replaces its value, and returning this lets calls chain.
                _values[item] = JToken.FromObject(value);
                return this;
            }
        }
    }
}
