using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;

namespace SolraBex.Diagnostics.Metrics
{
    /// <summary>
    /// Reports business events as BusinessMetric log events: the event with its status, details
    /// and value, the customer, and the client identity from Context.
    /// </summary>
    public static class BusinessMetrics
    {
        private static readonly Logger _log = LogManager.GetLogger(typeof(BusinessMetrics));

        private static readonly MetricTemplate BusinessMetric = new MetricTemplate.Builder
        {
            Level = Level.Info,
            Name = "BusinessMetric"
        }.Build();

        /// <summary>
        /// Start times of the operations started and not yet stopped, by metric id.
        /// </summary>
        private static readonly ConcurrentDictionary<Guid, DateTimeOffset> _started = new ConcurrentDictionary<Guid, DateTimeOffset>();

        /// <summary>
        /// Until it is set, metrics carry no client identity.
        /// </summary>
        public static BusinessMetricContext Context { get; set; }

        public static void Fire(BusinessMetricEventName name, string details, int value = 0)
        {
            Report(name, BusinessMetricStatus.None, details, value, null, null);
        }

        /// <summary>
        /// Reports the start of a timed operation and returns the id that Stop takes.
        /// </summary>
        public static Guid Start(BusinessMetricEventName name)
        {
            var id = Guid.NewGuid();
            _started[id] = DateTimeOffset.Now;
            Report(name, BusinessMetricStatus.Start, string.Empty, 0, id, null);
            return id;
        }

        public static void Stop(BusinessMetricEventName name, Guid id, BusinessMetricStatus status, string details)
        {
            DateTimeOffset started;
            long? duration = _started.TryRemove(id, out started) ? (long)(DateTimeOffset.Now - started).TotalMilliseconds : (long?)null;
            Report(name, status, details, 0, id, duration);
        }

        private static void Report(BusinessMetricEventName name, BusinessMetricStatus status, string details, int value, Guid? id, long? durationMs)
        {
            var counters = new Dictionary<string, object>
            {
                { "EventName", name },
                { "Status", status },
                { "Details", details },
                { "Value", value },
                { "CustomerId", UserInfo.CustomerID },
                { "Timestamp", DateTimeOffset.UtcNow.ToString("o") }
            };

            if (id != null)
            {
                counters["MetricId"] = id.Value;
            }

            if (durationMs != null)
            {
                counters["DurationMs"] = durationMs.Value;
            }

            var context = Context;
            if (context != null)
            {
                counters["ClientId"] = context.ClientId;
                counters["ClientTag"] = context.ClientTag;
                counters["ClientVersion"] = context.ClientVersion;
                counters["DeviceModel"] = context.DeviceModel;
                counters["DevicePlatform"] = context.DevicePlatform;
                counters["DeviceSerialNumber"] = context.DeviceSerialNumber;
                counters["DeviceVersion"] = context.DeviceVersion;
            }

            _log.BusinessMetric(BusinessMetric, counters);
        }
    }
}
