using SolraBex.Configuration;
using System;
using System.Net.Http;

namespace SolraBex.Services
{
    /// <summary>
    /// Supplies HttpClient instances that carry authentication, either for a configured base
    /// address or for an explicit Uri.
    /// </summary>
    public interface AuthenticatedClientProvider : ClientProvider
    {
        /// <summary>
        /// Provides a http client for making authenticated requests
        /// </summary>
        /// <param name="baseAddressKey">A key representing the base address for requests</param>
        /// <returns>An http client to make requests with</returns>
        HttpClient GetAuthenticatedHttpClient(Configurable<System.Uri> baseAddressKey);
        /// <summary>
        /// Overload for a base address already resolved to a Uri rather than read from
        /// configuration.
        /// </summary>
        HttpClient GetAuthenticatedHttpClient(System.Uri baseAddress);
    }
}
