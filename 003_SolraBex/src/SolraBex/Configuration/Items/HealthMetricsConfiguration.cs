/*
 * Declares the health metrics endpoint, log naming and rolling limits, region mapping and upload
 * interval. Each field is a Configurable, so sources can supply a replacement for any of them, and
 * the class attribute lets ExportConfigurables find them. In an export, the TimeSpan, Uri and
 * Dictionary values are dropped because they are not among the scalar types written out. The
 * string and numeric fields, by contrast, are written as text.
 */
using System;
using System.Collections.Generic;
using Platform;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class HealthMetricsConfiguration
    {
        /// <summary>
        /// The default address includes the full servlet path, not just a host.
        /// </summary>
        public static readonly Configurable<Uri> BaseAddress = new Configurable<Uri>(() => BaseAddress, new Uri("https://events.example/DeviceEventProxy/DETLogServlet"));
        [ConfigurableOptions(ConfigurableOption.TestOnly)]
        public static readonly Configurable<string> LogName = new Configurable<string>(() => LogName, "SolraBex.hmetrics.{0}.log");
        [ConfigurableOptions(ConfigurableOption.TestOnly)]
        public static readonly ConfigurablePath LogRoot = new ConfigurablePath(() => LogRoot, Platform.Environment.LogPath);
        public static readonly Configurable<int> MaxLogFiles = new Configurable<int>(() => MaxLogFiles, 5);
        /// <summary>
        /// 5L &lt;&lt; 20 gives 5,242,880 bytes per file, that is 5 MiB.
        /// </summary>
        public static readonly Configurable<long> MaxPerFileBytes = new Configurable<long>(() => MaxPerFileBytes, 5L << 20);
        /// <summary>
        /// Maps site domains to short region codes; for example, a lookup of the .de domain yields
        /// DE. The default is a single dictionary instance created once at static initialisation,
        /// so every reader of the default shares it.
        /// </summary>
        public static readonly Configurable<Dictionary<string, string>> RegionMap = new Configurable<Dictionary<string, string>>(() => RegionMap, new Dictionary<string, string>()
                                                                                                                                                   {
                                                                                                                                                       {"amazon.com.br", "BR"},
                                                                                                                                                       {"amazon.ca", "CA"},
                                                                                                                                                       {"amazon.cn", "CN"},
                                                                                                                                                       {"amazon.com.au", "AU"},
                                                                                                                                                       {"amazon.com", "US"},
                                                                                                                                                       {"amazon.co.jp", "JP"},
                                                                                                                                                       {"amazon.co.uk", "UK"},
                                                                                                                                                       {"amazon.de", "DE"},
                                                                                                                                                       {"amazon.es", "ES"},
                                                                                                                                                       {"amazon.fr", "FR"},
                                                                                                                                                       {"amazon.it", "IT"}
                                                                                                                                                   });
        /// <summary>
        /// Default upload interval is ten minutes.
        /// </summary>
        public static readonly Configurable<TimeSpan> UploadInterval = new Configurable<TimeSpan>(() => UploadInterval, TimeSpan.Parse("0:10:00"));
    }
}
