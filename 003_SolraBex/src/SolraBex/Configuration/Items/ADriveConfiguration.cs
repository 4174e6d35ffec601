/*
 * Declares the drive endpoint and upload settings; the class attribute lets ExportConfigurables
 * find these fields for the Remote option.
 */
using System;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class ADriveConfiguration
    {
        public static readonly Configurable<string> DefaultProtocol = new Configurable<string>(() => DefaultProtocol, "https://");
        public static readonly Configurable<string> EndpointKey = new Configurable<string>(() => EndpointKey, "adriveServiceDevice2");
        /// <summary>
        /// Default refresh interval is one hour.
        /// </summary>
        public static readonly Configurable<TimeSpan> EndpointRefreshInterval = new Configurable<TimeSpan>(() => EndpointRefreshInterval, TimeSpan.Parse("1:00:00"));
        public static readonly Configurable<Uri> InitialEndpoint = new Configurable<Uri>(() => InitialEndpoint, new Uri("https://www.drive.example/clouddrive/device2/"));
        /// <summary>
        /// Its default copies InitialEndpoint.Value at static initialisation, which works because
        /// static field initializers run in textual order and InitialEndpoint is declared above.
        /// </summary>
        [ConfigurableOptions(ConfigurableOption.User)]
        public static readonly Configurable<Uri> ResolvedEndpoint = new Configurable<Uri>(() => ResolvedEndpoint, InitialEndpoint.Value);
        /// <summary>
        /// Default buffer is 65536 bytes, that is 64 KiB.
        /// </summary>
        public static readonly Configurable<int> UploadBufferSizeBytes = new Configurable<int>(() => UploadBufferSizeBytes, 65536);
        public static readonly Configurable<int> UploadFileRetries = new Configurable<int>(() => UploadFileRetries, 5);
    }
}
