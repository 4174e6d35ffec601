using SolraBex.Configuration;

namespace Common
{
    /// <summary>
    /// Where the updater looks for the update, where it unpacks it and what it replaces; the
    /// remote source may point each of them elsewhere.
    /// </summary>
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class AutoUpdateConfiguration
    {
        /// <summary>
        /// A JSON file with DownloadBaseUri and DownloadRelativeUri; when it is missing the backup
        /// path below is downloaded.
        /// </summary>
        public static readonly ConfigurablePath JsonFilePathForCheckingStatusUpdate = new ConfigurablePath(() => JsonFilePathForCheckingStatusUpdate, Platform.Environment.AppDataPath + "AutoUpdate.json");
        public static readonly Configurable<string> UpdaterRemoteBackupPath = new Configurable<string>(() => UpdaterRemoteBackupPath, "https://updates.example/mac/SolraBex.zip");
        public static readonly ConfigurablePath UpdaterLocalTempPathZipped = new ConfigurablePath(() => UpdaterLocalTempPathZipped, Platform.Environment.AppDataPath + "SolraBex.zip");
        public static readonly ConfigurablePath UpdaterLocalTempUnzippedDirectory = new ConfigurablePath(() => UpdaterLocalTempUnzippedDirectory, Platform.Environment.AppDataPath + "Update");
        /// <summary>
        /// The app as the zip holds it, inside the unzipped directory.
        /// </summary>
        public static readonly ConfigurablePath UpdaterLocalTempPath = new ConfigurablePath(() => UpdaterLocalTempPath, Platform.Environment.AppDataPath + "Update/SolraBex.app");
        /// <summary>
        /// The installed app: removed before the new one is moved in, and started after a
        /// successful install.
        /// </summary>
        public static readonly ConfigurablePath MainAppLocationLocal = new ConfigurablePath(() => MainAppLocationLocal, Platform.Environment.AppDataPath + "Applications/SolraBex.app");
        /// <summary>
        /// The folder the new app is moved into.
        /// </summary>
        public static readonly ConfigurablePath InstallLocation = new ConfigurablePath(() => InstallLocation, Platform.Environment.AppDataPath + "Applications");
        public static readonly Configurable<string> ShellToUse = new Configurable<string>(() => ShellToUse, "/bin/sh");
        public static readonly Configurable<string> ShellFirstParameter = new Configurable<string>(() => ShellFirstParameter, "-c");
    }
}
