using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using Platform.Diagnostics;

namespace SolraBex.Services.Backoff
{
    /// <summary>
    /// Sends a service request again while it answers a timeout (408) or a server error (5xx, 503
    /// when throttled), waiting InitialDelay, then twice as long, and so on, for at most MaxRetries
    /// retries and only while the network is up. Any other answer is returned as it is.
    /// </summary>
    public class PandaRetryHandler : RetryHandler, IDisposable
    {
        private const int MaxRetries = 3;

        private static readonly TimeSpan InitialDelay = TimeSpan.FromSeconds(1);

        private static readonly Logger _log = LogManager.GetLogger(typeof(PandaRetryHandler));

        private static readonly MetricTemplate BackoffMetric = new MetricTemplate.Builder
        {
            Level = Level.Warn,
            Name = "Backoff"
        }.Build();

        private readonly CancellationTokenSource _disposed = new CancellationTokenSource();

        private readonly INetworkDetector _networkDetector;

        public PandaRetryHandler(INetworkDetector networkDetector)
        {
            _networkDetector = Require.IsNotNull(networkDetector, () => networkDetector);
        }

        /// <summary>
        /// Ends the waits under way, so their requests end with an OperationCanceledException.
        /// </summary>
        public void Dispose()
        {
            _disposed.Cancel();
        }

        public async Task<HttpResponseMessage> SendWithRetryAsync(Func<Task<HttpResponseMessage>> requestSender, CancellationToken cancellationToken)
        {
            var delay = InitialDelay;
            for (var retries = 0; ; retries++)
            {
                var response = await requestSender();
                if (!IsRetryable(response.StatusCode) || retries == MaxRetries || !_networkDetector.IsAvailable)
                {
                    if (retries > 0)
                    {
                        _log.HealthMetric(BackoffMetric, new Dictionary<HttpClientHealthMetrics, object> { { HttpClientHealthMetrics.Retries, retries } });
                    }

                    return response;
                }

                response.Dispose();
                _log.HealthMetric(BackoffMetric, new Dictionary<BackoffDelayMetricCounters, object> { { BackoffDelayMetricCounters.Delay, (long)delay.TotalMilliseconds } });
                using (var delayCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _disposed.Token))
                {
                    await Task.Delay(delay, delayCancellation.Token);
                }

                delay += delay;
            }
        }

        private static bool IsRetryable(HttpStatusCode statusCode)
        {
            return statusCode == HttpStatusCode.RequestTimeout || (int)statusCode >= 500;
        }
    }
}
