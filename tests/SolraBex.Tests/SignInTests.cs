/*
 * Drives sign-in, session restore, token renewal and sign-out end to end against one stub server
 * that every test in the run shares. Each test gets a fresh instance: the constructor opens a
 * configuration scope, points the drive, probe and sign-in addresses at the stub, and writes a
 * remote configuration file whose region maps all lead to the stub's auth path. It also deletes
 * any stored refresh token, so each test starts signed out. Run.StartAsync then builds one app
 * start. Tests read the outcome from the keychain record, from direct calls to the stub's auth
 * endpoints and from the login model's IsLoggedIn.
 */
namespace SolraBex.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Reactive.Linq;
    using System.Reactive.Threading.Tasks;
    using System.Threading;
    using System.Threading.Tasks;
    using Amazon.Auth.Map;
    using Amazon.Auth.Map.Services;
    using Autofac;
    using CloudDriveCore;
    using MonoMac.Security;
    using Newtonsoft.Json.Linq;
    using Platform.Utility;
    using ReactiveUI;
    using SolraBex.Configuration;
    using SolraBex.Configuration.Items;
    using SolraBex.Configuration.Sources;
    using SolraBex.Models;
    using SolraBex.Services;
    using SolraBex.Services.Authentication;
    using SolraBex.Services.CDS;
    using SolraBex.Services.Storage.CDS;
    using SolraBex.Utility;
    using SolraBex.ViewModels;
    using Xunit;

    /// <summary>
    /// Sign-in, the restored session and sign-out, through the login view model and model with the
    /// session of MapContainer's module, as the app joins them, against the stub server.
    /// </summary>
    public class SignInTests : IDisposable
    {
        private const string Email = "signin@example.com", Password = "secret";
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(30);
        /// <summary>
        /// This field is static, so every test in the class uses the same folder for the stub's
        /// data and the remote configuration file.
        /// </summary>
        private static readonly string Root = Path.Combine(Path.GetTempPath(), "solrabex-signin-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Lazy starts the stub on first use and then shares it. Port 0 lets the system pick a free
        /// port, which is read back from the first URL, and the trailing slash lets paths be
        /// appended directly.
        /// </summary>
        private static readonly Lazy<string> Server = new Lazy<string>(() => SolraBex.Stubs.StubServer.Start(
            new[] { "--port", "0", "--data", Path.Combine(Root, "server"), "--email", Email, "--password", Password, "--quota", "1000000" }).Urls.First() + "/");
        /// <summary>
        /// A plain client that calls the stub directly, outside the app's signed clients.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly IDisposable _settings;
        /// <summary>
        /// Kept in a field so a test can change a setting after construction, as the offline and
        /// refresh-scaling tests do.
        /// </summary>
        private readonly MemoryConfigurationSource _memory = new MemoryConfigurationSource();

        /// <summary>
        /// Points the addresses at the stub server; the sign-in regions, being maps, come from the
        /// remote configuration file as a run gets them. No session is stored.
        /// </summary>
        public SignInTests()
        {
            // The returned handle is disposed in Dispose, which closes the configuration set up
            // for this test.
            _settings = ConfigurableManager.Initialize();
            var memory = _memory;
            ConfigurableManager.AddSource(memory);
            memory.SetValue(S3Configuration.IsDownloadEnabled, false);
            memory.SetValue(S3Configuration.LocalPath, Path.Combine(Root, "remote.json"));
            memory.SetValue(CDSConfiguration.CDSExternalBaseUri, Server.Value + "drive/v1/");
            // The two NetworkDetector types read different settings: the login detector gets a
            // folder address and the core detector gets a full probe path.
            memory.SetValue(SolraBex.Utility.NetworkDetector.NetworkCheckerRemoteAddress, Server.Value + "probe/");
            memory.SetValue(CloudDriveCore.NetworkDetector.NetworkCheckerRemoteAddress, Server.Value + "probe/is_the_internet_accessible");
            var auth = new Uri(Server.Value + "auth/");
            // Every key of both default region maps is mapped to the stub's auth URI, so whichever
            // region sign-in picks, its requests reach the stub.
            var regions = new JObject
            {
                ["RegionMap"] = JObject.FromObject(PandaConfiguration.RegionMap.DefaultValue.Keys.ToDictionary(key => key, key => auth)),
                ["RegionMapByCountry"] = JObject.FromObject(PandaConfiguration.RegionMapByCountry.DefaultValue.Keys.ToDictionary(key => key, key => auth))
            };
            var remote = new JObject();
            // Places the region maps under the PandaConfiguration path of the remote file.
            remote.Assign(new[] { "SolraBex", "Configurables", "SolraBex.Core", "PandaConfiguration" }, regions);
            File.WriteAllText(Path.Combine(Root, "remote.json"), remote.ToString());
            ConfigurableManager.AddSource(new S3ConfigurationSource("Remote", new HttpClientProvider(null)));
            // Removes any token an earlier test stored, so no session is restored at start.
            KeyChainUtility.DeleteKey(KeyChainUtility.RefreshTokenKey);
        }

        public void Dispose()
        {
            _settings.Dispose();
        }

        private static SecRecord Record()
        {
            // Returns null when no refresh token is stored, which the tests take as the sign that
            // the session was cleared.
            return KeyChainUtility.GetRecord(SecKind.GenericPassword, KeyChainUtility.RefreshTokenKey);
        }

        private static Task<HttpResponseMessage> Renew(string refreshToken)
        {
            // Asks the stub to exchange a refresh token for an access token. BadRequest means the
            // server no longer accepts that refresh token.
            return Http.PostAsync(Server.Value + "auth/token", new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["source_token"] = refreshToken, ["source_token_type"] = "refresh_token", ["requested_token_type"] = "access_token"
            }));
        }

        private static async Task<LoginResult> SignIn(LoginViewModel viewModel)
        {
            // The last attempt's result may still be on its way out of the command, which is
            // enabled again once it has ended.
            await Task.Yield();
            // Waits until the command can run again instead of failing while the previous attempt
            // still holds it.
            Assert.True(SpinWait.SpinUntil(() => viewModel.SignInCommand.CanExecute(null), Timeout));
            // Subscribes before Execute so that a completion raised during Execute is not missed.
            var completed = viewModel.LoginRequestCompleted.FirstAsync().ToTask();
            viewModel.SignInCommand.Execute(null);
            // The wait is bounded, so a result that never arrives fails the test after Timeout
            // instead of hanging it.
            return await completed.WaitAsync(Timeout);
        }

        [Fact]
        public async Task SignInSignsCdsRequests_SignOutEndsTheSessionOnTheServer()
        {
            using (var app = await Run.StartAsync())
            {
                // The link callbacks do nothing; the view model only needs a command factory.
                var viewModel = new LoginViewModel(app.Model, new LinkCommandFactory(UserLinks.LinkFormats, url => { }, url => { }));
                Assert.False(viewModel.SignInCommand.CanExecute(null));
                viewModel.Email = Email;
                // Sign-in stays disabled until both the email and the password are set.
                Assert.False(viewModel.SignInCommand.CanExecute(null));
                viewModel.Password = Password;

                Assert.Equal(LoginResult.Success, await SignIn(viewModel));
                // A successful quota call shows that storage requests are now signed with the new
                // session.
                Assert.Equal(RequestStatus.Success, (await app.Storage.GetQuotaAsync()).Status);

                // The token is read before logout, because after logout the record is gone.
                var refreshToken = Record().ValueData.ToString();
                await app.Model.LogoutAsync();
                // The server refusing the old refresh token shows that logout ended the session on
                // the server, not only on this machine.
                Assert.Equal(HttpStatusCode.BadRequest, (await Renew(refreshToken)).StatusCode);
            }
        }

        [Fact]
        public async Task ASecondSignInRenewsAnExpiredToken_SigningOutOfflineEndsTheSession()
        {
            using (var app = await Run.StartAsync())
            {
                Assert.Equal(LoginResult.Success, await app.Model.LoginAsync(new LoginCredentials(Email, Password)));
                await app.Model.LogoutAsync();
                // A second sign-in after logout must succeed with a new session.
                Assert.Equal(LoginResult.Success, await app.Model.LoginAsync(new LoginCredentials(Email, Password)));
                // The stub expires the current access token, so the next quota call succeeds only
                // if the app renews it first.
                await Http.PostAsync(Server.Value + "stub/expire", null);
                Assert.Equal(RequestStatus.Success, (await app.Storage.GetQuotaAsync()).Status);

                // The network goes away: the probe fails, and the model, told before this test,
                // cancels its calls.
                var offline = app.LoginDetector.WhenAnyValue(detector => detector.IsAvailable).FirstAsync(available => !available).ToTask();
                // An address with nothing listening makes the next probe fail.
                _memory.SetValue(SolraBex.Utility.NetworkDetector.NetworkCheckerRemoteAddress, "http://127.0.0.1:1/");
                // Forces a fresh check now rather than waiting for the detector's own schedule.
                app.LoginDetector.SetNetworkStatus();
                // The subscription was made before the address changed, so the false value cannot
                // be missed.
                await offline.WaitAsync(Timeout);
                await app.Model.LogoutAsync();
                Assert.False(app.Model.IsLoggedIn);
                // Logging out while offline must still sign out and remove the stored token.
                Assert.Null(Record());
            }
        }

        [Fact]
        public async Task ARefusedRenewalSignsOut()
        {
            using (var app = await Run.StartAsync())
            {
                Assert.Equal(LoginResult.Success, await app.Model.LoginAsync(new LoginCredentials(Email, Password)));

                // The session ends on the server, so the renewal after the next 401 is refused.
                var accessToken = await app.Container.Resolve<IAuthService>().GetAccessTokenAsync();
                var deregister = new HttpRequestMessage(HttpMethod.Post, Server.Value + "auth/deregister");
                deregister.Headers.Authorization = new AuthenticationHeaderValue("bearer", accessToken.Token);
                // Deregistering with the current access token ends the session on the server while
                // the app still holds its tokens.
                Assert.Equal(HttpStatusCode.OK, (await Http.SendAsync(deregister)).StatusCode);

                // The failure itself is expected. What matters is that the refused renewal also
                // signed the model out and removed the stored token.
                Assert.NotEqual(RequestStatus.Success, (await app.Storage.GetQuotaAsync()).Status);
                Assert.False(app.Model.IsLoggedIn);
                Assert.Null(Record());

                // The timer renewal of the library's refresher is refused too, and ends quietly.
                var timer = new Capture();
                var previous = SynchronizationContext.Current;
                // An async void method captures the current context when it starts. It posts an
                // escaping exception to that context and calls OperationCompleted when it ends, so
                // Capture sees both outcomes.
                SynchronizationContext.SetSynchronizationContext(timer);
                try
                {
                    ((AccessTokenRefresher)app.Container.Resolve<IAccessTokenRefresher>()).Elapsed(null, null);
                }
                finally
                {
                    // Restored in the finally block so the test's own awaits do not resume under
                    // Capture.
                    SynchronizationContext.SetSynchronizationContext(previous);
                }

                // Null means the handler ended through OperationCompleted with no exception
                // escaping.
                Assert.Null(await timer.Ended.Task.WaitAsync(Timeout));
            }
        }

        [Fact]
        public async Task ARequestSignedBeforeSignInEndsWhenItsCallerCancels()
        {
            using (var app = await Run.StartAsync())
            {
                var request = new HttpRequestMessage(HttpMethod.Get, Server.Value + "drive/v1/account/quota");
                // Nobody has signed in, so signing has no token to use. The one-second token must
                // end the call by cancellation rather than leave it waiting.
                var sign = app.Container.Resolve<AuthenticationService>().SignRequestAsync(request, new CancellationTokenSource(TimeSpan.FromSeconds(1)).Token);
                // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
                // OperationCanceledException.
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => sign.WaitAsync(Timeout));
            }
        }

        [Fact]
        public async Task ACancelledOrUnreachableRestoreKeepsTheStoredSession()
        {
            using (var app = await Run.StartAsync())
            {
                // This first run stores a refresh token in the keychain.
                Assert.Equal(LoginResult.Success, await app.Model.LoginAsync(new LoginCredentials(Email, Password)));
            }

            // The app quits while its next start restores the session.
            var quit = new CancellationTokenSource();
            // Cancelled before the start, so the restore is abandoned at once.
            quit.Cancel();
            using (var app = await Run.StartAsync(quit))
            {
                Assert.True(SpinWait.SpinUntil(() => !app.Model.IsLoggedIn, Timeout));
                // The model stays signed out, but the stored session must survive so that a later
                // start can still restore it.
                Assert.NotNull(Record());
            }

            // The next start finds nothing listening at the sign-in address.
            var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            var unreachable = "http://127.0.0.1:" + ((IPEndPoint)closed.LocalEndpoint).Port + "/auth/";
            // Binding to port 0 gets a free port, and stopping the listener leaves nothing
            // listening on it when the app calls.
            closed.Stop();
            var remote = Path.Combine(Root, "remote.json");
            // Rewrites every stub auth address in the remote file to the closed port.
            File.WriteAllText(remote, File.ReadAllText(remote).Replace(Server.Value + "auth/", unreachable));
            // A new source reads the rewritten file.
            ConfigurableManager.AddSource(new S3ConfigurationSource("Unreachable", new HttpClientProvider(null)));
            using (var app = await Run.StartAsync())
            {
                Assert.True(SpinWait.SpinUntil(() => !app.Model.IsLoggedIn, Timeout));
                // An unreachable server is not a refusal, so the stored token is kept.
                Assert.NotNull(Record());
            }
        }

        /// <summary>
        /// With a scaling that renews at the refresh timer's first 10-second poll, the token is
        /// renewed before it expires; once the session has ended, one refused renewal deauthorizes
        /// and the timer stays stopped.
        /// </summary>
        [Fact]
        public async Task TheRefreshTimerRenewsBeforeExpiry_AndStopsOnceRefused()
        {
            // Set before the run starts, so the services it builds read the small scaling.
            _memory.SetValue(PandaConfiguration.AccessTokenRefreshScaling, 0.001);
            using (var app = await Run.StartAsync())
            {
                var auth = app.Container.Resolve<IAuthService>();
                var deauthorized = 0;
                // Interlocked keeps the count exact whichever thread raises the event.
                app.Container.Resolve<AuthenticationService>().Deauthorized += (sender, args) => Interlocked.Increment(ref deauthorized);
                Assert.Equal(LoginResult.Success, await app.Model.LoginAsync(new LoginCredentials(Email, Password)));

                var first = await auth.GetAccessTokenAsync();
                var renewed = first;
                // Polls every 200 ms until the token changes or Timeout passes. The loop's update
                // step fetches the token again after each delay.
                for (var deadline = DateTime.UtcNow + Timeout; renewed.Token == first.Token && DateTime.UtcNow < deadline; renewed = await auth.GetAccessTokenAsync())
                {
                    await Task.Delay(200);
                }

                // A later expiration shows the token came from a renewal, not the same one handed
                // out again.
                Assert.True(renewed.Expiration > first.Expiration);

                var deregister = new HttpRequestMessage(HttpMethod.Post, Server.Value + "auth/deregister");
                deregister.Headers.Authorization = new AuthenticationHeaderValue("bearer", renewed.Token);
                Assert.Equal(HttpStatusCode.OK, (await Http.SendAsync(deregister)).StatusCode);
                Assert.True(SpinWait.SpinUntil(() => deauthorized == 1, Timeout));
                // Twelve seconds covers at least one more 10-second poll. SpinUntil returning
                // false shows that no second refused renewal deauthorized again.
                Assert.False(SpinWait.SpinUntil(() => deauthorized > 1, TimeSpan.FromSeconds(12)));
            }
        }

        /// <summary>
        /// Stands for the main loop an async void timer handler runs under: what is posted to it
        /// runs at once, and an exception the handler lets escape, which would end the app, is kept.
        /// </summary>
        private sealed class Capture : SynchronizationContext
        {
            /// <summary>
            /// TrySetResult ignores later calls, so whichever comes first, an exception or a clean
            /// end, is the result.
            /// </summary>
            public readonly TaskCompletionSource<Exception> Ended = new TaskCompletionSource<Exception>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                try
                {
                    // Runs the callback inline on whichever thread posts it, so an exception from
                    // it can be caught here.
                    callback(state);
                }
                catch (Exception e)
                {
                    Ended.TrySetResult(e);
                }
            }

            public override void OperationCompleted()
            {
                // Called when the async void handler finishes. Null records an end with no
                // escaping exception.
                Ended.TrySetResult(null);
            }
        }

        /// <summary>
        /// What one start of the app holds: the container of MapContainer's module (a session of its
        /// own), the storage service signed by it, and the login model over both.
        /// </summary>
        private sealed class Run : IDisposable
        {
            /// <summary>
            /// Each start builds its own container, so each start holds a session of its own.
            /// </summary>
            public IContainer Container { get; private set; }
            public CDSStorageService Storage { get; private set; }
            public LoginModel Model { get; private set; }
            public SolraBex.Utility.NetworkDetector LoginDetector { get; private set; }

            public static async Task<Run> StartAsync(CancellationTokenSource tokenSource = null)
            {
                var builder = new ContainerBuilder();
                builder.RegisterModule<MacModule>();
                // The login detector is separate from the container's INetworkDetector: the model
                // watches it, and the offline test drives it.
                var run = new Run { Container = builder.Build(), LoginDetector = new SolraBex.Utility.NetworkDetector() };
                var detector = run.Container.Resolve<INetworkDetector>();
                Assert.True(await detector.CheckAvailabilityAsync());
                // Both detectors must report the network before the services are built, so the
                // first calls are not refused as offline.
                await run.LoginDetector.WaitForNetworkAsync(CancellationToken.None).WaitAsync(Timeout);
                // Storage requests are signed through the container's IAuthService, the same
                // session the model signs in and out.
                var provider = new PandaAuthenticatedHttpClientProvider(new HttpClientProvider(detector), run.Container.Resolve<IPandaService>(), run.Container.Resolve<IAuthService>());
                run.Storage = new CDSStorageService(provider, CancellationToken.None, detector);
                // Without a token source a live one is made. A cancelled source passed in makes
                // the model's restore at start end at once.
                run.Model = new LoginModel.Builder
                {
                    LoginService = run.Container.Resolve<AuthenticationService>(),
                    AccountService = run.Storage.Service,
                    Detector = run.LoginDetector,
                    TokenSource = tokenSource ?? new CancellationTokenSource()
                }.Build();
                return run;
            }

            public void Dispose()
            {
                // The model is disposed first, then the detector subscription, then the container
                // whose services the model uses.
                Model.Dispose();
                LoginDetector.UnSubscribe();
                Container.Dispose();
            }
        }
    }
}
