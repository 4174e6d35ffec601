/*
 * Two HttpClientProvider instances back this class: the caller's for plain clients, and one built
 * here whose chain is a single AccessTokenHandler over its own HttpClientHandler, without a retry
 * handler or network detector. All authenticated clients share that handler, which asks the auth
 * service for a token on every send.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using Amazon.Auth.Map.Services;
using SolraBex.Configuration;
using SolraBex.Services.CDS;
using Platform.Diagnostics;

namespace SolraBex.Services
{
    /// <summary>
    /// Authenticated clients send the session's access token with each request, and renew it once
    /// when the service answers 401; other clients come from the plain provider.
    /// </summary>
    public class PandaAuthenticatedHttpClientProvider : AuthenticatedClientProvider
    {
        private readonly HttpClientProvider _authenticatedClientProvider;

        private readonly HttpClientProvider _clientProvider;

        public PandaAuthenticatedHttpClientProvider(HttpClientProvider clientProvider, IPandaService pandaService, IAuthService authService)
        {
            _clientProvider = Require.IsNotNull(clientProvider, () => clientProvider);
            Require.IsNotNull(pandaService, () => pandaService);
            // The null detector goes unused, since this handler is not an HttpMessageRetryHandler.
            _authenticatedClientProvider = new HttpClientProvider(new AccessTokenHandler(Require.IsNotNull(authService, () => authService)), null);
        }

        public HttpClient GetAuthenticatedHttpClient(Configurable<Uri> baseAddressKey)
        {
            return GetAuthenticatedHttpClient(baseAddressKey.Value);
        }

        public HttpClient GetAuthenticatedHttpClient(Uri baseAddress)
        {
            return _authenticatedClientProvider.GetHttpClient(baseAddress);
        }

        public HttpClient GetHttpClient(Configurable<Uri> baseAddressKey)
        {
            return _clientProvider.GetHttpClient(baseAddressKey);
        }

        public HttpClient GetHttpClient(Uri baseAddress)
        {
            return _clientProvider.GetHttpClient(baseAddress);
        }

        private class AccessTokenHandler : DelegatingHandler
        {
            private readonly IAuthService _authService;

            public AccessTokenHandler(IAuthService authService)
                : base(new HttpClientHandler())
            {
                _authService = authService;
            }

            protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // The token is asked for per request rather than stored in the client's default
                // headers.
                SetAccessToken(request, await _authService.GetAccessTokenAsync());
                var response = await base.SendAsync(request, cancellationToken);
                if (response.StatusCode != HttpStatusCode.Unauthorized)
                {
                    return response;
                }

                // Only the first 401 is answered: the same request goes out once more with the
                // renewed token, and that second response is returned whatever its status, so a
                // second 401 reaches the caller.
                response.Dispose();
                SetAccessToken(request, await _authService.RenewAccessTokenAsync());
                return await base.SendAsync(request, cancellationToken);
            }

            /// <summary>
            /// Removing first lets the send after a 401 carry only the renewed token rather than
            /// both values; the value is added without header validation.
            /// </summary>
            private static void SetAccessToken(HttpRequestMessage request, IAccessToken accessToken)
            {
                // Signed out there is no token, and the request goes without one.
                request.Headers.Remove(CDSConfiguration.AccessTokenHeaderName);
                if (accessToken != null)
                {
                    request.Headers.TryAddWithoutValidation(CDSConfiguration.AccessTokenHeaderName, accessToken.Token);
                }
            }
        }
    }
}
