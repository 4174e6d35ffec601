/*
 * Names upload queue health metrics for pausing and for resuming the queue.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum UploadQueueHealthMetric
    {
        Paused,
        Resumed
    }
}
