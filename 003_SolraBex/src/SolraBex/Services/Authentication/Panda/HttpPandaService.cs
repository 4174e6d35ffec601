/*
 * Talks to a remote token service over HTTP to register a device with email and password, exchange
 * a refresh token for an access token, fetch website cookies and deregister. Each public call
 * sends through the retry handler on an HttpClient that the transport picks by region. A private
 * factory builds a new request message inside each attempt's lambda, since an HttpRequestMessage
 * cannot be sent twice. Registration walks several regions in turn, while the other calls use the
 * region mapped from the signed-in account's country. Failures are logged and turned into typed
 * responses by the inherited MapStatusCodeToResponse, except for the cookie lookup, which returns
 * null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.DataObjects;
using SolraBex.Diagnostics;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.Authentication.Panda.Types;
using SolraBex.Services.Backoff;
using SolraBex.Services.ErrorHandling;
using static SolraBex.Services.ErrorHandling.PandaService;
using SolraBex.Utility;

using Newtonsoft.Json;

using Amazon.Auth.Map;
using Amazon.Auth.Map.Services;
using Amazon.Auth.Map.Services.Panda;

using Platform.Diagnostics;

namespace SolraBex.Services.Authentication.Panda
{
	public class HttpPandaService : PandaService, IPandaService
    {
        /// <summary>
        /// Wraps every outgoing send, so a call may reach the service more than once before a
        /// response comes back.
        /// </summary>
        private readonly RetryHandler _retryHandler;
        /// <summary>
        /// Supplies the HttpClient for a given region endpoint; the requests below use relative
        /// URIs, which resolve against that client's base address.
        /// </summary>
        private readonly ClientProvider _transport;
        /// <summary>
        /// Static, so one logger is shared by all instances.
        /// </summary>
        private static readonly Logger _log = LogManager.GetLogger(typeof (HttpPandaService));
        public HttpPandaService(ClientProvider transport, RetryHandler retryHandler)
        {
            // Both dependencies go through Require.IsNotNull before they are stored.
            _transport = Require.IsNotNull(transport, "Transport");
            _retryHandler = Require.IsNotNull(retryHandler, "Backoff handler");
        }

        /// <summary>
        /// Revokes the device registration, using the region mapped from UserInfo.AuthCountry and
        /// the access token as a bearer credential.
        /// </summary>
        public async Task<ServiceResponse> DeregisterDeviceAsync(AccessToken accessToken, CancellationToken cancellationToken)
        {
            var response =
                await _retryHandler.SendWithRetryAsync(
                    async () =>
                        await _transport.GetHttpClient(PandaConfiguration.RegionMapByCountry.Value[UserInfo.AuthCountry])
                            .SendAsync(CreateDeregisterRequest(accessToken), cancellationToken), cancellationToken);
            if (response.IsSuccessStatusCode)
                return new ServiceResponse(RequestStatus.Success);
            // The body is read only for the error log, and only when Content is present.
            var content = string.Empty;
            if (response.Content != null)
                content = await response.Content.ReadAsStringAsync();
            _log.PandaError(RuntimeUtility.MethodName(nameof(DeregisterDeviceAsync)),
                response.StatusCode, content);
            // The non-success status code alone decides the typed result the caller gets.
            return MapStatusCodeToResponse<ServiceResponse>(response.StatusCode);
        }

        public async Task<AccessTokenResponse> GetAccessTokenAsync(RefreshToken refreshToken, CancellationToken cancellationToken)
        {
            var content = string.Empty;
            HttpResponseMessage response;
            try
            {
                response = await _retryHandler.SendWithRetryAsync(async () =>
                {
                    // Built inside the lambda so each retry attempt sends its own message.
                    var request = CreateAccessTokenRequest(refreshToken);
                    try
                    {
                        return await _transport.GetHttpClient(PandaConfiguration.RegionMapByCountry.Value[UserInfo.AuthCountry]).SendAsync(request, cancellationToken);
                    }
                    catch (OperationCanceledException)
                    {
                        // Cancellation of a single send becomes a 408 response, so the retry
                        // handler gets a response instead of an exception.
                        return new HttpResponseMessage(HttpStatusCode.RequestTimeout);
                    }
                }, cancellationToken);
                // On a failure status the body is not read, so the error log below records an
                // empty content string.
                if (response.Content != null && response.IsSuccessStatusCode)
                {
                    content = await response.Content.ReadAsStringAsync();
                    var pandaResponse = JsonUtil.DeserializeObject<PandaAccessTokenResponse>(content);
                    // A null deserialization result falls through to the shared logging and status
                    // mapping below.
                    if (pandaResponse != null)
                    {
                        // expires_in counts seconds from now; a value of 3600 gives an expiration
                        // one hour after the current UTC time.
                        var expiration = DateTimeOffset.UtcNow.AddSeconds(pandaResponse.expires_in);
                        var accessToken = new AccessToken(pandaResponse.access_token, expiration);
                        return new AccessTokenResponse(accessToken);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Catches cancellation raised outside the inner catch, for example while the body
                // is being read, and maps it to the same 408 status.
                response = new HttpResponseMessage(HttpStatusCode.RequestTimeout);
            }
            catch (Exception ex)
            {
                _log.Event(LogEvents.PandaFailure, ex, RuntimeUtility.MethodName(nameof(GetAccessTokenAsync)));
                // A failed connection is a network failure, not a refusal of the token.
                response = new HttpResponseMessage(ex is HttpRequestException ? HttpStatusCode.ServiceUnavailable : HttpStatusCode.BadRequest);
            }
            // Reached by every path that did not return a token: failure status, null body, null
            // deserialization or a caught exception.
            _log.PandaError(RuntimeUtility.MethodName(nameof(GetAccessTokenAsync)), response.StatusCode, content);
            return MapStatusCodeToResponse<AccessTokenResponse>(response.StatusCode);
        }

        /// <summary>
        /// Unlike the other calls, the region comes from the country argument rather than
        /// UserInfo.AuthCountry. The method returns null instead of a typed error when the service
        /// fails, and it catches no exceptions.
        /// </summary>
        public async Task<WebSiteCookieResponse[]> GetWebSiteCookiesAsync(AccessToken accessToken, string country, CancellationToken cancellationToken)
        {
            var response = await _retryHandler.SendWithRetryAsync(async () =>
                await _transport.GetHttpClient(PandaConfiguration.RegionMapByCountry.Value[country])
                    .SendAsync(CreateWebSiteCookiesRequest(accessToken, '.' + UserInfo.Domain),
                               cancellationToken), cancellationToken);
            var content = string.Empty;
            if (response.Content != null)
            {
                // The body is read before the status check, so on failure it is available to the
                // error log.
                content = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    var cookieResponse = JsonUtil.DeserializeObject<PandaCookieResponse>(content);
                    return cookieResponse.response.success.tokens.website_cookies;
                }
            }
            _log.PandaError(RuntimeUtility.MethodName(nameof(GetWebSiteCookiesAsync)), response.StatusCode, content);
            return null;
        }

        /// <summary>
        /// The cookies for the signed-in country, in the sign-in library's form; null when the
        /// service failed.
        /// </summary>
        public async Task<WebsiteCookiesResponse> GetWebsiteCookiesAsync(IAccessToken accessToken)
        {
            // Adapts the library's token to the local AccessToken type and uses the signed-in
            // country with no cancellation.
            var cookies = await GetWebSiteCookiesAsync(new AccessToken(accessToken.Token, accessToken.Expiration), UserInfo.AuthCountry, CancellationToken.None);
            if (cookies == null)
                return null;
            // Copies name, value, path and domain of each returned cookie into a new Cookie and
            // nests the array in the library's response shape.
            var tokens = new WebsiteCookiesResponse.TokensContainer {website_cookies = Array.ConvertAll(cookies, c => new Cookie(c.Name, c.Value, c.Path, c.Domain))};
            return new WebsiteCookiesResponse {response = new WebsiteCookiesResponse.ResponseContainer {success = new WebsiteCookiesResponse.SuccessContainer {tokens = tokens}}};
        }

        public async Task<RegisterResponse> RegisterDeviceAsync(LoginCredentials credentials, CancellationToken cancellationToken)
        {
            var content = string.Empty;
            // Tries each region from PandaRegions in order and returns on the first successful
            // registration.
            foreach (var region in new PandaRegions())
            {
                try
                {
                    var response = await _retryHandler.SendWithRetryAsync(async () =>
                    {
                        var request = CreateRegisterRequest(credentials);
                        var client = _transport.GetHttpClient(PandaConfiguration.RegionMap.Value[region]);
                        return await client.SendAsync(request, cancellationToken);
                    }, cancellationToken);
                    // A null body, failure status or null deserialization result leaves the loop
                    // to try the next region.
                    if (response.Content != null)
                    {
                        content = await response.Content.ReadAsStringAsync();
                        if (response.IsSuccessStatusCode)
                        {
                            var pandaResponse = JsonUtil.DeserializeObject<PandaRegisterResponse>(content);
                            if (pandaResponse != null)
                            {
                                // The bearer field holds both tokens and the access token's
                                // lifetime in seconds.
                                var bearer = pandaResponse.response.success.tokens.bearer;
                                var customerInfo = pandaResponse.response.success.extensions.customer_info;
                                var expiration = DateTimeOffset.UtcNow.AddSeconds(bearer.expires_in);
                                var accessToken = new AccessToken(bearer.access_token, expiration);
                                // The refresh token, the access token with its computed
                                // expiration, and the customer's name and country of residence all
                                // come from this one response.
                                return new RegisterResponse(new RefreshToken(bearer.refresh_token), accessToken, customerInfo.name, customerInfo.country_of_residence);
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation ends the loop at once without trying more regions; other
                    // exceptions are not caught here and reach the caller.
                    return MapStatusCodeToResponse<RegisterResponse>(HttpStatusCode.RequestTimeout);
                }
            }
            // Reached only after every region has failed, and reported as a bad request whatever
            // the last status was.
            return MapStatusCodeToResponse<RegisterResponse>(HttpStatusCode.BadRequest);
        }

        /// <summary>
        /// Builds a form-encoded POST that trades the refresh token for an access token and names
        /// the client application and its version.
        /// </summary>
        private static HttpRequestMessage CreateAccessTokenRequest(RefreshToken refreshToken)
        {
            IDictionary<string, string> nvc = new Dictionary<string, string>();
            nvc.Add("source_token", refreshToken.Token);
            nvc.Add("source_token_type", "refresh_token");
            nvc.Add("requested_token_type", "access_token");
            nvc.Add("app_name", ClientInfo.AgentName.Value);
            nvc.Add("app_version", ClientInfo.Version.Value);

            var content = new FormUrlEncodedContent(nvc);
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri("/auth/token", UriKind.Relative));
            ServiceMetric.SetMetricName(request, ServiceCallName.GetAccessToken);
            request.Content = content;
            return request;
        }

        /// <summary>
        /// Carries no body; the access token travels only in the bearer Authorization header.
        /// </summary>
        private static HttpRequestMessage CreateDeregisterRequest(AccessToken accessToken)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, new Uri("/auth/deregister", UriKind.Relative));
              ServiceMetric.SetMetricName(request, ServiceCallName.Deregister);
            request.Headers.Authorization = new AuthenticationHeaderValue("bearer", accessToken.Token);
            return request;
        }

        /// <summary>
        /// Posts to the same register path as device registration, but authenticates with an
        /// existing access token and asks for website cookies for the given domain. The metric name
        /// is RegisterDevice, so these calls are counted together with registrations.
        /// </summary>
        public static HttpRequestMessage CreateWebSiteCookiesRequest(AccessToken accessToken, string domain)
        {
            var registrationData = new RegistrationData();
            var tokenRequest = new PandaCookieRequest(accessToken.Token);
            tokenRequest.cookies = new Cookies {domain = domain};
            tokenRequest.requested_extensions = new[] {"customer_info"};
            tokenRequest.registration_data = registrationData;
            tokenRequest.requested_token_type = new[] {"website_cookies"};

            var content = JsonUtil.AsJsonHttpContent(tokenRequest);

            var request = new HttpRequestMessage(HttpMethod.Post, new Uri("/auth/register", UriKind.Relative));
            ServiceMetric.SetMetricName(request, ServiceCallName.RegisterDevice);
            request.Content = content;
            return request;
        }

        /// <summary>
        /// Asks for a bearer token set and the customer_info extension in exchange for the email
        /// and password.
        /// </summary>
        private static HttpRequestMessage CreateRegisterRequest(LoginCredentials credentials)
        {
            var registrationData = new RegistrationData();
            // The nested initializers for auth_data and email_password set properties on objects
            // that already exist, so PandaRegisterRequest must create them in its constructor or
            // this line throws a NullReferenceException.
            var content = JsonUtil.AsJsonHttpContent(
                new PandaRegisterRequest
                    {
                        auth_data =
                            {
                                email_password =
                                    {email = credentials.Email, password = credentials.Password}
                            },
                        requested_extensions = new[] {"customer_info"},
                        registration_data = registrationData,
                        requested_token_type = new[] {"bearer"}
                    });

            var request = new HttpRequestMessage(HttpMethod.Post, new Uri("/auth/register", UriKind.Relative));
            ServiceMetric.SetMetricName(request, ServiceCallName.RegisterDevice);
            request.Content = content;
            return request;
        }

        /// <summary>
        /// Holds the template for the error event logged in GetAccessTokenAsync; the {0} in its
        /// message receives the method name.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate PandaFailure;

            static LogEvents()
            {
                // Built once in the static constructor before the first use of PandaFailure.
                PandaFailure = new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "PandaFailure",
                    Message = "Method={0}"
                }.Build();
            }
        }

        /// <summary>
        /// A region iterator that starts at the current primary domain for the current
        /// locale language, then cycles through the remaining regions until exhausted. This should be used whenever
        /// attempting to authenticate since the iteration terminates when no errors are encountered.
        /// </summary>
        private class PandaRegions : IEnumerable<string>
        {
            public IEnumerator<string> GetEnumerator()
            {
                // Falls back to "en-US" when the current locale language has no entry in the
                // region map.
                var initialRegion = (PandaConfiguration.RegionMap.Value.ContainsKey(LocaleConfiguration.Language.ToString()))
                                        ? LocaleConfiguration.Language.ToString()
                                        : "en-US";
                yield return initialRegion;
                // The first region yielded is removed from this list, so it is not tried twice;
                // for "ja-JP" the order is ja-JP, en-US, zh-CN, and with the "en-US" fallback it
                // is en-US, ja-JP, zh-CN.
                var candidateRegions = new List<string>{"en-US", "ja-JP", "zh-CN"};
                if (!candidateRegions.Remove(initialRegion))
                {
                    candidateRegions.Remove("en-US");
                }
                foreach (var candidateRegion in candidateRegions)
                {
                    yield return candidateRegion;
                }
                yield break;
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                // The non-generic enumerator reuses the generic one, so both give the same order.
                return GetEnumerator();
            }
        }
    }
}
