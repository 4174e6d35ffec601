/*
 * Loops over the inner handler's send, and each answer or HttpRequestException decides whether to
 * return it, let it propagate, or wait and send again, with one counter driving both the wait and
 * the health metric. HttpClientProvider wraps it around an HttpClientHandler and sets
 * NetworkDetector after construction, so CanRetry reads whichever detector is set when a send
 * happens. MaxRetries and RetryDelay are read anew on each check.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using CloudDriveCore;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;

namespace SolraBex.Services
{
    /// <summary>
    /// Sends a request again when it fails with a network error, a server error or a throttling
    /// answer, waiting RetryDelay, then twice as long, and so on. It gives up after MaxRetries
    /// retries, or at once while the network is known to be down.
    /// </summary>
    [ConfigurableOptions(ConfigurableOption.Remote)]
    public class HttpMessageRetryHandler : DelegatingHandler
    {
        public static readonly Configurable<int> MaxRetries = new Configurable<int>(() => MaxRetries, 3);
        public static readonly Configurable<TimeSpan> RetryDelay = new Configurable<TimeSpan>(() => RetryDelay, TimeSpan.Parse("0:00:01"));

        private static readonly Logger _log = LogManager.GetLogger(typeof(HttpMessageRetryHandler));

        private static readonly MetricTemplate RetriesMetric = new MetricTemplate.Builder
        {
            Level = Level.Warn,
            Name = "HttpClient"
        }.Build();

        public HttpMessageRetryHandler(HttpMessageHandler innerHandler)
            : base(innerHandler)
        {
        }

        /// <summary>
        /// Null unless a provider sets it; CanRetry then treats the network as up.
        /// </summary>
        internal INetworkDetector NetworkDetector { get; set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            int retries = 0;
            try
            {
                for (; ; retries++)
                {
                    try
                    {
                        var response = await base.SendAsync(request, cancellationToken).ConfigureAwait(false);

                        // Once retries run out, the last retryable response is returned to the
                        // caller rather than turned into an exception.
                        if (!IsRetryable(response.StatusCode) || !CanRetry(retries))
                        {
                            return response;
                        }

                        response.Dispose();
                    }
                    catch (HttpRequestException) when (CanRetry(retries))
                    {
                    }

                    // Each shift doubles the wait: with the defaults it is 1 s, 2 s, then 4 s, so
                    // at most four sends. Cancelling the token ends the wait with an exception.
                    await Task.Delay(TimeSpan.FromTicks(RetryDelay.Value.Ticks << retries), cancellationToken).ConfigureAwait(false);
                }
            }
            finally
            {
                // Runs on return and on a propagating exception alike, so failed requests still
                // report how many retries they made.
                if (retries > 0)
                {
                    _log.HealthMetric(RetriesMetric, new Dictionary<HttpClientHealthMetrics, object> { { HttpClientHealthMetrics.Retries, retries } });
                }
            }
        }

        private bool CanRetry(int retries)
        {
            return retries < MaxRetries.Value && (NetworkDetector == null || NetworkDetector.IsAvailable);
        }

        private static bool IsRetryable(HttpStatusCode statusCode)
        {
            return (int)statusCode >= 500 || statusCode == HttpStatusCode.TooManyRequests || statusCode == HttpStatusCode.RequestTimeout;
        }
    }
}
