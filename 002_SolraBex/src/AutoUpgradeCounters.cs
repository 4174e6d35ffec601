namespace SolraBex.MetricsConstants.AutoUpgradeMetrics
{
    /// <summary>
    /// The updater's health counters; every member is uploaded with the "AutoUpdate" metric.
    /// </summary>
    public enum AutoUpgradeCounters
    {
        DownloadSuccess,
        InstallationFailed,
        Installed,
        UpdateAvailable,
        UpdateCheckFailed
    }
}
