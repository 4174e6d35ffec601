using System;
using System.Net.Http;
using Amazon.Auth.Map;
using SolraBex.Configuration;
using Platform.Diagnostics;

namespace SolraBex.Services
{
    /// <summary>
    /// Hands out HttpClients over one shared handler chain, each with its base address and the
    /// client's user agent.
    /// </summary>
    public class HttpClientProvider : ClientProvider
    {
        private readonly HttpMessageHandler _handler;

        public HttpClientProvider(INetworkDetector networkDetector)
            : this(new HttpMessageRetryHandler(new HttpClientHandler()), networkDetector)
        {
        }

        public HttpClientProvider(HttpMessageHandler handler, INetworkDetector networkDetector)
        {
            _handler = Require.IsNotNull(handler, () => handler);

            // A retry handler gives up at once while the detector reports the network down.
            var retryHandler = handler as HttpMessageRetryHandler;
            if (retryHandler != null)
            {
                retryHandler.NetworkDetector = networkDetector;
            }
        }

        /// <summary>
        /// For example "SolraBex/1.0.0.0.abc123": the agent name, then the client version.
        /// </summary>
        public static string UserAgent
        {
            get { return ClientInfo.AgentName.Value + "/" + ClientInfo.Version.Value; }
        }

        public HttpClient GetHttpClient(Configurable<Uri> baseAddressKey)
        {
            return GetHttpClient(baseAddressKey.Value);
        }

        public HttpClient GetHttpClient(Uri baseAddress)
        {
            // The handler is shared, so disposing a client leaves it open for the next one.
            var client = new HttpClient(_handler, disposeHandler: false) { BaseAddress = baseAddress };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(UserAgent);
            return client;
        }
    }
}
