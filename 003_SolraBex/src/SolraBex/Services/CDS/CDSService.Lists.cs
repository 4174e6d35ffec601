/*
 * Lists CDS resources: a node's children, nodes matching a filter, a node's properties for one
 * owner, and items in the trash. Each method first awaits EndpointResponse and builds a request
 * only when that status is Success, using the endpoint's metadataUrl as the base address; any
 * other status comes back as a response carrying just that status. Each request is built with
 * BuildRequest, tagged with a metric name and sent through an authenticated HttpClient for the
 * base address. Both the service-wide and the caller's cancellation tokens are passed along, and
 * only ListChildren sends through the retry handler.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using SolraBex.Services.Authentication;
using SolraBex.UXModels.Transfer;
using Newtonsoft.Json;
using PCLStorage;
using System.Threading;
using Platform.Diagnostics;
using SolraBex.Diagnostics.Metrics;

namespace SolraBex.Services.CDS
{
	public partial class CDSService
	{

		#region CDS Service Implementations


		/// <summary>
		/// returnValue starts out holding only the endpoint status, which is what a non-success
		/// endpoint returns. On success each attempt overwrites it, so the caller gets the result
		/// of the last attempt the retry handler made.
		/// </summary>
		public async Task<CDSResponse<CDSStandardListResponse>> ListChildren(string id, CancellationToken? cancellationTokenNullable)
		{


			Require.IsNotNull (id, () => id);

			var endpointResponse = await EndpointResponse ();

			var returnValue = new CDSResponse<CDSStandardListResponse> (endpointResponse.Status);

			switch (endpointResponse.Status)
			{
			case RequestStatus.Success:

				var content = endpointResponse.Content;

				var baseUri = content.metadataUrl;

				// The id is substituted as given, so id "abc" yields the relative path
				// "nodes/abc/children".
				var relativeUriString = "nodes/{id}/children".Replace("{id}", id);

				var relativeUri = new Uri (relativeUriString, UriKind.Relative);

				var method = HttpMethod.Get;

				var request = new CDSListChildrenRequestParameters ();

				var appId = CDSAuthentication.AppId;

				// The retry handler gets CancellationToken.None, so the caller's token reaches
				// only PerformListOperation inside each attempt, not the retry loop.
				await _retryHandler.SendWithRetryAsync(
					async () =>
					{

						// The request message is rebuilt inside the lambda, so each attempt sends
						// a new message.
						var message = BuildRequest(baseUri, relativeUri, method, request, appId, null, null);
						ServiceMetric.SetMetricName(message, ServiceCallName.ListChildren);

						var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);

						returnValue = await PerformListOperation(httpClient, message, request, false, _cancellationTokenGlobal, cancellationTokenNullable);
						// The attempt's original status code, mapped by MapToOfficialMessage, is
						// the value handed back to the retry handler.
						return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);

					}, CancellationToken.None);

				break;

			default:

				break;

			}

			return returnValue;


		}
			
		/// <summary>
		/// limitIn and filtersIn travel as request parameters. shortCircuit is passed straight to
		/// PerformListOperation, while the other list calls here always pass false. There is no
		/// retry wrapper.
		/// </summary>
		public async Task<CDSResponse<CDSStandardListResponse>>  ListNodes (long limitIn, string filtersIn, CancellationToken? cancellationTokenNullable, bool shortCircuit)
		{

			var endpointResponse = await EndpointResponse ();

			switch (endpointResponse.Status)
			{
			case RequestStatus.Success:

				var content = endpointResponse.Content;

				var baseUri = content.metadataUrl;

				var relativeUri = CDSConfiguration.CDSRelativeUriNodes.Value;

				var method = HttpMethod.Get;

				var request = new CDSListNodesRequestParameters ();
				request.filters = filtersIn;
				request.limit = limitIn;

				var appId = CDSAuthentication.AppId;

				var message = BuildRequest (baseUri, relativeUri, method, request, appId, null, null);

				ServiceMetric.SetMetricName(message, ServiceCallName.ListNodes);

				var httpClient = _httpClientProvider.GetAuthenticatedHttpClient (baseUri);

				return await PerformListOperation (httpClient, message, request, shortCircuit, _cancellationTokenGlobal, cancellationTokenNullable);

			default:

				return new CDSResponse<CDSStandardListResponse> (endpointResponse.Status);

			}

		}

		public async Task<CDSResponse<CDSListPropertiesResponse>> ListProperties (string id, string owner, CancellationToken? cancellationTokenNullable)
		{

			Require.IsNotNull (id, () => id);
			Require.IsNotNull (owner, () => owner);

			var endpointResponse = await EndpointResponse();

			switch (endpointResponse.Status)
			{
			case RequestStatus.Success:

				var content = endpointResponse.Content;

				var baseUri = content.metadataUrl;

				// The id goes in first, then the owner, so id "n1" and owner "o2" give
				// "nodes/n1/properties/o2".
				var relativeUriString = "nodes/{id}/properties/{owner}".Replace ("{id}", id);
				relativeUriString = relativeUriString.Replace("{owner}", owner);

				var relativeUri = new Uri(relativeUriString, UriKind.Relative);

				var method = HttpMethod.Get;

				var request = new CDSListPropertiesRequestParameters();

				var appId = CDSAuthentication.AppId;

				var message = BuildRequest(baseUri, relativeUri, method, request, appId, null, null);

				ServiceMetric.SetMetricName(message, ServiceCallName.ListProperties);

				var httpClient = _httpClientProvider.GetAuthenticatedHttpClient (baseUri);

				// Properties come back as CDSListPropertiesResponse rather than a standard list,
				// so this goes through PerformStandardOperation. It is sent once, without the
				// retry handler.
				return await PerformStandardOperation<CDSListPropertiesResponse>(httpClient, message, _cancellationTokenGlobal, cancellationTokenNullable);

			default:

				return new CDSResponse<CDSListPropertiesResponse> (endpointResponse.Status);

			}

		}

		public async Task<CDSResponse<CDSStandardListResponse>> ListTrash (CancellationToken? cancellationTokenNullable)
		{

			var endpointResponse = await EndpointResponse ();

			switch (endpointResponse.Status)
			{
			case RequestStatus.Success:

				var content = endpointResponse.Content;

				var baseUri = content.metadataUrl;

				// Unlike the children and properties paths, the trash path comes from
				// configuration and has no id in it.
				var relativeUri = CDSConfiguration.CDSRelativeUriTrash.Value;

				var method = HttpMethod.Get;

				var request = new CDSListTrashRequestParameters ();

				var appId = CDSAuthentication.AppId;

				var message = BuildRequest (baseUri, relativeUri, method, request, appId, null, null);

				ServiceMetric.SetMetricName(message, ServiceCallName.ListTrash);

				var httpClient = _httpClientProvider.GetAuthenticatedHttpClient (baseUri);

				return await PerformListOperation (httpClient, message, request, false, _cancellationTokenGlobal, cancellationTokenNullable);

			default:

				return new CDSResponse<CDSStandardListResponse> (endpointResponse.Status);

			}

		}

		#endregion

	}

}
