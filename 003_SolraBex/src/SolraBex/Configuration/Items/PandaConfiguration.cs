/*
 * Holds settings for access-token refresh timing, retry limits, and per-region auth base URIs and
 * cookie domains. Each setting is a static Configurable built from an expression pointing back at
 * its own field, plus a value given in code. The class-level attribute tags every entry with the
 * Remote option. The three maps are string-keyed dictionaries with the default comparer, so
 * lookups are case-sensitive and an unlisted culture or country has no entry.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using SolraBex.Configuration.Sources;
using Platform;
using Platform.Diagnostics;

namespace SolraBex.Configuration.Items
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public static class PandaConfiguration
    {
        public readonly static Configurable<double> AccessTokenRefreshScaling =
            new Configurable<double>(() => AccessTokenRefreshScaling, 0.8);

        /// <summary>
        /// TimeSpan.Parse reads these strings as hours:minutes:seconds, so the retry interval here
        /// is one minute and the minimum interval below is five seconds.
        /// </summary>
        public readonly static Configurable<TimeSpan> AccessTokenRetryInterval =
            new Configurable<TimeSpan>(() => AccessTokenRetryInterval, TimeSpan.Parse("00:01:00"));

        public readonly static Configurable<TimeSpan> AccessTokenRetryMinInterval =
            new Configurable<TimeSpan>(() => AccessTokenRetryMinInterval, TimeSpan.Parse("00:00:05"));

        public readonly static Configurable<int> MaxRetries =
            new Configurable<int>(() => MaxRetries, 3);

        /// <summary>
        /// Keyed by culture name. RegionMapDomain below uses the same ten keys, so a culture added
        /// to only one of the two maps has no entry in the other.
        /// </summary>
        public readonly static Configurable<Dictionary<string, Uri>> RegionMap =
            new Configurable<Dictionary<string, Uri>>(() => RegionMap, new Dictionary<string, Uri>()
                {
                    {"en-CA", new Uri("https://api.amazon.com/auth/")},
                    {"de-DE", new Uri("https://api.amazon.de/auth/")},
                    {"en-US", new Uri("https://api.amazon.com/auth/")},
                    {"es-ES", new Uri("https://api.amazon.fr/auth/")},
                    {"fr-CA", new Uri("https://api.amazon.com/auth/")},
                    {"fr-FR", new Uri("https://api.amazon.fr/auth/")},
                    {"it-IT", new Uri("https://api.amazon.fr/auth/")},
                    {"ja-JP", new Uri("https://api.amazon.co.jp/auth/")},
                    {"pt-BR", new Uri("https://api.amazon.com/auth/")},
                    {"zh-CN", new Uri("https://api.amazon.cn/auth/")}
                });

        /// <summary>
        /// Keyed by two-letter country code instead of culture name. Both en-CA and fr-CA collapse
        /// onto CA here, which is why this map has nine entries while the culture maps have ten.
        /// </summary>
        public readonly static Configurable<Dictionary<string, Uri>> RegionMapByCountry =
            new Configurable<Dictionary<string, Uri>>(() => RegionMapByCountry, new Dictionary<string, Uri>()
                {
                    {"US", new Uri("https://api.amazon.com/auth/")},
                    {"DE", new Uri("https://api.amazon.de/auth/")},
                    {"ES", new Uri("https://api.amazon.fr/auth/")},
                    {"CA", new Uri("https://api.amazon.com/auth/")},
                    {"FR", new Uri("https://api.amazon.fr/auth/")},
                    {"IT", new Uri("https://api.amazon.fr/auth/")},
                    {"JP", new Uri("https://api.amazon.co.jp/auth/")},
                    {"BR", new Uri("https://api.amazon.com/auth/")},
                    {"CN", new Uri("https://api.amazon.cn/auth/")}
                });

        /// <summary>
        /// Values carry a leading dot, whereas UserInfo.Domain holds a domain with no leading dot.
        /// </summary>
        public readonly static Configurable<Dictionary<string, string>> RegionMapDomain =
            new Configurable<Dictionary<string, string>>(() => RegionMapDomain, new Dictionary<string,string>()
                {
                    {"en-CA", ".amazon.com" },
                    {"de-DE", ".amazon.de" },
                    {"en-US", ".amazon.com" },
                    {"es-ES", ".amazon.fr" },
                    {"fr-CA", ".amazon.com" },
                    {"fr-FR", ".amazon.fr" },
                    {"it-IT", ".amazon.fr" },
                    {"ja-JP", ".amazon.co.jp" },
                    {"pt-BR", ".amazon.com" },
                    {"zh-CN", ".amazon.cn" }
                });
    }
}
