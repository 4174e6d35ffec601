namespace SolraBex.Tests
{
    using System;
    using System.IO;
    using System.Reactive.Subjects;
    using System.Runtime.CompilerServices;
    using SolraBex.Diagnostics.Logging;

    /// <summary>
    /// The log stream every test shares, attached before any test runs, as the apps attach theirs at start.
    /// The tests' home folder is a new temporary one, so the app data, logs and keychain stay out of the user's.
    /// </summary>
    public static class TestLog
    {
        public static readonly Subject<object> Bus = new Subject<object>();

        [ModuleInitializer]
        public static void Initialize()
        {
            var home = Path.Combine(Path.GetTempPath(), "solrabex-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(home);
            Environment.SetEnvironmentVariable("HOME", home);
            // The apps' Terminate would end the test host, as it ends an app's process.
            MonoMac.AppKit.NSApplication.ExitsOnTerminate = false;
            Attach();
        }

        public static void Attach()
        {
            LogManager.Attach(Bus);
        }
    }
}
