/*
 * Supplies HttpClient instances by base address, given directly as a Uri or through a Configurable
 * key.
 */
using SolraBex.Configuration;
using System;
using System.Net.Http;

namespace SolraBex.Services
{
    public interface ClientProvider
    {
        HttpClient GetHttpClient(Configurable<Uri> baseAddressKey);
        HttpClient GetHttpClient(Uri baseAddress);
    }
}
