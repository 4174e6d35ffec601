/*
 * Supplies the sign-in library's hooks for locale, logging and domain. CustomLocalization turns
 * the system region into one of ten supported codes and a culture string. RalneNorLogger forwards
 * messages and counters to the app logger. CustomDomainProvider maps a region to a domain and
 * marketplace id, reading Region from the ILocalization it is given once, in its constructor. Both
 * CustomLocalization properties query LocationUtility on each read, so nothing is cached.
 */
using System;
using System.Collections.Generic;

using RalneNor.Map;
using Platform.Utility;

namespace CloudDriveCore
{
    class CustomLocalization : RalneNor.Map.ILocalization
    {
        public string Culture
        {
            get
            {
                // Hyphens become underscores, so a locale such as en-GB yields en_GB; that value
                // is returned only when Region is on the supported list.
                string cultureCode = LocationUtility.GetLocaleAndRegion().Replace('-', '_');
                switch(Region)
                {
                    case "AU":
                    case "CA":
                    case "CN":
                    case "DE":
                    case "FR":
                    case "ES":
                    case "UK":
                    case "IT":
                    case "JP":
                    case "US":
                        return cultureCode;
                    default:
                        return "en_US";
                }
            }
        }

        /// <summary>
        /// Normalizes the system region: empty or whitespace gives US, and anything else is
        /// upper-cased. GB is renamed UK, and any code outside the ten supported ones falls back to
        /// US. Example: gb becomes GB, then UK, which is returned; br becomes BR and yields US.
        /// </summary>
        public string Region 
        {
            get
            {
                string region = LocationUtility.GetRegion();
                if (string.IsNullOrWhiteSpace(region))
                {
                    region = "US";
                }
                else
                {
                    region = region.ToUpper();
                }

                if (region.Equals("GB"))
                {
                    region = "UK";
                }

                switch (region)
                {
                    case "AU":
                    case "CA":
                    case "CN":
                    case "DE":
                    case "FR":
                    case "ES":
                    case "UK":
                    case "IT":
                    case "JP":
                    case "US":
                        return region;
                    default:
                        return "US";
                }
            }
        }
    }

    /// <summary>
    /// Sends the sign-in library's log lines and counters to the app logger under the "RalneNor"
    /// event name.
    /// </summary>
    public class RalneNorLogger : ILogger
    {
        // define custom logger messages
        protected static readonly SolraBex.Diagnostics.Logging.Logger Log = SolraBex.Diagnostics.Logging.LogManager.GetLogger(typeof(RalneNorLogger));
        /// <summary>
        /// Both templates use the same event name and pass the message through the {0} placeholder;
        /// they differ only in level, Info here and Error below.
        /// </summary>
        static readonly SolraBex.Diagnostics.Logging.LogEventTemplate LogEvent  = new SolraBex.Diagnostics.Logging.LogEventTemplate.Builder { Name = "RalneNor", Message = "{0}", Level = SolraBex.Diagnostics.Logging.Level.Info }.Build();
        static readonly SolraBex.Diagnostics.Logging.LogEventTemplate LogEventException = new SolraBex.Diagnostics.Logging.LogEventTemplate.Builder { Name = "RalneNor", Message = "{0}", Level = SolraBex.Diagnostics.Logging.Level.Error }.Build();

        public RalneNorLogger()
        {
        }
        
        /// <summary>
        /// A non-null exception sends the message to the Error template together with the
        /// exception; otherwise the message is logged at Info.
        /// </summary>
        public void WriteLog(string log, Exception ex = null)
        {
            if (ex != null)
            {
                Log.Event(LogEventException, ex, log);
            }
            else 
            {
                Log.Event(LogEvent, log); 
            }
        }

        /// <summary>
        /// Each call builds a new metric template and reports one counter as a single-entry
        /// name-to-value dictionary.
        /// </summary>
        public void WritePmetMetric(string counterName, long counterValue)
        { 
            var metric = new SolraBex.Diagnostics.Logging.Metrics.MetricTemplate.Builder 
            { 
                Level = SolraBex.Diagnostics.Logging.Level.Info,
                Name = "RalneNor"
            }.Build();

            var counters = new Dictionary<string, object>() { { counterName, counterValue } };

            Log.HealthMetric<string>(metric, counters);
        }
    }

    public class CustomDomainProvider : IDomainProvider
    {
        readonly string _domain;
        readonly string _marketplaceId;

        /// <summary>
        /// The region is read once here, so later region changes do not affect an existing
        /// instance; an unknown region gets the same values as US.
        /// </summary>
        public CustomDomainProvider(ILocalization localization)
        {
            switch (localization.Region)
            {
                case "AU":
                    _domain = "amazon.com.au";
                    _marketplaceId = "A39IBJ37TRP1C6";
                    break;
                case "CA":
                    _domain = "amazon.ca";
                    _marketplaceId = "A2EUQ1WTGCTBG2";
                    break;
                case "CN":
                    _domain = "amazon.cn";
                    _marketplaceId = "AAHKV2X7AFYLW";
                    break;
                case "DE":
                    _domain = "amazon.de";
                    _marketplaceId = "A1PA6795UKMFR9";
                    break;
                case "FR":
                    _domain = "amazon.fr";
                    _marketplaceId = "A13V1IB3VIYZZH";
                    break;
                case "ES":
                    _domain = "amazon.es";
                    _marketplaceId = "A1RKKUPIHCS9HS";
                    break;
                case "UK":
                    _domain = "amazon.co.uk";
                    _marketplaceId = "A1F83G8C2ARO7P";
                    break;
                case "IT":
                    _domain = "amazon.it";
                    _marketplaceId = "APJ6JRA9NG5V4";
                    break;
                case "JP":
                    _domain = "amazon.co.jp";
                    _marketplaceId = "A1VC38T7YXB528";
                    break;
                case "US":
                    _domain = "amazon.com";
                    _marketplaceId = "ATVPDKIKX0DER";
                    break;
                default:
                    _domain = "amazon.com";
                    _marketplaceId = "ATVPDKIKX0DER";
                    break;
            }
        }

        /// <summary>
        /// Both getters return the values fixed by the constructor.
        /// </summary>
        public string GetDomain()
        {
            return _domain;
        }

        public string GetMarketplaceId()
        {
            return _marketplaceId;
        }
    }
}
