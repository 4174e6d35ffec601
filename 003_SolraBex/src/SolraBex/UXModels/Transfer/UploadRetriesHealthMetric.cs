/*
 * Names upload retry health metrics: a retry happened, or the maximum number of retries was
 * exceeded.
 */
namespace SolraBex.UXModels.Transfer
{
    public enum UploadRetriesHealthMetric
    {
        Retried,
        MaxRetriesExceeded
    }
}
