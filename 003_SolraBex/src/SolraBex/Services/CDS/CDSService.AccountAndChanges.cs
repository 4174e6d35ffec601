/*
 * Wraps calls to the CDS service behind typed CDSResponse results. Most methods first await
 * EndpointResponse and use its metadataUrl as the base address; if that lookup fails, they return
 * its status without sending anything. GetEndpoint does not depend on that lookup: it uses the
 * configured external base URI and the customer ID. Every call builds a request carrying the app
 * ID, tags it with a metric name, and sends it through PerformStandardOperation on an
 * authenticated client. Two of the calls run inside _retryHandler, which is fed the mapped status
 * code of each attempt.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using System.Collections.Generic;
using SolraBex.Services.Authentication;
using SolraBex.Diagnostics.Metrics;
using System.Security;
using System.Threading;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;

namespace SolraBex.Services.CDS
{
	public partial class CDSService
	{
		/// <summary>
		/// Sends the locale's language name along with the app ID, and applies both the global
		/// token and the caller's token to the request.
		/// </summary>
		public virtual async Task<CDSResponse<CDSCampaignResponse>> GetCampaign(CancellationToken? cancellationTokenNullable = null)
		{
			var endpointResponse = await EndpointResponse ();
			if (endpointResponse.Status == RequestStatus.Success)
			{
				var endpoint = endpointResponse.Content;

				var baseUri = endpoint.metadataUrl;
				var relativeUri = CDSConfiguration.CDSGetCampaignDetails.Value;
				var httpMethod = HttpMethod.Get;
				var request = new CDSGetCampaignRequestParameters();
				var appId = CDSAuthentication.AppId;
				var language = LocaleConfiguration.Language.Name;
				var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId, null, language);
				ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetSplash);

				var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
				return await PerformStandardOperation<CDSCampaignResponse>(client, httpRequest, cancellationTokenNullable: _cancellationTokenGlobal, passedInCancellationTokenNullable: cancellationTokenNullable);
			}
			else
			{
				// A failed endpoint lookup ends here with no content, only the lookup's status.
				return new CDSResponse<CDSCampaignResponse>(endpointResponse.Status);
			}
		}

		/// <summary>
		/// Drops the response body and turns only OriginalResponseStatusCode into an
		/// HttpResponseMessage through MapToOfficialMessage.
		/// </summary>
		public virtual async Task<System.Net.Http.HttpResponseMessage> GetAccountInfoAsHttpResponseMessage(CancellationToken? cancellationToken = null)
		{
			var returnValue = await GetAccountInfo(cancellationToken);
			return MapToOfficialMessage (returnValue.OriginalResponseStatusCode);
		}

		public virtual async Task<CDSResponse<CDSGetAvailableBenefitsResponse>> GetAvailableBenfits(CancellationToken? cancellationTokenNullable = null)
		{
			// Each retry attempt overwrites this, so the caller receives the result of the last
			// attempt the handler ran.
			CDSResponse<CDSGetAvailableBenefitsResponse> returnValue = null;

			var endpointResponse = await EndpointResponse ();
			if (endpointResponse.Status == RequestStatus.Success)
			{
				var endpoint = endpointResponse.Content;
				var baseUri = endpoint.metadataUrl;
				var relativeUri = CDSConfiguration.CDSRelativeUriBenefits.Value;
				var httpMethod = HttpMethod.Get;
				var request = new CDSGetAvailableBenefitsRequestParameters();
				var appId = CDSAuthentication.AppId;

				// The HttpRequestMessage is rebuilt inside the lambda because HttpClient cannot
				// send the same message instance twice. The handler gets CancellationToken.None,
				// so the caller's token only reaches each attempt's own call.
				await _retryHandler.SendWithRetryAsync(async () =>
				{
					var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId, null, null);
					ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetAvailableBenefits);

					var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
					returnValue = await PerformStandardOperation<CDSGetAvailableBenefitsResponse>(client, httpRequest, cancellationTokenNullable: _cancellationTokenGlobal, passedInCancellationTokenNullable: cancellationTokenNullable);

					// The retry handler judges each attempt from this mapped message, not from the
					// typed CDS response.
					return MapToOfficialMessage (returnValue.OriginalResponseStatusCode);
				}, CancellationToken.None);
			}
			else
			{
				returnValue = new CDSResponse<CDSGetAvailableBenefitsResponse>(endpointResponse.Status);
			}

			return returnValue;
		}
			
		public virtual async Task<CDSResponse<System.Collections.Generic.List<CDSGetChangesResponse>>> GetChanges(
			string checkpointIn, 
			bool includePurgedIn, 
			int limitIn,
			CancellationToken? cancellationTokenNullable = null)
		{
			var endpointResponse = await EndpointResponse ();
			if (endpointResponse.Status == RequestStatus.Success)
			{
				var endpoint = endpointResponse.Content;
				var baseUri = endpoint.metadataUrl;
				var relativeUri = CDSConfiguration.CDSRelativeUriChanges.Value;
				var httpMethod = HttpMethod.Get;
				var request = new CDSGetChangesRequestParameters();
				// The checkpoint, purge flag and page limit are copied unchanged into the query
				// parameters. For example, ("abc", false, 50) asks for up to 50 changes after
				// checkpoint "abc".
				request.checkpoint = checkpointIn;
				request.includePurged = includePurgedIn;
				request.limit = limitIn;
				var appId = CDSAuthentication.AppId;
				var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
				ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetChanges);

				// Each change-list request gets its own token, linked to the caller's, that also
				// fires after CDSConfiguration.Timeout, so a slow page ends with a cancellation
				// rather than hanging.
				var cancellationTokenSource = CombineCancellationTokens(cancellationTokenNullable);
				cancellationTokenSource.CancelAfter(CDSConfiguration.Timeout);
				var cancellationToken = cancellationTokenSource.Token;

				var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
				// The global token and the caller's or timeout token all apply to this request, so
				// any one cancels it.
				return await PerformStandardOperation<System.Collections.Generic.List<CDSGetChangesResponse>>(client, httpRequest, cancellationTokenNullable: _cancellationTokenGlobal, passedInCancellationTokenNullable: cancellationToken);
			}
			else
			{
				return new CDSResponse<System.Collections.Generic.List<CDSGetChangesResponse>>(endpointResponse.Status);
			}
		}

		/// <summary>
		/// Takes the client provider as an argument rather than using the _httpClientProvider
		/// field, and fails fast through Require.IsNotNull when it is null.
		/// </summary>
		internal async Task<CDSResponse<CDSGetEndpointResponse>> GetEndpoint(AuthenticatedClientProvider httpClientProvider, CancellationToken? cancellationTokenNullable = null) 
		{
			Platform.Diagnostics.Require.IsNotNull (httpClientProvider, () => httpClientProvider);
			var baseUri = CDSConfiguration.CDSExternalBaseUri.Value;
			var relativeUri = CDSConfiguration.CDSRelativeUriEndpoint.Value;
			var httpMethod = HttpMethod.Get;
			var request = new CDSGetEndpointRequestParameters();
			request.customerId = UserInfo.CustomerID;
			var appId = CDSAuthentication.AppId;
			// Starts as RequestStatus.None, so this status is what gets returned if the retry
			// handler never runs the lambda.
			CDSResponse<CDSGetEndpointResponse> response = new CDSResponse<CDSGetEndpointResponse> (RequestStatus.None);
			
			await _retryHandler.SendWithRetryAsync(async () =>
			{
				var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
				ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetEndpoint);

				var client = httpClientProvider.GetAuthenticatedHttpClient(baseUri);
				// Only the caller's token is passed here; the global token is not applied to the
				// endpoint lookup.
				response = await PerformStandardOperation<CDSGetEndpointResponse>(client, httpRequest, cancellationTokenNullable);

				return MapToOfficialMessage (response.OriginalResponseStatusCode);
			}, CancellationToken.None);

			return response;
		}
	}
}
