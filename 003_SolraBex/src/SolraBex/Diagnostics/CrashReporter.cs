using System.Collections.Generic;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;

namespace SolraBex.Diagnostics
{
    /// <summary>
    /// Counts crashes as health metrics, so they reach the health log and its upload.
    /// </summary>
    public static class CrashReporter
    {
        private static readonly Logger _log = LogManager.GetLogger(typeof(CrashReporter));

        private static readonly MetricTemplate CrashMetric = new MetricTemplate.Builder
        {
            Level = Level.Fatal,
            Name = "Crash"
        }.Build();

        public static void LogHealthMetric(CrashMetricCounters counter)
        {
            _log.HealthMetric(CrashMetric, new Dictionary<CrashMetricCounters, object> { { counter, 1 } });
        }
    }
}
