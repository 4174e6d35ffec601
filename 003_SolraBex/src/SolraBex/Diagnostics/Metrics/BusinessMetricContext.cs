/*
 * Exposes read-only client and device identity strings for business metrics.
 */
namespace SolraBex.Diagnostics.Metrics
{
    public interface BusinessMetricContext
    {
        string ClientId { get; }
        string ClientTag { get; }
        string ClientVersion { get; }
        string DeviceModel { get; }
        string DevicePlatform { get; }
        string DeviceSerialNumber { get; }
        string DeviceVersion { get; }
    }
}
