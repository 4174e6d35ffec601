/*
 * Declares the business metrics endpoint, upload interval, log file rolling limits and channel
 * identifiers, found by ExportConfigurables through the class attribute.
 */
using System;
using Platform;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class BusinessMetricsConfiguration
    {
        public static readonly Configurable<Uri> BaseAddress = new Configurable<Uri>(() => BaseAddress, new Uri("https://metrics.example"));
        /// <summary>
        /// Default interval is ten minutes.
        /// </summary>
        public static readonly Configurable<TimeSpan> Interval = new Configurable<TimeSpan>(() => Interval, TimeSpan.Parse("0:10:00"));

        [ConfigurableOptions(ConfigurableOption.TestOnly)]
        public static readonly Configurable<string> LogName = new Configurable<string>(() => LogName, "SolraBex.bmetrics.{0}.log");
        [ConfigurableOptions(ConfigurableOption.TestOnly)]
        public static readonly ConfigurablePath LogRoot = new ConfigurablePath(() => LogRoot, Platform.Environment.LogPath);
        public static readonly Configurable<int> MaxLogFiles = new Configurable<int>(() => MaxLogFiles, 5);
        /// <summary>
        /// 5L &lt;&lt; 20 is 5 × 1,048,576 = 5,242,880 bytes, that is 5 MiB.
        /// </summary>
        public static readonly Configurable<long> MaxPerFileBytes = new Configurable<long>(() => MaxPerFileBytes, 5L << 20);

        #region Forester

        /// <summary>
        /// These four string settings are grouped under the Forester region.
        /// </summary>
        public static readonly Configurable<string> ChannelId = new Configurable<string>(() => ChannelId, "clouddrive-photos");
        public static readonly Configurable<string> ChannelVersion = new Configurable<string>(() => ChannelVersion, "1");
        public static readonly Configurable<string> ForesterAction = new Configurable<string>(() => ForesterAction, "OE");
        public static readonly Configurable<string> ForesterApiVersion = new Configurable<string>(() => ForesterApiVersion, "1");

        #endregion Forester
    }
}
