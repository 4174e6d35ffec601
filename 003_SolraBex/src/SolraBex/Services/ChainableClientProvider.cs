/*
 * Extends ClientProvider with overloads that also accept an outer DelegatingHandler, taking the
 * base address either as a configured key or as a Uri.
 */
using SolraBex.Configuration;
using System;
using System.Net.Http;

namespace SolraBex.Services
{
    public interface ChainableClientProvider : ClientProvider
    {
        HttpClient GetHttpClient(Configurable<Uri> baseAddressKey, DelegatingHandler outerHandler);
        HttpClient GetHttpClient(Uri baseAddress, DelegatingHandler outerHandler);
    }
}
