using System;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;

namespace SolraBex
{
    /// <summary>
    /// Transfer settings shared by the upload and download view models and queues.
    /// </summary>
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class Configurables
    {
        public static readonly Configurable<int> DownloadMaxTransfers = new Configurable<int>(() => DownloadMaxTransfers, 4);
        /// <summary>
        /// A transfer with no progress for this long is shown as frozen.
        /// </summary>
        public static readonly Configurable<TimeSpan> FrozenDownloadThresholdInterval = new Configurable<TimeSpan>(() => FrozenDownloadThresholdInterval, TimeSpan.Parse("0:01:00"));
        public static readonly Configurable<TimeSpan> UpdateAccountMetricsRepeatInterval = new Configurable<TimeSpan>(() => UpdateAccountMetricsRepeatInterval, TimeSpan.Parse("0:05:00"));
        public static readonly Configurable<int> UploadMaxTransfers = new Configurable<int>(() => UploadMaxTransfers, 4);
        public static readonly Configurable<int> UploadMaxTransferAttempts = new Configurable<int>(() => UploadMaxTransferAttempts, new Lazy<int>(() => ADriveConfiguration.UploadFileRetries.Value));
    }
}
