/*
 * Extension methods that turn HTTP outcomes into health metrics keyed by a service-call name.
 * SetMetricName stores that name in the request's Properties under "MetricName". Response later
 * reads it back and records one outcome counter, plus latency and throughput for successful
 * responses. FailedRequest records a network-failure counter when the request was tagged, and
 * always logs a NetworkFailure event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;

namespace SolraBex.Diagnostics.Metrics
{
    public static class ServiceMetric
    {
        public static void FailedRequest(this Logger logger, HttpRequestMessage request, Exception exc)
        {
            object metricName;

            // Untagged requests produce no metric; only the event below is logged.
            if (request.Properties.TryGetValue(@"MetricName", out metricName))
            {
                var failure = new Dictionary<ServiceMetricsCounters, object>()
                {
                    { ServiceMetricsCounters.NetworkFailed, 1 }
                };

                var metric =
                    new MetricTemplate.Builder
                        {
                            Level = Level.Warn,
                            Name = metricName.ToString()
                        }.Build();

                logger.HealthMetric(metric, failure);
            }

            // TryGetValue leaves metricName null when the tag is missing, so the event then
            // reports "Unknown".
            metricName = metricName ?? @"Unknown";

            var evt =
                new LogEventTemplate.Builder
                    {
                        Level = Level.Warn,
                        Name = @"NetworkFailure",
                        Message = "RequestUri={0}, MetricName={1}"
                    }.Build();

            logger.Event(evt, exc, request.RequestUri, metricName);
        }

        public static void Response(this Logger logger, HttpResponseMessage response, long durationInMs)
        {
            // The request must have been tagged with SetMetricName; a missing key throws here, and
            // a value of another type fails the cast.
            ServiceCallName metricName = (ServiceCallName)response.RequestMessage.Properties[@"MetricName"];

            HttpStatusCode statusCode = response.StatusCode;

            var measurements = new Dictionary<ServiceMetricsCounters, object>();
            var level        = Level.Verbose;

            if (!response.IsSuccessStatusCode)
            {
                level = Level.Warn;

                // Each failed response records exactly one counter; any status not listed here
                // counts as OtherFailure.
                switch (statusCode)
                {
                    case HttpStatusCode.Unauthorized:
                        measurements[ServiceMetricsCounters.AuthFailed] = 1;
                        break;

                    case HttpStatusCode.Forbidden:
                        measurements[ServiceMetricsCounters.Forbidden] = 1;
                        break;

                    case HttpStatusCode.Conflict:
                        measurements[ServiceMetricsCounters.Conflict] = 1;
                        break;

                    // HTTP 429 and 503 are both counted as throttling.
                    case HttpStatusCode.TooManyRequests: // TooManyRequests or ServiceUnavailable
                    case HttpStatusCode.ServiceUnavailable:
                        measurements[ServiceMetricsCounters.Throttled] = 1;
                        break;

                    default:
                        measurements[ServiceMetricsCounters.OtherFailure] = 1;
                        break;
                }
            }
            else
            {
                measurements[ServiceMetricsCounters.Success] = 1;

                // Latency and throughput are recorded only for a positive duration, which also
                // keeps the division below away from zero.
                if (durationInMs > 0)
                {
                    measurements[ServiceMetricsCounters.Latency] = durationInMs;

                    IEnumerable<string> contentLengths;

                    if
                    (
                        response.RequestMessage.Content != null 
                        && 
                        response.RequestMessage.Content.Headers.TryGetValues(@"Content-Length", out contentLengths)
                    )
                    {
                        // Uses the request body's length, so this measures upload speed: 50000
                        // bytes in 200 ms gives 250 bytes per ms, about 250 KB/s. Integer division
                        // drops any fraction.
                        var length = long.Parse(contentLengths.First());

                        measurements[ServiceMetricsCounters.KBps] = length / durationInMs;
                    }
                }
            }

            var metric =
                new MetricTemplate.Builder
                    {
                        Level = level,
                        Name = metricName.ToString()
                    }.Build();
            
            logger.HealthMetric(metric, measurements);
        }

        public static void SetMetricName(this HttpRequestMessage request, ServiceCallName metricName)
        {
            // Properties.Add rejects a key that is already present, so each request can be tagged
            // only once.
            request.Properties.Add(@"MetricName", metricName);
        }

        /// <summary>
        /// Counter keys used in the measurement dictionaries passed to HealthMetric.
        /// </summary>
        private enum ServiceMetricsCounters
        {
            Success       = 0,
            AuthFailed    = 1,
            NetworkFailed = 2,
            OtherFailure  = 3,
            Throttled     = 4,
            Forbidden     = 5,
            Conflict      = 6,
            Latency       = 7,
            KBps          = 8,
            
        }

    }
}
