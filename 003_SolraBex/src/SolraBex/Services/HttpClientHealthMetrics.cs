/*
 * Names the HTTP client health metrics; Retries is the sole member defined.
 */
namespace SolraBex.Services
{
    public enum HttpClientHealthMetrics
    {
        Retries
    }
}
