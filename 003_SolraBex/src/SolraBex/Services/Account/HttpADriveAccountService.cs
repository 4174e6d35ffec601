/*
 * Sends account requests to a remote service as form-encoded POSTs and turns the replies into
 * typed results. Each public operation builds a parameter dictionary and passes it to
 * GetResponseAsStringAsync. That method runs the send inside the retry handler, checking account
 * validity with the CDS service before every attempt. The reply is wrapped in a StringResponse
 * that holds the body as a string. On success the JSON is parsed into the types from
 * AccountDataStructures; otherwise the failure is logged and the HTTP status is mapped to a
 * RequestStatus.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Net;
using System.Net.Http;

using Platform.Diagnostics;

using SolraBex.Services.ErrorHandling;
using SolraBex.Services.Authentication;
using SolraBex.Services.Backoff;
using SolraBex.Configuration.Items;
using SolraBex.Services.CDS;

using SolraBex.Services.Account.Types;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;

namespace SolraBex.Services.Account
{
    public class HttpADriveAccountService : ADriveAccountService
	{
		/// <summary>
		/// Consulted before every send attempt; when it reports an invalid account, no request is
		/// sent.
		/// </summary>
		private readonly CDSService _accountService;
		private readonly AuthenticatedClientProvider _clientProvider;
        /// <summary>
        /// Wraps each send so that attempts can be repeated.
        /// </summary>
        private readonly RetryHandler _retryHandler;

		public HttpADriveAccountService(AuthenticatedClientProvider clientProvider, RetryHandler backoffPolicy, CDSService accountService)
		{
			_clientProvider = Require.IsNotNull(clientProvider, "AuthenticatedClientProvider");
			_retryHandler = Require.IsNotNull(backoffPolicy, "Backoff handler");
			_accountService = Require.IsNotNull(accountService, () => accountService);
		}

		/// <summary>
		/// Creates an accunt if it does not already exist. This method is part of the initialization and resolution of the account service. 
		/// </summary>
		/// <returns><see cref="ServiceResponse"/></returns>
		/// <param name="cancellationToken">A cancellation token for the operation</param>
		public async Task<ServiceResponse> CreateAccountAsync(CancellationToken cancellationToken)
		{
			var serviceResponse = new ServiceResponse();

			// These pairs become the form fields of the POST; the "Operation" value is also what
			// the failure log reports.
			var parameters = new Dictionary<string, string>
			{
				{"Operation", "createAccount"},
				{"termsOfUse", "1.0.0"},
				{"customerId", string.Empty},
				{"ContentType", "JSON"}
			};

			var responseMessage = await GetResponseAsStringAsync(parameters, ServiceCallName.ADCreateAccount,
														 cancellationToken);

			if (responseMessage.IsSuccessStatusCode)
			{
				serviceResponse.StatusCode = RequestStatus.Success;
			}
			else
			{
				// The failure branch covers both a real error response and the 401 built locally
				// when the account check fails.
				ADriveService.ADriveFailure(_log, parameters["Operation"], responseMessage.StatusCode, responseMessage.ResponseString);
				serviceResponse.StatusCode = ADriveService.MapStatusCode(responseMessage.StatusCode, string.Empty);
			}

			return serviceResponse;
		}

		/// <summary>
		/// Gets an account endpoint account details. This method is part of the resolution of the account service.
		/// </summary>
		/// <returns><see cref="SolraBex.Interface.Services.Account.AccountDetailsResponse"/></returns>
		/// <param name="cancellationToken">Cancellation token.</param>
		public async Task<AccountDetailsResponse> GetAccountDetailsAsync(CancellationToken cancellationToken)
		{
			var accountResponse = new AccountDetailsResponse();

			var parameters = new Dictionary<string, string>
			{
				{"Operation", "getAccountDetails"}, 
				{"customerId", string.Empty}, 
				{"ContentType", "JSON"}
			};

			var responseMessage = await GetResponseAsStringAsync(parameters, ServiceCallName.ADGetAccountDetails,
														 cancellationToken);

			if (responseMessage.IsSuccessStatusCode)
			{
				// Newtonsoft fills only the properties present in the JSON, and the wrapper
				// constructors create empty nested objects, so a missing section yields a null
				// CustomerId rather than an exception.
				var gadObject = JsonConvert.DeserializeObject<GADWrapper>(responseMessage.ResponseString);
				accountResponse.CustomerId = gadObject.GetAccountDetailsResponse.GetAccountDetailsResult.CustomerId;

				accountResponse.StatusCode = RequestStatus.Success;
			}
			else
			{
				ADriveService.ADriveFailure(_log, parameters["Operation"], responseMessage.StatusCode, responseMessage.ResponseString);
				accountResponse.StatusCode = ADriveService.MapStatusCode(responseMessage.StatusCode, string.Empty);
			}

			return accountResponse;
		}

		/// <summary>
		/// Gets an account endpoint. This method is part of the initialization and resolution of the account service. 
		/// </summary>
		/// <returns><see cref="SolraBex.Interface.Services.Account.EndpointResponse"/></returns>
        /// <param name="cancellationToken">Cancellation token</param>
		public async Task<EndpointResponse> GetEndpointsExternalAsync(CancellationToken cancellationToken)
		{
			var endpointResponse = new EndpointResponse();

			var parameters = new Dictionary<string, string>
			{
				{"Operation", "getEndpointsExternal"}, 
				{"customerId", string.Empty}, 
				{"ContentType", "JSON"}
			};

            var responseMessage = await GetResponseAsStringAsync(parameters, ServiceCallName.ADGetEndpointRequest, cancellationToken);

			if (responseMessage.IsSuccessStatusCode)
			{
                var geeObject = JsonConvert.DeserializeObject<GEEWrapper>(responseMessage.ResponseString);
				// The endpoint is looked up under the configured key; the dictionary indexer
				// throws KeyNotFoundException when the reply lacks that key.
				var endpoint = geeObject.GetEndpointsExternalResponse.GetEndpointsExternalResult[ADriveConfiguration.EndpointKey.Value];

				// The check matches both http and https; a value with no scheme gets the
				// configured protocol prepended, because new Uri throws on a string with no
				// scheme.
				if (!endpoint.StartsWith("http"))
				{
                    endpoint = ADriveConfiguration.DefaultProtocol.Value + endpoint;
				}

				endpointResponse.StatusCode = RequestStatus.Success;
                endpointResponse.Endpoint = new Uri(endpoint);
                // The comparison is exact and case-sensitive, so only "YES" counts as true; a
                // missing "customerExists" key throws.
                endpointResponse.CustomerExists = geeObject.GetEndpointsExternalResponse.GetEndpointsExternalResult["customerExists"].Equals("YES");
            }
			else
			{
				ADriveService.ADriveFailure(_log, parameters["Operation"], responseMessage.StatusCode, responseMessage.ResponseString);
				endpointResponse.StatusCode = ADriveService.MapStatusCode(responseMessage.StatusCode, string.Empty);
			}

			return endpointResponse;
		}

		private async Task<StringResponse> GetResponseAsStringAsync(Dictionary<string, string> requestParameters, ServiceCallName metricName, CancellationToken cancellationToken)
		{

			// The delegate runs once per attempt and builds a fresh HttpRequestMessage each time,
			// because HttpClient refuses to send the same request message twice.
			var responseMessage = await _retryHandler.SendWithRetryAsync(async delegate
				{
                    if (!await _accountService.IsValidAccount(cancellationToken))
                    {
                        // This 401 is built locally with no network call, so callers see it as an
                        // ordinary failed status.
                        return new HttpResponseMessage(HttpStatusCode.Unauthorized);
                    }

					// The URI is empty, so the request goes to whatever address the client
					// obtained for ResolvedEndpoint targets.
					var request = new HttpRequestMessage(HttpMethod.Post, string.Empty);
					request.Headers.Add("Accept", "application/json");
                    // Tags the request with the call name so metrics can be recorded per
                    // operation.
                    ServiceMetric.SetMetricName(request, metricName);
                    request.Content = new FormUrlEncodedContent(requestParameters);

					var httpClient = _clientProvider.GetAuthenticatedHttpClient(ADriveConfiguration.ResolvedEndpoint);
					return await httpClient.SendAsync(request, cancellationToken);
				}, cancellationToken);

			return new StringResponse(responseMessage);
		}

		/// <summary>
		/// Gives callers the status and the body as plain values, so the methods above never touch
		/// HttpContent.
		/// </summary>
		private class StringResponse
		{
			private readonly HttpResponseMessage _response;

			public StringResponse(HttpResponseMessage response)
			{
                _response = Require.IsNotNull(response, "Underlying response");

				if (_response.Content != null)
				{
					// The whole body is read once, blocking, while the object is built;
					// ResponseString stays fixed afterwards.
					ResponseString = _response.Content.ReadAsStringAsync().Result;
				}
				else
				{
					// A response with no content object gets an empty string, so callers never
					// receive a null body.
					ResponseString = string.Empty;
				}
			}

			public bool IsSuccessStatusCode
			{
				get
				{
					return _response.IsSuccessStatusCode;
				}
			}

			public string ResponseString
			{
				get; 
				private set;
			}

			public HttpStatusCode StatusCode
			{
				get
				{
					return _response.StatusCode;
				}
			}
		}
        /// <summary>
        /// A single static logger, passed to ADriveFailure by every failure branch.
        /// </summary>
        private static Logger _log = LogManager.GetLogger(typeof(HttpADriveAccountService));
	}
}
