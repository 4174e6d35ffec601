namespace SolraBex.Diagnostics.Metrics
{
    public enum BusinessMetricStatus
    {
        /// <summary>
        /// Members after None take implicit values 1 to 4 in order, so insert new members only at
        /// the end.
        /// </summary>
        None = 0,    // No business metric status specified
        Start,       // Start of operation (bandwidth, latency, etc.)
        Complete,    // Operation complete
        Cancel,      // Operation canceled
        Error        // Operation encountered an error
    };
}
