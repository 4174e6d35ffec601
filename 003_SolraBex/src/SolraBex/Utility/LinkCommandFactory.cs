/*
 * Turns a UserLink into a URL or a launchable command. The link's enum name selects a format
 * string from the configurable link formats, and its {0} is filled with UserInfo.Domain, or, for
 * ForgotPassword and NewAccount, with a domain chosen from the machine's region. The command tries
 * the main launcher, then the fallback launcher, and if both throw it shows a localized message
 * containing the URL, recording business and health metrics along the way. The two static domain
 * maps are marked as remotely configurable.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using SolraBex.Configuration;
using SolraBex.Diagnostics;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Diagnostics.Metrics;
using Platform.Diagnostics;
using Platform.Utility;
using ReactiveUI.Legacy;

namespace SolraBex.Utility
{
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public class LinkCommandFactory
    {
        /// <summary>
        /// LanguageToDomainMap is used with links before the user has logged in.
        /// After login, UserInfo.Domain is used based on server response.
        /// Generally this is updated as the app is updated for international expansion.
        /// </summary>
        public static readonly Configurable<Dictionary<string, string>> LanguageToDomainMap = new Configurable<Dictionary<string, string>>(
            () => LanguageToDomainMap,
            new Dictionary<string, string>()
            {
                {"en-AU", "store-au.example"},
                {"en-CA", "store-ca.example"},
                {"en-GB", "store-uk.example"},
                {"en-US", "store-us.example"},
                {"es-ES", "store-es.example"},
                {"de-DE", "store-de.example"},
                {"fr-FR", "store-fr.example"},
                {"it-IT", "store-it.example"},
                {"ja-JP", "store-jp.example"},
                {"pt-BR", "store-br.example"},
                {"zh-CN", "store-cn.example"}
            },
            new[] {
            "LanguageToDomainMap is used with links before the user has logged in.",
            "After login, UserInfo.Domain is used based on server response.",
            "Generally this is updated as the app is updated for international expansion."
            }
        );

        /// <summary>
        /// LocationToDomainMap is used with links before the user has logged in.
        /// After login, UserInfo.Domain is used based on server response.
        /// Generally this is updated as the app is updated for international expansion.
        /// </summary>
        public static readonly Configurable<Dictionary<string, string>> LocationToDomainMap = new Configurable<Dictionary<string, string>>(
            () => LocationToDomainMap,
            new Dictionary<string, string>()
            {
                {"AU", "store-au.example"},
                {"BR", "store-br.example"},
                {"CA", "store-ca.example"},
                {"CN", "store-cn.example"},
                {"DE", "store-de.example"},
                {"ES", "store-es.example"},
                {"FR", "store-fr.example"},
                {"GB", "store-uk.example"},
                {"IT", "store-it.example"},
                {"JP", "store-jp.example"},
                {"PT", "store-br.example"}, // For now at least, we view PT (Portugal) as BR.
                {"US", "store-us.example"}
            },
            new[] {
            "LocationToDomainMap is used with links before the user has logged in.",
            "After login, UserInfo.Domain is used based on server response.",
            "Generally this is updated as the app is updated for international expansion."
            }
        );

        private static readonly Logger _log = LogManager.GetLogger(typeof(LinkCommandFactory));
        private Action<string> _fallbackLaunchUrl;
        private Action<string> _launchUrl;
        /// <summary>
        /// Keyed by UserLink.ToString(); each value is a format string whose {0} receives the
        /// domain.
        /// </summary>
        private Configurable<Dictionary<string, string>> _linkFormats;

        /// <summary>
        /// All three arguments are required non-null; the factory keeps them for every command and
        /// URL it builds.
        /// </summary>
        public LinkCommandFactory(Configurable<Dictionary<string, string>> linkFormats, Action<string> launchUrl,
            Action<string> fallbackLaunchFunc)
        {
            _linkFormats = Require.IsNotNull(linkFormats, () => linkFormats);
            _launchUrl = Require.IsNotNull(launchUrl, () => launchUrl);
            _fallbackLaunchUrl = Require.IsNotNull(fallbackLaunchFunc, () => fallbackLaunchFunc);
        }

        public ICommand GetCommand(UserLink link)
        {
            // The registered action captures the link, so the format lookup, domain choice and
            // launch happen each time the command executes, not when it is created.
            ICommand linkCommand = new ReactiveCommand();
            (linkCommand as ReactiveCommand).RegisterAsyncAction(a =>
            {
                // These are declared outside the try so the catch blocks can reuse whatever the
                // try reached; if it failed before reading the domain, the fallback formats with
                // an empty domain.
                string linkName = string.Empty;
                string format = string.Empty;
                string domain = string.Empty;
                string linkToOpen = string.Empty;
                string noBrowserFoundHeaderMsg = string.Empty;
                string noBrowserFoundMsg = string.Empty;
                try
                {
                    linkName = link.ToString();

                    // A missing key fails this check, and the catch below then works with an empty
                    // format.
                    Require.AreEqual(true, _linkFormats.Value.TryGetValue(linkName, out format), "linkFormats",
                        linkName + " not defined");
                    domain = UserInfo.Domain;
                    // ForgotPassword and NewAccount take the region-based domain rather than the
                    // logged-in user's.
                    if ((link == UserLink.ForgotPassword) || (link == UserLink.NewAccount))
                    {
                        domain = GetAppropriateDomainForLocation();
                    }

                    // The click metric fires before launching, so it is recorded even when the
                    // launch throws; a throw from the metric itself also leads to the fallback.
                    BusinessMetrics.Fire(BusinessMetricEventName.ButtonClicked, linkName);
                    _launchUrl(string.Format(format, domain));
                }
                    // if anything goes wrong, then default browser may be missing or all browsers may be missing
                catch (Exception)
                {
                    // A failed lookup above leaves format null; it is formatted as the empty string.
                    format = format ?? string.Empty;
                    // still try fallback method if the default method fails
                    try
                    {
                        // This launches the same URL as the first attempt; after a failed lookup
                        // it is string.Format of an empty format, which gives an empty string.
                        _fallbackLaunchUrl(string.Format(format, domain));
                        // Recorded only when the fallback launch returned without throwing.
                        BusinessMetrics.Fire(BusinessMetricEventName.DefaultBrowserNotFound, linkName);
                        
                        // A Fatal-level health metric named Links, whose single dimension counts
                        // one default-browser failure.
                        var template = new MetricTemplate.Builder
                        {
                            Level = Level.Fatal,
                            Name = "Links",
                        }.Build();

                        var dimensions = new Dictionary<string, object>
                        {
							{BusinessMetricEventName.DefaultBrowserNotFound.ToString(), 1}
                        };
                        _log.HealthMetric<string>(template, dimensions);
                    }
                    catch (Exception)
                    {
                        // Reached when the fallback launch or the metrics after it throw; the
                        // message format's {0} receives the URL.
                        noBrowserFoundMsg = I18N.Localized("CloudDriveDesktopNoBrowserFoundMsgText");
                        noBrowserFoundHeaderMsg = I18N.Localized("CloudDriveDesktopNoBrowserFoundMsgHeader");
                        linkToOpen = string.Format(format, domain);
                        string dialogMsg = string.Format(noBrowserFoundMsg, linkToOpen);
                        Pickers.Message(noBrowserFoundHeaderMsg, dialogMsg);

                        BusinessMetrics.Fire(BusinessMetricEventName.UnableToLaunchLink, linkName);

                        var template = new MetricTemplate.Builder
                        {
                            Level = Level.Fatal,
                            Name = "Links",
                        }.Build();

                        var dimensions = new Dictionary<string, object>
                        {
							{BusinessMetricEventName.UnableToLaunchLink.ToString(), 1}
                        };
                        // Uses the same Links template as above, here counting one link that could
                        // not be launched at all.
                        _log.HealthMetric<string>(template, dimensions);
                    }
                }
            });
            return linkCommand;
        }

        /// <summary>
        /// Looks up the region code from LocationUtility in LocationToDomainMap: "PT" gives
        /// store-br.example, and a code absent from the map, such as "MX", falls back to
        /// store-us.example.
        /// </summary>
        public string GetAppropriateDomainForLocation()
        {
            string location = LocationUtility.GetRegion();
            return LocationToDomainMap.Value.ContainsKey(location) ? LocationToDomainMap.Value[location] : "store-us.example";
        }

        /// <summary>
        /// Uses the same lookup and domain rule as the command action, but with no fallback: a
        /// missing format fails the Require check uncaught, and the URL is returned rather than
        /// launched.
        /// </summary>
        public string GetUrl(UserLink link)
        {
            string key = link.ToString();
            string format;
            Require.AreEqual(true, _linkFormats.Value.TryGetValue(key, out format), "linkFormats", key + " not defined");
            var domain = UserInfo.Domain;
            if ((link == UserLink.ForgotPassword) || (link == UserLink.NewAccount))
            {
                domain = GetAppropriateDomainForLocation();
            }
            return string.Format(format, domain);
        }
    }
}
