/*
 * Runs the CDS client and the storage service against one stub server process, which starts once
 * on a free port with a fresh temp data folder, a fixed account and a quota. Each test goes
 * through WithSession: it adds a settings source that points the drive, network probe and auth
 * region addresses at that server, signs in, and hands the new Session to the test body. Session
 * owns the CDSStorageService, whose authenticated client provider calls back into Session for
 * tokens and renewals, so Renewals counts exactly what the clients asked for. The server's data is
 * shared by all tests in the process, so most tests post nodes under unique names.
 */
namespace SolraBex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net.Http;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Amazon.Auth.Map;
    using CloudDriveCore;
    using Newtonsoft.Json.Linq;
    using SolraBex.Configuration;
    using SolraBex.Configuration.Items;
    using SolraBex.Services;
    using SolraBex.Services.Authentication;
    using SolraBex.Services.Authentication.Panda;
    using SolraBex.Services.Backoff;
    using SolraBex.Services.CDS;
    using SolraBex.Services.Storage.CDS;
    using Xunit;

    /// <summary>
    /// The CDS client and the storage service, as the app joins them (a signed-in session's
    /// authenticated client provider), against the stub server.
    /// </summary>
    public class CdsTests
    {
        /// <summary>
        /// Passed to the stub when it starts; AccountIsSetUpAndReported expects GetQuotaAsync to
        /// report this exact value back.
        /// </summary>
        private const long Quota = 1000000;

        /// <summary>
        /// The folder name is unique per run, so data from an earlier run is not reused.
        /// AccountIsSetUpAndReported writes account.json straight into it to shape the server's
        /// account answers.
        /// </summary>
        private static readonly string Data = Path.Combine(Path.GetTempPath(), "solrabex-cds-" + Guid.NewGuid().ToString("N"));

        /// <summary>
        /// Port 0 lets the operating system pick a free port. The first reported URL gets a
        /// trailing slash so that relative paths such as auth/ and drive/v1/ can be appended. Lazy
        /// starts the server once, on first use, for every test in the class.
        /// </summary>
        private static readonly Lazy<string> Server = new Lazy<string>(() =>
            SolraBex.Stubs.StubServer.Start(new[] { "--port", "0", "--data", Data, "--email", "cds@example.com", "--password", "pw", "--quota", Quota.ToString() }).Urls.First() + "/");

        /// <summary>
        /// A plain client for the stub's control paths (stub/expire, stub/fail-once), so these
        /// calls go around the app's retry and token handling.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        /// <summary>
        /// Runs the test with the settings pointed at the stub server and a new signed-in session.
        /// </summary>
        private static async Task WithSession(Func<Session, Task> test)
        {
            // The test body runs inside the Initialize scope, which is disposed when the body
            // completes or throws.
            using (ConfigurableManager.Initialize())
            {
                var auth = new Uri(Server.Value + "auth/");
                // Points the drive base and the network probe at the stub. Each of the three
                // language tags and UserInfo.AuthCountry map to the same auth URL, so whichever
                // region sign-in chooses reaches the stub.
                ConfigurableManager.AddSource(new Settings()
                    .Set(CDSConfiguration.CDSExternalBaseUri, new Uri(Server.Value + "drive/v1/"))
                    .Set(NetworkDetector.NetworkCheckerRemoteAddress, Server.Value + "probe/is_the_internet_accessible")
                    .Set(PandaConfiguration.RegionMap, new[] { "en-US", "ja-JP", "zh-CN" }.ToDictionary(region => region, region => auth))
                    .Set(PandaConfiguration.RegionMapByCountry, new Dictionary<string, Uri> { { UserInfo.AuthCountry, auth } }));
                // SignInAsync asserts the network probe first, so the probe address set above has
                // to be in place before it runs.
                await test(await Session.SignInAsync());
            }
        }

        /// <summary>
        /// Posts a folder when content is null and a file otherwise, always asking for
        /// deduplication. It fails the test unless the status is Success and returns the created
        /// node, whose id callers use as a parent.
        /// </summary>
        private static async Task<CDSPostNodeResponse> Post(CDSService cds, string parentId, string name, byte[] content = null)
        {
            var metadata = new CDSDataItem { name = name, kind = content == null ? CDSService.KindFolder : CDSService.KindFile, parents = new List<string> { parentId } };
            var response = await cds.PostNode(metadata, content == null ? null : new MemoryStream(content), PostNodeEnum.deduplication);
            Assert.Equal(RequestStatus.Success, response.Status);
            return response.Content;
        }

        /// <summary>
        /// The string form of the content's MD5, as the node metadata reports it, so that uploads
        /// can be compared with contentProperties.md5 and CDSNode.MD5.
        /// </summary>
        private static string Md5(byte[] data)
        {
            return Platform.Utility.MD5.GetMD5String(Platform.Utility.MD5.ComputeMD5(data));
        }

        [Fact]
        public Task AccountIsSetUpAndReported()
        {
            return WithSession(async session =>
            {
                var cds = session.Storage.Service;
                var account = Path.Combine(Data, "account.json");
                // Gives the account a customer domain, a plan and a benefit; the plan and benefit
                // checks below depend on this file being present.
                File.WriteAllText(account, @"{""domain"": ""example.org"", ""plans"": [""CDSPUS0002""], ""benefits"": [{""benefit"": ""CDSPB00001"", ""expiration"": ""2999-01-01T00:00:00Z""}]}");
                Assert.Equal("example.org", await cds.ValidateCustomerDomain());
                // account.json carries no termsOfUse, so the "1.0.0" here comes from the server's
                // own account answer.
                Assert.Equal("1.0.0", (await cds.GetAccountInfo()).Content.termsOfUse);
                Assert.True(await cds.IsValidAccount());

                var quota = await session.Storage.GetQuotaAsync();
                Assert.Equal(Quota, quota.Content.quota);
                // HasUnlimitedEverything turns false once the file is deleted below, which shows
                // that it follows the plans listed in account.json.
                Assert.True(cds.HasUnlimitedEverything(quota.Content) && cds.HasPrime(quota.Content));
                var usage = await session.Storage.GetUsageAsync();
                // Each of the four usage categories must carry a non-null total.
                Assert.All(new[] { usage.Content.doc, usage.Content.photo, usage.Content.video, usage.Content.other }, category => Assert.NotNull(category.total));
                var benefits = await session.Storage.GetAvailableBenefitsAsync();
                Assert.Equal(RequestStatus.Success, benefits.Status);
                Assert.True(cds.IsPrimeAvailableForRegion(benefits.Content));
                Assert.Equal(RequestStatus.Success, (await cds.GetCampaign()).Status);

                // Without account.json the next answers hold no plans or benefits.
                File.Delete(account);
                Assert.False(cds.HasUnlimitedEverything((await session.Storage.GetQuotaAsync()).Content));
                Assert.False(cds.IsPrimeAvailableForRegion((await session.Storage.GetAvailableBenefitsAsync()).Content));
            });
        }

        [Fact]
        public Task NodesAreListedAcrossPages()
        {
            return WithSession(async session =>
            {
                var cds = session.Storage.Service;
                // The storage service wraps the root as a typed node, so its Type is CDSType.Root
                // and its NodeId serves as a parent id.
                var root = (await session.Storage.GetRootAsync(CancellationToken.None)).Content;
                Assert.Equal(CDSType.Root, root.Type);
                // The fixed name lets the kind-and-name query below find this folder by query
                // rather than by id.
                var folder = await Post(cds, root.NodeId, "queries");
                foreach (var name in new[] { "a.txt", "b.txt", "c.txt" })
                {
                    await Post(cds, folder.id, name, Encoding.UTF8.GetBytes(name));
                }

                Assert.Equal(3, (await cds.ListChildren(folder.id, null)).Content.data.Count);
                // A page size of 2 against three children still returns all three names, so
                // ListNodes follows the pages itself. The names are sorted because their order is
                // not asserted.
                var paged = await cds.ListNodes(2, "parents:" + folder.id, null, false);
                Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, paged.Content.data.Select(item => item.name).OrderBy(name => name));
                // The query joins two conditions with AND; Single asserts that exactly one folder
                // matches.
                var filtered = await cds.ListNodes(0, "kind:FOLDER AND name:queries", null, false);
                Assert.Equal(folder.id, filtered.Content.data.Single().id);
                Assert.Equal("queries", (await cds.GetNode(folder.id)).Content.name);

                // Every file of the drive, once, across pages of two; as many as the count says.
                var files = (await cds.ListNodes(2, "kind:" + CDSService.KindFile, null, false)).Content.data.Select(item => item.id).ToList();
                // The list equals its own Distinct only if no id came back twice across page
                // boundaries.
                Assert.Equal(files.Distinct(), files);
                // This covers the whole drive, including files other tests posted, so it is
                // compared with the storage service's total rather than with a fixed count.
                Assert.Equal((await session.Storage.GetFileTotalAsync()).Content, files.Count);
            });
        }

        [Fact]
        public Task NodesAreChanged()
        {
            return WithSession(async session =>
            {
                var cds = session.Storage.Service;
                var root = (await session.Storage.GetRootAsync(CancellationToken.None)).Content;
                // Unique names keep these folders apart from other tests' nodes on the shared
                // server.
                var folder = await Post(cds, root.NodeId, "changes-" + Guid.NewGuid().ToString("N"));
                var other = await Post(cds, root.NodeId, "other-" + Guid.NewGuid().ToString("N"));
                var file = await Post(cds, folder.id, "f.txt", new byte[] { 1, 2, 3 });

                // The last page of an unfiltered change list carries the newest checkpoint;
                // reading from it must return the rename that follows.
                var checkpoint = (await cds.GetChanges(null, false, 0)).Content.Last().checkpoint;
                Assert.Equal("g.txt", (await cds.UpdateNode(file.id, new CDSDataItem { name = "g.txt" })).Content.name);
                var changes = await cds.GetChanges(checkpoint, false, 0);
                Assert.Contains(changes.Content.SelectMany(page => page.nodes), node => node.id == file.id && node.name == "g.txt");
                // The caller's token cancels the change list too.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cds.GetChanges(checkpoint, false, 0, new CancellationToken(true)));

                // Trash and Restore answer with the node's status strings TRASH and AVAILABLE, and
                // the node must show in the trash list in between.
                Assert.Equal("TRASH", (await cds.Trash(file.id, false)).Content.status);
                Assert.Contains((await cds.ListTrash(null)).Content.data, node => node.id == file.id);
                Assert.Equal("AVAILABLE", (await cds.Restore(file.id)).Content.status);

                // AddChild gives the file a second parent and RemoveChild takes it away; each
                // answers with the node's updated parent list.
                Assert.Contains(other.id, (await cds.AddChild(other.id, file.id)).Content.parents);
                Assert.DoesNotContain(other.id, (await cds.RemoveChild(other.id, file.id)).Content.parents);

                // Properties are kept under the client's own AppId. The value "v" under key "k"
                // must read back both by a single get and in the listed map before it is purged.
                Assert.Equal("v", (await cds.AddProperty(file.id, cds.AppId, "k", "v")).Content.value);
                Assert.Equal("v", (await cds.GetProperty(file.id, cds.AppId, "k")).Content.value);
                Assert.Equal("v", (await cds.ListProperties(file.id, cds.AppId, null)).Content.data["k"]);
                Assert.Equal(RequestStatus.Success, (await cds.PurgeProperty(file.id, cds.AppId, "k")).Status);

                // The file is purged alone and then both folders in one bulk call. After that,
                // reading the purged folder gives a Fatal status rather than an exception.
                Assert.Equal(RequestStatus.Success, (await cds.PurgeNode(file.id, false)).Status);
                Assert.Equal(RequestStatus.Success, (await cds.BulkPurge(new List<string> { folder.id, other.id }, true)).Status);
                Assert.Equal(RequestStatus.Fatal, (await cds.GetNode(folder.id)).Status);
            });
        }

        [Fact]
        public Task ContentIsUploadedOverwrittenAndDownloaded()
        {
            return WithSession(async session =>
            {
                var cds = session.Storage.Service;
                var root = (await session.Storage.GetRootAsync(CancellationToken.None)).Content;
                // The two contents differ in text and length, so the overwrite shows in both the
                // hash and the downloaded bytes.
                var first = Encoding.UTF8.GetBytes("first " + Guid.NewGuid());
                var second = Encoding.UTF8.GetBytes("second, longer " + Guid.NewGuid());
                var file = await Post(cds, root.NodeId, "content-" + Guid.NewGuid().ToString("N") + ".txt", first);
                Assert.Equal(Md5(first), file.contentProperties.md5);

                // PutNode replaces the content under the existing id and passes the posted
                // metadata back; the returned md5 must be the second content's.
                var put = await cds.PutNode(file.id, file, new MemoryStream(second));
                Assert.Equal(Md5(second), put.Content.contentProperties.md5);

                // The download goes through the storage service with a CDSNode built from the put
                // answer, so its MD5 is the new content's.
                var node = new CDSNode(put.Content, put.Content.name);
                var download = await session.Storage.DownloadFileAsync(node, CancellationToken.None);
                var bytes = new MemoryStream();
                await download.Content.CopyToAsync(bytes);
                Assert.Equal(second, bytes.ToArray());
                Assert.Equal(node.MD5, Md5(bytes.ToArray()));
            });
        }

        [Fact]
        public Task ExpiredTokenIsRenewedOnceAndUnavailableServiceRetried()
        {
            return WithSession(async session =>
            {
                // The next call must succeed after exactly one renewal made through Session.
                await Http.PostAsync(Server.Value + "stub/expire", null);
                Assert.Equal(RequestStatus.Success, (await session.Storage.GetQuotaAsync()).Status);
                Assert.Equal(1, session.Renewals);

                // One failure followed by success: the storage call must still succeed, by
                // retrying.
                await Http.PostAsync(Server.Value + "stub/fail-once", null);
                Assert.Equal(RequestStatus.Success, (await session.Storage.GetRootAsync(CancellationToken.None)).Status);

                // A 400 failure is not retried into success; the call reports Fatal even though
                // the stub fails only once.
                await Http.PostAsync(Server.Value + "stub/fail-once?status=400", null);
                Assert.Equal(RequestStatus.Fatal, (await session.Storage.GetRootAsync(CancellationToken.None)).Status);
            });
        }

        /// <summary>
        /// The app's sign-in (the session MapContainer registers) for the server's account; it
        /// counts the renewals the authenticated clients ask for.
        /// </summary>
        private sealed class Session : IAuthService
        {
            /// <summary>
            /// The login whose current and renewed tokens Session hands out; only SignInAsync sets
            /// it.
            /// </summary>
            private PandaAuthenticationService _login;

            public CDSStorageService Storage { get; private set; }

            /// <summary>
            /// Counted here rather than in the login service, because the authenticated provider
            /// calls RenewAccessTokenAsync on this object.
            /// </summary>
            public int Renewals { get; private set; }

            public static async Task<Session> SignInAsync()
            {
                // One detector, whose probe must answer first, feeds the client provider, the
                // retry handler and the storage service.
                var detector = new NetworkDetector();
                Assert.True(await detector.CheckAvailabilityAsync());
                var clients = new HttpClientProvider(detector);
                var panda = new HttpPandaService(clients, new PandaRetryHandler(detector));
                // The session exists before the storage service because the authenticated provider
                // takes it as its IAuthService.
                var session = new Session { _login = new PandaAuthenticationService(panda) };
                Assert.Equal(RequestStatus.Success, (await session._login.LoginAsync(new LoginCredentials("cds@example.com", "pw"), CancellationToken.None)).StatusCode);
                // The authenticated provider wraps the same base clients and Panda service that
                // were used to log in.
                session.Storage = new CDSStorageService(new PandaAuthenticatedHttpClientProvider(clients, panda, session), CancellationToken.None, detector);
                return session;
            }

            public Task<IAccessToken> GetAccessTokenAsync()
            {
                return _login.GetAccessTokenAsync();
            }

            public Task<IAccessToken> RenewAccessTokenAsync()
            {
                // Incremented before the renewal starts, so a renewal that fails still counts.
                Renewals++;
                return _login.RenewAccessTokenAsync();
            }
        }

        /// <summary>Settings of any type, as the remote configuration file gives them.</summary>
        private sealed class Settings : ConfigurationSource
        {
            /// <summary>
            /// Values are kept as JTokens, the form the remote file gives them, keyed by
            /// configurable item.
            /// </summary>
            private readonly Dictionary<IConfigurable, JToken> _values = new Dictionary<IConfigurable, JToken>();

            public Settings()
                : base("CdsTests", ConfigurableOption.TestOnly)
            {
            }

            public override Action UpdateConfiguration { get; set; }

            public override ConfigurationValue GetValue(IConfigurable item)
            {
                // Only items given to Set have a value; any other item yields null.
                return _values.TryGetValue(item, out var value) ? new ConfigurationValue(this, value) : null;
            }

            public Settings Set<T>(Configurable<T> item, T value)
            {
                // JToken.FromObject serializes the value, so a dictionary becomes a JSON object
                // and a Uri becomes a string. Setting the same item again replaces the earlier
                // value.
                _values[item] = JToken.FromObject(value);
                return this;
            }
        }
    }
}
