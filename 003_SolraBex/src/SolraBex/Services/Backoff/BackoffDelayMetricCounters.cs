/*
 * Names the backoff metric counters; Delay is the sole member defined.
 */
namespace SolraBex.Services.Backoff
{
    public enum BackoffDelayMetricCounters
    {
        Delay
    }
}
