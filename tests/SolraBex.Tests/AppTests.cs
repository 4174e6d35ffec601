/*
 * Runs the whole macOS app in this test process against an in-process stub server, and drives it
 * only through window outlets and action selectors. Every test that uses the app calls Start
 * first. Start brings the server up on a free port, writes the settings file that points each
 * service at it, deletes any stored refresh token, captures the console, launches the app on its
 * own thread and waits for the login window. Helpers then find windows, read outlets by reflection
 * and send actions, and Eventually polls until the app's asynchronous work shows. Checks read the
 * windows, the captured console and the server's state.json. Dispose signs out, quits, deletes the
 * stored refresh token, restores the console and stops the server, in that order.
 */
namespace SolraBex.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Reactive.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.Json.Nodes;
    using System.Threading;
    using System.Threading.Tasks;
    using Microsoft.AspNetCore.Builder;
    using MonoMac.AppKit;
    using MonoMac.Foundation;
    using MonoMac.ObjCRuntime;
    using Newtonsoft.Json.Linq;
    using Platform.Utility;
    using ReactiveUI;
    using SolraBex.Configuration.Items;
    using Xunit;

    /// <summary>
    /// The main app as NSApplication.Main starts it, against the stub server, used only through its windows'
    /// outlets and actions, as a person would; the settings file points it at the server.
    /// </summary>
    public class AppTests : IDisposable
    {
        /// <summary>
        /// Start hands these to the stub server as its one account; TrySignIn always types this
        /// email, with whichever password it is given.
        /// </summary>
        private const string Email = "app@example.com";
        private const string Password = "secret";
        /// <summary>
        /// A fresh folder for each test instance, since xUnit builds one per test: it holds the
        /// server's data, the local trees to upload, the download target and the fake browser
        /// command.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "solrabex-app-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Filled through the synchronized writer that Start installs as Console.Out; Console()
        /// reads it back.
        /// </summary>
        private readonly StringBuilder _console = new StringBuilder();
        /// <summary>
        /// The real Console.Out, captured at construction and put back in Dispose.
        /// </summary>
        private readonly TextWriter _stdout = System.Console.Out;
        /// <summary>
        /// Set only by Start; Console() locks on it, and since the synchronized writer locks on
        /// itself, a read cannot overlap a write.
        /// </summary>
        private TextWriter _writer;
        private WebApplication _server;

        /// <summary>
        /// When the app is not running, the sign-out is skipped and Quit returns at once; when
        /// Start never ran, _server is null and the stop is skipped.
        /// </summary>
        public void Dispose()
        {
            // The app's one session outlives it in this process, as it would not in the app's own: signing out ends it.
            if (NSApplication.SharedApplication.Running && Shown<MainWindowController>() != null)
            {
                Click(NSApplication.SharedApplication.Delegate, "SignOutAction:");
                Eventually(() => Shown<LoginWindowController>() != null);
            }
            Quit();
            // The session a test leaves in the keychain would be found by the next one.
            KeyChainUtility.DeleteKey(KeyChainUtility.RefreshTokenKey);
            System.Console.SetOut(_stdout);
            _server?.StopAsync().Wait();
        }

        /// <summary>
        /// The stub's --data folder: tests read its state.json directly and drop account.json into
        /// it, which the stub reads again on each call.
        /// </summary>
        private string Data => Path.Combine(_dir, "server");

        /// <summary>What the app wrote to the console: a line for each window shown and alert run.</summary>
        private string Console()
        {
            // Only valid after Start has set _writer; before that, lock gets null and throws.
            lock (_writer)
                return _console.ToString();
        }

        private void Start(long quota = 100 * 1024 * 1024)
        {
            Directory.CreateDirectory(Data);
            _server = SolraBex.Stubs.StubServer.Start(new[] { "--port", "0", "--data", Data, "--email", Email, "--password", Password, "--quota", quota.ToString() });
            string server = _server.Urls.First() + "/";
            // Maps every key of both default region maps to the stub's auth/ path, so any region
            // or country lookup by those keys reaches this server.
            JObject Regions(System.Collections.Generic.IEnumerable<string> keys) => new JObject(keys.Select(k => new JProperty(k, server + "auth/")));
            var settings = new JObject
            {
                ["CDSConfiguration"] = new JObject { ["CDSExternalBaseUri"] = server + "drive/v1/" },
                ["PandaConfiguration"] = new JObject { ["RegionMap"] = Regions(PandaConfiguration.RegionMap.DefaultValue.Keys), ["RegionMapByCountry"] = Regions(PandaConfiguration.RegionMapByCountry.DefaultValue.Keys) },
                ["NetworkDetector"] = new JObject { ["NetworkCheckerRemoteAddress"] = server + "probe/is_the_internet_accessible" },
                ["HealthMetricsConfiguration"] = new JObject { ["BaseAddress"] = server + "metrics/det" },
                ["BusinessMetricsConfiguration"] = new JObject { ["BaseAddress"] = server + "metrics/forester" },
                ["S3Configuration"] = new JObject { ["BaseAddress"] = server + "config/", ["IsDownloadEnabled"] = false },
                ["Configurables"] = new JObject { ["UpdateAccountMetricsRepeatInterval"] = "00:00:01" },
            };
            // The settings go to S3Configuration.LocalPath, nested under SolraBex, Configurables
            // and SolraBex.Core; the Offline test later edits the same file through that path.
            string path = S3Configuration.LocalPath.ValueAsPath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, new JObject { ["SolraBex"] = new JObject { ["Configurables"] = new JObject { ["SolraBex.Core"] = settings } } }.ToString());
            // Deleting the stored token makes this launch show the login window, which the last
            // line waits for; a test that relaunches without calling Start keeps the token and
            // skips the login.
            KeyChainUtility.DeleteKey(KeyChainUtility.RefreshTokenKey);
            // Redirected before Launch, so the console lines from the app's first moments are
            // captured too.
            System.Console.SetOut(_writer = TextWriter.Synchronized(new StringWriter(_console)));
            Launch();
            Eventually(() => Shown<LoginWindowController>() != null);
        }

        /// <summary>As the program's Main does, on a thread of its own that the main-thread queue runs on.</summary>
        private static void Launch()
        {
            // The delegate type has to be set before Init and Main run. The thread is a background
            // one, so a Main that does not return cannot keep the test process alive. Launch waits
            // only until the application reports Running.
            NSApplication.AppDelegateType = typeof(AppDelegate);
            new Thread(() =>
            {
                NSApplication.Init();
                NSApplication.Main(new string[0]);
            }) { IsBackground = true }.Start();
            Eventually(() => NSApplication.SharedApplication.Running);
        }

        /// <summary>
        /// Returns at once when nothing is running, so Dispose can call it after any test;
        /// otherwise it terminates the app and waits until Running turns false, so that a following
        /// Launch starts from a stopped app.
        /// </summary>
        private static void Quit()
        {
            if (!NSApplication.SharedApplication.Running)
                return;
            NSApplication.SharedApplication.Terminate(null);
            Eventually(() => !NSApplication.SharedApplication.Running);
        }

        /// <summary>
        /// Checks the condition first and then every 50 ms, failing with "timed out" once the
        /// deadline has passed. With the default 60 seconds that is about 1200 checks, and a
        /// condition that is already true returns without any wait.
        /// </summary>
        private static void Eventually(Func<bool> condition, int seconds = 60)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Null when no window has a controller of type T; when several do, the last one in the
        /// application's Windows list wins.
        /// </summary>
        private static T Shown<T>() where T : NSWindowController =>
            NSApplication.SharedApplication.Windows.Select(w => w.WindowController).OfType<T>().LastOrDefault();

        /// <summary>
        /// Reads the outlet by property name through reflection, public or not. A name with no such
        /// property gives a null PropertyInfo and so a NullReferenceException, and a wrong T gives
        /// an InvalidCastException.
        /// </summary>
        private static T Outlet<T>(NSObject owner, string name) =>
            (T)owner.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>
        /// Sends the selector straight to the target, as a button would, and fails the test when
        /// SendAction reports that it was not sent.
        /// </summary>
        private static void Click(NSObject target, string action, NSObject sender = null) =>
            Assert.True(NSApplication.SharedApplication.SendAction(new Selector(action), target, sender));

        private static string Text(NSObject owner, string outlet) => Outlet<NSText>(owner, outlet).Value;

        /// <summary>
        /// Types and clicks Sign In until the answer is not the connection error, which the app gives while
        /// its first network check at start is still running; a person would try again too.
        /// </summary>
        private static void TrySignIn(string password)
        {
            // Loops for about 30 seconds at most, pausing 200 ms before each try. It stops early
            // when the login window closes or when the error label shows anything other than the
            // connection error, such as the credential error. It never fails by itself; the
            // caller's checks do.
            var login = Shown<LoginWindowController>();
            var until = DateTime.UtcNow.AddSeconds(30);
            do
            {
                Thread.Sleep(200);
                Outlet<NSTextField>(login, "EmailTextField").StringValue = Email;
                Outlet<NSTextField>(login, "PasswordTextField").StringValue = password;
                Click(login, "SignInButtonAction:");
                // Each pass waits until the spinner overlay is hidden again before looking at the
                // outcome.
                Eventually(() => Outlet<OverlayView>(login, "SpinnerModal").Hidden);
                // The answer reaches the window in one main-thread callback; an empty one after it sees it whole.
                NSApplication.SharedApplication.InvokeOnMainThread(() => { });
            }
            while (Shown<LoginWindowController>() != null && Outlet<NSTextField>(login, "ErrorLabel").StringValue == I18N.Localized("ConnectionErrorLW") && DateTime.UtcNow < until);
        }

        private static MainWindowController SignIn()
        {
            TrySignIn(Password);
            return Ready();
        }

        /// <summary>The main window, once the network banner it starts with is gone.</summary>
        private static MainWindowController Ready()
        {
            // Waits for both the main window and a hidden AlertBox, not just the window, so
            // callers start from a settled state; the Offline test waits for the opposite.
            Eventually(() => Shown<MainWindowController>() is MainWindowController m && Outlet<NSBox>(m, "AlertBox").Hidden);
            return Shown<MainWindowController>();
        }

        /// <summary>Waits for the next result the main window shows, after the transfer the action starts.</summary>
        private static string Result(MainWindowController main, Action act)
        {
            // Closing the result box first makes the wait below see the box this action shows, not
            // one left over from an earlier transfer. The close action must be sent successfully
            // even when no box is open.
            Click(main, "UploadDownloadResultBoxCloseAction:");
            act();
            Eventually(() => !Outlet<NSBox>(main, "UploadDownloadResultBox").Hidden);
            return Text(main, "UploadDownloadResultBoxMessage");
        }

        /// <summary>
        /// Queues all the paths as one picked set of directory URLs (the true argument), so Pick
        /// has to come before the click that opens the panel.
        /// </summary>
        private static void Pick(params string[] paths) => NSOpenPanel.QueuedUrls.Enqueue(paths.Select(p => new NSUrl(p, true)).ToArray());

        /// <summary>
        /// Writes each file under _dir/local/&lt;name&gt;, creating its parent folders first, so a
        /// path such as sub/b.txt yields a sub folder. The root path is returned even when no file
        /// is given, though it is then never created.
        /// </summary>
        private string MakeTree(string name, params (string Path, string Content)[] files)
        {
            var root = Path.Combine(_dir, "local", name);
            foreach (var (path, content) in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path)));
                File.WriteAllText(Path.Combine(root, path), content);
            }
            return root;
        }

        /// <summary>
        /// Names run from f00.txt to f&lt;count-1&gt;.txt, each file holding one repeated letter,
        /// 200000 + i characters long, so no two files match in size: i = 27 gives f27.txt with
        /// 200027 letters b. Forty files come to about 8 MB, within Start's default quota.
        /// </summary>
        private static (string, string)[] Many(int count) => Enumerable.Range(0, count).Select(i => ($"f{i:D2}.txt", new string((char)('a' + i % 26), 200000 + i))).ToArray();

        /// <summary>Names of the files on the server.</summary>
        private string[] ServerFiles() =>
            JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "state.json")))["nodes"].AsObject().Select(p => p.Value)
                .Where(n => (string)n["status"] == "AVAILABLE" && (string)n["kind"] == "FILE").Select(n => (string)n["name"]).OrderBy(n => n).ToArray();

        /// <summary>Picks the folder, clicks Upload, and acts at once when its first file is under way.</summary>
        private static void UploadAndWhileUploading(MainWindowController main, string folder, Action act)
        {
            // The subscription is made before the pick and the click, so the first matching path
            // cannot be missed; WhenAnyValue also reports the current value at once, which the
            // filter drops while it is null or under another folder. act runs on the test thread
            // after the wait, with the subscription still live. A first file that takes more than
            // 60 seconds to start fails the test.
            using (var started = new ManualResetEventSlim())
            using (main.MyMainWindowViewModel.MyUploadViewModel.WhenAnyValue(u => u.CurrentTransferringItemPath)
                       .Where(p => p != null && p.StartsWith(folder)).Subscribe(_ => started.Set()))
            {
                Pick(folder);
                Click(main, "UploadFoldersFiles:");
                Assert.True(started.Wait(TimeSpan.FromSeconds(60)), "timed out");
                act();
            }
        }

        /// <summary>
        /// Relaunching without Start keeps the refresh token in the keychain, so the second start
        /// is expected to restore the session. The About action is sent from a worker thread, so
        /// this thread can find and close the window even if the action does not return before
        /// then; about.Wait then checks that it returned within 30 seconds.
        /// </summary>
        [Fact]
        public void Session_WrongPasswordShowsTheError_SignInOpensTheMainWindow_TheSessionIsRestored_AboutOpens_SignOutReturnsToLogin()
        {
            Start();
            var login = Shown<LoginWindowController>();
            Assert.Equal(I18N.Localized("TitleLW"), login.Window.Title);

            TrySignIn("wrong");
            // A wrong password gives the credential error rather than the connection error, which
            // also ends TrySignIn's loop, and the password field is emptied.
            Assert.Equal(I18N.Localized("CredentialErrorLW"), Outlet<NSTextField>(login, "ErrorLabel").StringValue);
            Assert.Equal(string.Empty, Outlet<NSTextField>(login, "PasswordTextField").StringValue);

            var main = SignIn();
            Assert.Null(Shown<LoginWindowController>());
            Assert.Equal(I18N.Localized("TitleMW"), main.Window.Title);

            // A new start finds the stored session and goes straight to the main window.
            Quit();
            Launch();
            main = Ready();
            Assert.Null(Shown<LoginWindowController>());

            var about = Task.Run(() => Click(NSApplication.SharedApplication.Delegate, "AboutAction:"));
            Eventually(() => Shown<AboutWindowController>() != null);
            var aboutWindow = Shown<AboutWindowController>();
            Assert.StartsWith("Version " + Platform.Environment.AssemblyVersion, Outlet<NSTextField>(aboutWindow, "VersionLabel").StringValue);
            Click(aboutWindow, "OnCloseAction:");
            Assert.True(about.Wait(TimeSpan.FromSeconds(30)));
            Assert.Null(Shown<AboutWindowController>());

            Click(NSApplication.SharedApplication.Delegate, "SignOutAction:");
            Eventually(() => Shown<LoginWindowController>() != null && Shown<MainWindowController>() == null);
            Assert.Null(KeyChainUtility.GetRecord(MonoMac.Security.SecKind.GenericPassword, KeyChainUtility.RefreshTokenKey));
        }

        /// <summary>
        /// Of the four picked files only a.txt and sub/b.txt count: .DS_Store and the file inside
        /// Old.photolibrary are left out, the latter with the iPhoto alert on the console. The drop
        /// part builds a pasteboard holding the Dropped folder's file URL and sends the view the
        /// two calls a drag would.
        /// </summary>
        [Fact]
        public void Transfers_UploadThroughThePickerAndByDrop_ThenDownloadTheDrive()
        {
            Start();
            var main = SignIn();
            var picked = MakeTree("Picked", ("a.txt", "alpha"), ("sub/b.txt", "beta"), (".DS_Store", "finder"), ("Old.photolibrary/p.jpg", "photo"));
            var dropped = MakeTree("Dropped", ("c.txt", "gamma"));

            Assert.Equal("2 items were uploaded.", Result(main, () => { Pick(picked); Click(main, "UploadFoldersFiles:"); }));
            Assert.Contains("[alert] " + I18N.Localized("SkippingiPhotoHeaderMW"), Console());

            var item = new NSPasteboardItem();
            item.SetStringForType(new NSUrl(dropped, true).AbsoluteString, "public.file-url");
            var drag = new NSDraggingInfo { DraggingPasteboard = new NSPasteboard { Types = new[] { NSPasteboard.NSFilenamesType }, PasteboardItems = new[] { item } } };
            var view = Outlet<MainView>(main, "MyMainView");
            Assert.Equal("1 item was uploaded.", Result(main, () => { Click(view, "draggingEntered:", drag); Click(view, "performDragOperation:", drag); }));
            Assert.Equal(new[] { "a.txt", "b.txt", "c.txt" }, ServerFiles());

            // View Files hands the address to the browser command, here one that notes it.
            var browser = Path.Combine(_dir, "browser");
            Directory.CreateDirectory(browser);
            // The fake xdg-open is found first through the edited PATH, and it writes its first
            // argument and a newline to the opened file. Waiting for the trailing newline avoids
            // reading the file before echo has finished.
            File.WriteAllText(Path.Combine(browser, "xdg-open"), $"#!/bin/sh\necho \"$1\" > \"{browser}/opened\"\n");
            File.SetUnixFileMode(Path.Combine(browser, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            System.Environment.SetEnvironmentVariable("PATH", browser + ":" + System.Environment.GetEnvironmentVariable("PATH"));
            Click(main, "ViewFilesInCloudDriveBtn:");
            Eventually(() => File.Exists(Path.Combine(browser, "opened")) && File.ReadAllText(Path.Combine(browser, "opened")).EndsWith("\n"));
            Assert.Equal("https://www.example.com/clouddrive?sf=1\n", File.ReadAllText(Path.Combine(browser, "opened")));
            Assert.DoesNotContain("[alert] " + I18N.Localized("CloudDriveDesktopNoBrowserFoundMsgHeader"), Console());

            // The download takes its totals from the account, as the button shows them.
            Eventually(() => Outlet<NSButton>(main, "DownloadEntireCloudDriveButton").Title.Contains(SolraBex.Utility.FileSize.ToString(14)));
            var destination = Path.Combine(_dir, "downloads");
            Directory.CreateDirectory(destination);
            // Downloading the whole drive recreates the folders under their uploaded names,
            // Picked/sub/b.txt and Dropped/c.txt.
            Assert.StartsWith("3 items were downloaded.", Result(main, () => { Pick(destination); Click(main, "DownloadEntireCloudDrive:"); }));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(destination, "Picked", "sub", "b.txt")));
            Assert.Equal("gamma", File.ReadAllText(Path.Combine(destination, "Dropped", "c.txt")));
            var modified = JsonNode.Parse(File.ReadAllText(Path.Combine(Data, "state.json")))["nodes"].AsObject()
                .Select(p => p.Value).Single(n => (string)n["name"] == "c.txt")["modifiedDate"].GetValue<DateTime>();
            Assert.Equal(modified, File.GetLastWriteTimeUtc(Path.Combine(destination, "Dropped", "c.txt")), TimeSpan.FromSeconds(1));
        }

        /// <summary>
        /// The first upload is held by the stub, paused as soon as its first file starts, and only
        /// then released; a second later there is still no file on the server, and resuming
        /// finishes all 40. The cancel round uploads another tree with the same forty names, so the
        /// server count is 40 plus whatever of the second tree got through. A count kept below 80
        /// shows the upload stopped short, and a second later the count must not have grown.
        /// </summary>
        [Fact]
        public void Transfers_PauseAndResume_CancelAfterConfirming()
        {
            Start();
            var main = SignIn();
            var pauseResume = Outlet<NSButton>(main, "PauseResumeButton");

            var stub = new System.Net.Http.HttpClient { BaseAddress = new Uri(_server.Urls.First() + "/stub/") };
            var result = Result(main, () =>
            {
                // The server holds the files, so that the pause comes while they are under way.
                stub.PostAsync("hold", null).Wait();
                UploadAndWhileUploading(main, MakeTree("Paused", Many(40)), () => Click(main, "PauseResumeButtonAction:"));
                Assert.Equal(I18N.Localized("ResumeMW"), pauseResume.Title);
                Eventually(() => Outlet<NSText>(main, "UploadDownloadProgressText").Value.StartsWith(I18N.Localized("UploadingPausedMW")));
                stub.PostAsync("release", null).Wait();
                Thread.Sleep(1000);
                Assert.Empty(ServerFiles());
                Click(main, "PauseResumeButtonAction:");
                Assert.Equal(I18N.Localized("PauseMW"), pauseResume.Title);
            });
            Assert.Equal("40 items were uploaded.", result);
            Assert.Equal(40, ServerFiles().Length);

            result = Result(main, () =>
            {
                UploadAndWhileUploading(main, MakeTree("Cancelled", Many(40)), () => Click(main, "UploadDownloadCancelButtonAction:"));
            });
            // The alert line shows that the cancel asked for confirmation before the result
            // appeared.
            Assert.StartsWith("Upload cancelled.", result);
            Assert.Contains("[alert] " + I18N.Localized("CancelUploadMsgBoxHeaderMW"), Console());
            int kept = ServerFiles().Length;
            Thread.Sleep(1000);
            Assert.Equal(kept, ServerFiles().Length);
            Assert.True(kept < 80);
        }

        /// <summary>
        /// With a 1000-byte quota, fits.txt (exactly 1000 bytes) is accepted and big.bin (2000
        /// bytes) fails. account.json is written before sign-in and read by the stub on every call,
        /// so the app sees the plan and the benefit from the start. Once the file is deleted, the
        /// stub answers with an empty account.
        /// </summary>
        [Fact]
        public void OverQuota_TheFailedFileIsListedFromTheResultLink_PrimeAndUnlimitedPhotosShowUntilTheAccountLosesThem()
        {
            Start(quota: 1000);
            File.WriteAllText(Path.Combine(Data, "account.json"), "{\"plans\": [\"CDSPUS0003\"], \"benefits\": [{\"benefit\": \"CDSPB00001\", \"expiration\": \"2999-01-01T00:00:00Z\"}]}");
            var main = SignIn();
            Eventually(() => !Outlet<NSImageView>(main, "AmazonPrimeLogo").Hidden);
            var root = MakeTree("Full", ("fits.txt", new string('f', 1000)), ("big.bin", new string('x', 2000)));

            var result = Result(main, () => { Pick(root); Click(main, "UploadFoldersFiles:"); });
            Assert.StartsWith("1 of 2 items were uploaded.", result);
            Assert.Equal(new[] { "fits.txt" }, ServerFiles());

            var message = Outlet<NSTextView>(main, "UploadDownloadResultBoxMessage");
            // The error-list link is the one whose NSUrl has an empty absolute string; the first
            // character carrying it is found and clicked through LinkClicked, which must report
            // that it handled the click.
            int index = Enumerable.Range(0, message.TextStorage.Length).First(i => message.TextStorage.GetAttribute(NSAttributedString.LinkAttributeName, i, out _) is NSUrl url && url.AbsoluteString == string.Empty);
            var link = message.TextStorage.GetAttribute(NSAttributedString.LinkAttributeName, index, out _);
            Assert.True(message.LinkClicked(message, link, (uint)index));
            var errors = Shown<ErrorListViewController>();
            Assert.NotNull(errors);
            Assert.Contains("big.bin", Text(errors, "ErrorListTextView"));
            Assert.False(errors.WindowIsClosed);

            // Photos stay unlimited, so the banner says so and the upload button does not stop at the alert.
            Eventually(() => !Outlet<NSBox>(main, "AlertBox").Hidden);
            Assert.Contains("You are out of storage for videos and files. Photos still upload.", ((NSText)Outlet<NSBox>(main, "AlertBox").ContentView).Value);
            Click(main, "UploadFoldersFiles:");
            Assert.DoesNotContain("[alert] " + I18N.Localized("OverQuotaDialogBoxHeaderMW"), Console());

            // Once the account has neither, the next poll hides the footer and the upload button stops at the alert.
            File.Delete(Path.Combine(Data, "account.json"));
            Eventually(() => Outlet<NSImageView>(main, "AmazonPrimeLogo").Hidden && !main.MyMainWindowViewModel.MyUploadViewModel.IsUnlimitedPhotos);
            Click(main, "UploadFoldersFiles:");
            Eventually(() => Console().Contains("[alert] " + I18N.Localized("OverQuotaDialogBoxHeaderMW")));
        }

        /// <summary>
        /// The first start leaves the session in the keychain, so the relaunch goes straight to the
        /// main window. The address probe/gone matches no stub route. A fail count of 1000000 keeps
        /// every quota call failing with 400 until count=0 ends it, and once the quota state turns
        /// Fine the banner must still show the network message.
        /// </summary>
        [Fact]
        public void Offline_TheBannerStaysWhenTheQuotaBecomesKnown()
        {
            Start();
            SignIn();
            Quit();
            // The next start finds the probe gone, so it is offline, and the quota is unknown until the server answers it.
            string server = _server.Urls.First() + "/";
            string path = S3Configuration.LocalPath.ValueAsPath;
            var settings = JObject.Parse(File.ReadAllText(path));
            settings["SolraBex"]["Configurables"]["SolraBex.Core"]["NetworkDetector"]["NetworkCheckerRemoteAddress"] = server + "probe/gone";
            File.WriteAllText(path, settings.ToString());
            var stub = new System.Net.Http.HttpClient { BaseAddress = new Uri(server + "stub/") };
            stub.PostAsync("fail-once?status=400&count=1000000&prefix=/drive/v1/account/quota", null).Wait();
            Launch();
            Eventually(() => Shown<MainWindowController>() is MainWindowController m && !Outlet<NSBox>(m, "AlertBox").Hidden);
            var main = Shown<MainWindowController>();

            stub.PostAsync("fail-once?count=0", null).Wait();
            Eventually(() => main.AccountViewModel.QuotaState == CloudDriveCore.AccountQuotaStates.Fine);
            // An empty main-thread call lets any update already queued on that thread run before
            // the banner is read.
            NSApplication.SharedApplication.InvokeOnMainThread(() => { });
            Assert.False(Outlet<NSBox>(main, "AlertBox").Hidden);
            Assert.Equal(I18N.Localized("NetworkDisconnectedMW"), ((NSText)Outlet<NSBox>(main, "AlertBox").ContentView).Value);
        }

        /// <summary>
        /// Interpolating a FileSize without a format must give the same text as
        /// FileSize.ToString(1536). For bounds (20, 0, 200, 40), the cell's title rectangle moves x
        /// by 8 and narrows by 16 (to 28 and 184), sets y to 7 and keeps the height of 40.
        /// </summary>
        [Fact]
        public void FileSizeFormatsInAStringWithoutAFormat_CenteredTextKeepsTheFrameOrigin()
        {
            Assert.Equal("Size: " + SolraBex.Utility.FileSize.ToString(1536), $"Size: {new SolraBex.Utility.FileSize(1536)}");

            var title = new VerticallyCenteredTextFieldCell("Email").TitleRectForBounds(new System.Drawing.RectangleF(20, 0, 200, 40));
            Assert.Equal(new System.Drawing.RectangleF(28, 7, 184, 40), title);
        }
    }
}
