using System;

namespace SolraBex.Configuration.Items
{
    /// <summary>
    /// Test-only by default; Interval below overrides this with its own Remote option.
    /// </summary>
    [ConfigurableOptions(ConfigurableOption.TestOnly)]
    public static class S3Configuration
    {
        public readonly static Configurable<Uri> BaseAddress =
            new Configurable<Uri>(() => BaseAddress, new Uri("https://cdn.example/mac/config/"));

        /// <summary>
        /// Specifies how often we should sync our configuration. Put on Configurable
        /// so that we can ensure if we have issues with a particular client that we can
        /// stop.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.Remote)]
        public readonly static Configurable<TimeSpan> Interval =
            new Configurable<TimeSpan>(() => Interval, TimeSpan.Parse("00:10:00"));

        public readonly static Configurable<Boolean> IsDownloadEnabled =
            new Configurable<Boolean>(() => IsDownloadEnabled, true);

        /// <summary>
        /// The file name includes the commit id, so each build reads and writes its own cached
        /// configuration file.
        /// </summary>
        public readonly static ConfigurablePath LocalPath =
            new ConfigurablePath(() => LocalPath, Platform.Environment.AppDataPath + ClientInfo.CommitId.Value + ".json");

        /// <summary>
        /// Lazy, so the commit id is read only when the value is first needed rather than at type
        /// initialisation.
        /// </summary>
        public readonly static Configurable<string> RelativeUri =
            new Configurable<string>(() => RelativeUri, new Lazy<string>(() => ClientInfo.CommitId.Value + ".json"));
    }
}
