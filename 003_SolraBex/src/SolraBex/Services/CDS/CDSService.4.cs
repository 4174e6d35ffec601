using System;
using System.Threading.Tasks;
using System.Net.Http;
using Newtonsoft.Json;
using Amazon;
using System.Collections.Generic;
using SolraBex.Localization;
using SolraBex.Services.Authentication;
using Logging;
using Amazon.AmazonDrive.Serialization;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Serialization;
using SolraBex.Exceptions;
using Amazon.AmazonDrive.Configuration;
using Amazon.AmazonDrive.Exceptions;
using System.Security;
using SolraBex.UXModels.Transfer.States;
using System.Threading;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;

namespace SolraBex.Services.CDS
{
	public partial class CDSService
	{
		/// <summary>
		/// This call runs once with no retry handler, and it is the only one that sends the UI
		/// language as the locale.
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
				var archLocale = LocaleConfiguration.Language.Name;
				var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId, null, archLocale);
				ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetSplash);

				var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
				CDSResponse<CDSCampaignResponse> response = await PerformStandardOperation<CDSCampaignResponse>(client, httpRequest, cancellationTokenNullable: _cancellationTokenGlobal, passedInCancellationTokenNullable: cancellationTokenNullable);

				return response;
			}
			else
			{
				// If the endpoint lookup fails, its status is passed back and no request is sent.
				return new CDSResponse<CDSCampaignResponse>(endpointResponse.Status);
			}
		}

		public virtual async Task<CDSResponse<CDSGetAccountInfoResponse>> GetAccountInfo(CancellationToken? cancellationTokenNullable = null)
		{
			CDSResponse<CDSGetAccountInfoResponse> returnValue = null;

			var endpointResponse = await EndpointResponse ();
			if (endpointResponse.Status == RequestStatus.Success)
			{
				var endpoint = endpointResponse.Content;
				var baseUri = endpoint.metadataUrl;
				var relativeUri = CDSConfiguration.CDSRelativeUriAccountInfo.Value;
				var httpMethod = HttpMethod.Get;
				var request = new CDSGetAccountInfoRequestParameters();
				var appId = CDSAuthentication.AppId; 

				// Build a new request inside the lambda on every attempt, because HttpClient will
				// not send the same HttpRequestMessage twice. The lambda returns the mapped status
				// so the retry handler can decide whether to try again. returnValue keeps the
				// result of the last attempt that ran.
				await _retryHandler.SendWithRetryAsync(async () =>
				{
					var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
					ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetAccountInfo);

					var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
					returnValue = await PerformStandardOperation<CDSGetAccountInfoResponse>(client, httpRequest, cancellationTokenNullable: _cancellationTokenGlobal, passedInCancellationTokenNullable: cancellationTokenNullable);

					return MapToOfficialMessage (returnValue.OriginalResponseStatusCode);
				}, CancellationToken.None);
			}
			else
			{
				returnValue = new CDSResponse<CDSGetAccountInfoResponse>(endpointResponse.Status);
			}

			return returnValue;
		}

		public virtual async Task<System.Net.Http.HttpResponseMessage> GetAccountInfoAsHttpResponseMessage(CancellationToken? cancellationToken = null)
		{
			var returnValue = await GetAccountInfo(cancellationToken);
			// The HTTP status comes from the code stored on the CDS response, so a failed endpoint
			// lookup maps through the same path.
			var response = MapToOfficialMessage (returnValue.OriginalResponseStatusCode);
			return response;
		}

		public virtual async Task<CDSResponse<CDSGetAvailableBenefitsResponse>> GetAvailableBenfits(CancellationToken? cancellationTokenNullable = null)
		{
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

				await _retryHandler.SendWithRetryAsync(async () =>
				{
					var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId, null, null);
					ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetAvailableBenefits);

					var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
					returnValue = await PerformStandardOperation<CDSGetAvailableBenefitsResponse>(client, httpRequest, cancellationTokenNullable: _cancellationTokenGlobal, passedInCancellationTokenNullable: cancellationTokenNullable);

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
				request.checkpoint = checkpointIn;
				request.includePurged = includePurgedIn;
				request.limit = limitIn;
				var appId = CDSAuthentication.AppId;
				var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
				ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetChanges);

				// Each change-list request gets its own token that fires after
				// CDSConfiguration.Timeout, so a slow page ends with a cancellation rather than
				// hanging.
				var cancellationTokenSource = new CancellationTokenSource(CDSConfiguration.Timeout);
				var cancellationToken = cancellationTokenSource.Token;

				var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
				// The global token and the timeout token both apply to this request, so either one
				// cancels it.
				var response = await PerformStandardOperation<System.Collections.Generic.List<CDSGetChangesResponse>>(client, httpRequest, cancellationTokenNullable: _cancellationTokenGlobal, passedInCancellationTokenNullable: cancellationToken);

				return response;
			}
			else
			{
				return new CDSResponse<System.Collections.Generic.List<CDSGetChangesResponse>>(endpointResponse.Status);
			}
		}

		/// <summary>
		/// Takes the client provider as an argument and calls the fixed external base URI, since
		/// the account's metadata URL is only known from this call's answer.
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
			// Holds RequestStatus.None until an attempt assigns a real response.
			CDSResponse<CDSGetEndpointResponse> response = new CDSResponse<CDSGetEndpointResponse> (RequestStatus.None);
			
			await _retryHandler.SendWithRetryAsync(async () =>
			{
				var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
				ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetEndpoint);

				var client = httpClientProvider.GetAuthenticatedHttpClient(baseUri);
				// Only the caller's token is passed here, not the global token used by the other
				// calls.
				response = await PerformStandardOperation<CDSGetEndpointResponse>(client, httpRequest, cancellationTokenNullable);

				return MapToOfficialMessage (response.OriginalResponseStatusCode);
			}, CancellationToken.None);

			return response;
		}

		public async Task<CDSDataItem> DoCreateSync(
			SolraBex.UXModels.Transfer.UploadItem uploadItem, 
			string owner,
			string descriptionIn, 
			List<string> parentsIn, 
			CancellationToken? cancellationTokenNullable = null) 
		{
			// Both the source file and its size are awaited before any metadata is built, so a
			// failing source fails here before any request is sent.
			var file = await uploadItem.SourceData;
			var length = await uploadItem.SourceSize;
			var client_modified = file.GetLastModificationDateTime();
			var fileType = file.GetFileType();

			var properties = new CDSContentProperties (file.Name, length);
			var propertiesJson = JsonSerializationHelper.Serialize(properties);

			var dataItem = new CDSDataItem();
			dataItem.contentProperties = propertiesJson;
			dataItem.description = descriptionIn;
			// clientModified is set only when the file reports a modification time, leaving the
			// field unset otherwise.
			if (client_modified != null) dataItem.clientModified = client_modified;

			// Properties nest one level: the document group holds the file type, for example
			// document → fileType.
			var propertiesOut = new Dictionary<string, Dictionary<string, string>> ();
			var documentProps = new Dictionary<string, string> ();
			propertiesOut [Constants.Properties.Document] = documentProps;
			documentProps [Constants.Properties.FileType] = fileType;

			dataItem.properties = propertiesOut;
			dataItem.parents = parentsIn;

			return dataItem;
		}

		public async Task<CDSResponse<CDSDataItem>> DoCreate(
			SolraBex.UXModels.Transfer.UploadItem uploadItem, 
			string descriptionIn, 
			List<string> parentsIn, 
			CancellationToken? cancellationTokenNullable = null) 
		{
			Platform.Diagnostics.Require.IsNotNull (_httpClientProvider, () => _httpClientProvider);

			var file = await uploadItem.SourceData;
			var length = await uploadItem.SourceSize;
			var metadataUrl = AccountConfiguration.Instance.MetadataUrl;
			var contentUrl = AccountConfiguration.Instance.ContentUrl;
			var descriptionString = descriptionIn;

			var returnValue = new CDSResponse<CDSDataItem>(RequestStatus.None);

			// Checked before any network call, so a transfer paused early sends nothing and
			// reports PausedByUser.
			if (uploadItem.IsPaused)
			{
				// **********************
				// 1. PAUSED
				// **********************
				// The transfer was paused before the upload began.

				LogHelpers.Write<CDSService>("UploadParts was paused before actual uploads began");

				returnValue = new CDSResponse<CDSDataItem>(RequestStatus.PausedByUser);
			}
			else
			{
				// Captured before Node is reassigned below, since the later assignment makes Node
				// non-null.
				var isNewNodeCreated = (uploadItem.Node == null);

				var client 			= _httpClientProvider.GetAuthenticatedHttpClient(metadataUrl);
				var dataItem 		= await DoCreateSync(uploadItem, null, descriptionString, parentsIn, cancellationTokenNullable);

				var dataItemWithIDs = dataItem.For_METADATA_PUT_FINALIZE ();
				// The metadata is POSTed to the nodes URI of the configured metadata URL, not the
				// endpoint looked up per request.
				var httpMetadataRequest			= BuildRequest(metadataUrl, CDSConfiguration.CDSRelativeUriNodes.Value, HttpMethod.Post, dataItemWithIDs);
				// Sent once with CancellationToken.None, so neither a retry nor the caller's token
				// applies to creating the node.
				var response						= await client.SendAsync(httpMetadataRequest, CancellationToken.None);

				var status							= response.CloudDriveStatusCode();
				// The body is deserialized whatever the status, so receivedMetadata may not
				// describe a created node when the call failed.
				var receivedMetadata 				= await response.DeserializeContent<CDSDataItem>();

				if (isNewNodeCreated)
				{
					uploadItem.Node = DataItemHelpers.Convert(receivedMetadata, item => LogHelpers.Write<CDSService>(item));
				}

				uploadItem.Node = DataItemHelpers.Convert(receivedMetadata, item => LogHelpers.Write<CDSService>(item));

				// The raw response and its CloudDrive status travel with the metadata so callers
				// can tell success from failure.
				returnValue = new CDSResponse<CDSDataItem>(receivedMetadata, response, status);
			}

			return returnValue;
		}
	}
}
