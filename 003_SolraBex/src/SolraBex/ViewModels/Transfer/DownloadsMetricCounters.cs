/*
 * Names the download metric counters; SuccessfulDownloads is the sole member defined.
 */
namespace SolraBex.ViewModels.Transfer
{
    public enum DownloadsMetricCounters
    {
        SuccessfulDownloads
    }
}
