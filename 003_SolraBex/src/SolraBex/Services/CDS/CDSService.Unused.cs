// Stays out of the build: members of the other CDSService versions (v1 in CDSService.cs, the Windows client's part of
// CDSService.Helpers.cs, the foreign parts of CDSService.AccountAndChanges.cs and .PurgeRemoveRestoreSetup.cs, and the v2
// duplicates of .AccountAndChanges and .Lists) that clash with the
// kept members or cannot compile, and that nothing calls; moved here unchanged, each with the using lines its file lost.

// from CDSService.cs
namespace SolraBex.Services.CDS
{
    using Common;
    using SQLite.Net;
    using SQLite.Net.Platform.Generic;
    using SolraBex.Interfaces.CDS;
    using SolraBex.Services.Logger;
    using SolraBex.Services.Network;
    using SolraBex.Services.Service;
    using SolraBex.UXModels.Bindable;
    using SolraBex.UXModels.Shared;

    public partial class CDSService
    {
		#region GetResponse(s) Helpers
		/// <summary>
		/// Collapses a list response into a single-item response. The first element becomes the
		/// content, and the status is copied unchanged. An HttpResponseMessage is kept when
		/// present; otherwise the numeric OriginalResponseStatusCode is kept. For example, a
		/// Success with [a, b] gives a, and b is dropped. A Success with [] gives a status-only
		/// response whose Content is default(T). Most single-item calls below pass their
		/// PostResponsesAsync result through here.
		/// </summary>
		public static CDSResponse<T> GetResponse<T>(CDSResponse<List<T>> listResponse) {
			CDSResponse<T> response;
			if (listResponse.Status == RequestStatus.Success) {
				List<T> list = listResponse.Content;
				if(list.Count > 0) {
					if(listResponse.HttpResponseMessage == null) {
						// GetResponses attaches no HttpResponseMessage to an empty successful
						// list. When the message is absent, this branch carries the original
						// numeric code forward so callers can still see which HTTP code came back.
						response = new CDSResponse<T>(listResponse.Status, list[0], listResponse.OriginalResponseStatusCode);
					}
					else {
						response = new CDSResponse<T>(listResponse.Status, list[0], listResponse.HttpResponseMessage);
					}
				}
				else {
					// A successful but empty list ends here. Status stays Success while Content is
					// default(T), so a caller that tests Status alone can still receive a null or
					// default item.
					response = new CDSResponse<T>(listResponse.Status);
				}
			}
			else {
				// On a non-success status, the response is built from whichever source is
				// available: the original code when no message is attached, else the message
				// together with the first item the error body carried, if any.
				if(listResponse.HttpResponseMessage == null) {
					response = new CDSResponse<T>(listResponse.Status, default(T), listResponse.OriginalResponseStatusCode);
				}
				else if(listResponse.Content != null && listResponse.Content.Count > 0) {
					response = new CDSResponse<T>(listResponse.Status, listResponse.Content[0], listResponse.HttpResponseMessage);
				}
				else {
					// A failed call with an attached message but no items keeps the message and
					// gives default(T). Callers can then read the HTTP details even though there
					// is no payload.
					response = new CDSResponse<T>(listResponse.Status, default(T), listResponse.HttpResponseMessage);
				}
			}

			return response;
		}

		/// <summary>
		/// Sends one request and turns its JSON body into a list. The items come from the top-level
		/// "data" property. A success status gives Success, with the items attached only if there
		/// is at least one. A failure status gives Blocked or Failed with the HttpResponseMessage
		/// attached. No retry happens here.
		/// </summary>
		public static async Task<CDSResponse<List<ResponseType>>> GetResponses<ResponseType>(HttpClient client, HttpRequestMessage httpRequestMessage, bool compressed = false, CancellationToken? cancellationTokenNullable = null) {
			// A null token is replaced by CancellationToken.None, so in that case nothing can
			// cancel the send once it starts.
			HttpResponseMessage httpResponse = await client.SendAsync(httpRequestMessage, cancellationTokenNullable == null ? CancellationToken.None : (CancellationToken)cancellationTokenNullable);
			CDSResponse<List<ResponseType>> cdsResponse;
			
			if (httpResponse.IsSuccessStatusCode) {
				string responseJSON;
				// When compressed is true, the raw stream is passed through
				// Compression.DecompressResponseStream before it is read as text. Passing the
				// wrong flag for a body makes the JSON parse below fail.
				if(compressed) {
					System.IO.Stream responseStreamIn = await httpResponse.Content.ReadAsStreamAsync();
					System.IO.Stream responseStreamOut = Compression.DecompressResponseStream (responseStreamIn);
					responseJSON = new System.IO.StreamReader(responseStreamOut).ReadToEnd();
				}
				else {
					// The uncompressed branch reads the body by blocking on the string task's
					// Result instead of awaiting it, unlike the stream branch above.
					responseJSON = httpResponse.Content.ReadAsStringAsync().Result;
				}

				// JObject.Parse needs a JSON object at the top level. A body that is a bare array
				// or is not JSON throws here, and the exception reaches the caller because nothing
				// in this method catches it.
				JObject listResponse = JObject.Parse(responseJSON);

				// A body without a "data" property yields an empty list rather than null, so the
				// Count test below always has a list to look at.
				List<ResponseType> count = listResponse["data"] == null ? new List<ResponseType>() : listResponse["data"].ToObject<List<ResponseType>>();
				// Items are attached only when at least one was parsed. GetResponse therefore maps
				// an empty successful page to a status-only response.
				if (count.Count > 0) {
					cdsResponse = new CDSResponse<List<ResponseType>>(RequestStatus.Success, count, httpResponse);
				}
				else {
					// This constructor attaches no HttpResponseMessage. GetResponse will then take
					// its OriginalResponseStatusCode branch for this response.
					cdsResponse = new CDSResponse<List<ResponseType>>(RequestStatus.Success);
				}
				// The raw JSON is stored even when the list was empty, so the unparsed body stays
				// available alongside the status.
				cdsResponse.Output = responseJSON;
				
			}
			else {
				// The numeric code is what the blocked-code set is keyed on. For example, a 503
				// counts as Blocked only if the set contains 503; otherwise it is Failed.
				int responseCode = (int)httpResponse.StatusCode;
				// Blocked and Failed both carry the HttpResponseMessage but no content.
				// GetResponse then passes the message through with default(T).
				if(SolraBex.Services.Networks.NetworkManager.ConnectivityTester.BlockedErrorCodes.Contains(responseCode)) {
					cdsResponse = new CDSResponse<List<ResponseType>>(RequestStatus.Blocked, null, httpResponse);
				}
				else {
					cdsResponse = new CDSResponse<List<ResponseType>>(RequestStatus.Failed, null, httpResponse);
				}
			}
			return cdsResponse;
		}

		#endregion

		#region AddChild
		/// <summary>
		/// Add a node to a parent node as a child.
		/// </summary>
		/// <returns>The child.</returns>
		/// <param name="parentId">Parent identifier.</param>
		/// <param name="childId">Child identifier.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSAddChildResponse>> AddChild(string parentId, string childId, CancellationToken? cancellationTokenNullable = null) {
			// A null token falls back to the service-wide _cancellationTokenGlobal. The check
			// throws OperationCanceledException before any request is built if that token has
			// already been cancelled. The methods below repeat this same two-line preamble.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CDSAddChildRequest addChildRequest = new CDSAddChildRequest (parentId, childId);
			CDSResponse<CDSAddChildResponse> responseOut;

			// This call passes the retry handler and the resolved token to the provider. The list
			// it returns is reduced to its first item by GetResponse.
			CDSResponse<List<CDSAddChildResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSAddChildResponse>, CDSAddChildRequest> (addChildRequest, _retryHandler, cancellationToken);
			responseOut = GetResponse (postResponse);
			return responseOut;
		}
		#endregion AddChild

		#region AddProperty
		/// <summary>
		/// Set Property for Node Item
		/// </summary>
		/// <param name="id">NodeId to Set Property On</param>
		/// <param name="owner">Application with setPropertyPermission (or *)</param>
		/// <param name="key">Property Key to Set</param>
		/// <param name="valueIn">String Value of Value to Set</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSAddPropertyResponse>> AddProperty(string id, string owner, string key, string valueIn, CancellationToken? cancellationTokenNullable = null) {
			// Resolves the token the same way as AddChild. Here, though, the token only matters
			// for this early check.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Add Node Property Request.");
			CDSResponse<CDSAddPropertyResponse> responseOut;
			CDSAddPropertyRequest addPropertyRequest = new CDSAddPropertyRequest (id, owner, key, valueIn);

			// This post passes neither the retry handler nor the token. So this property write is
			// sent once, and cancellation cannot stop it once it is under way.
			CDSResponse<List<CDSAddPropertyResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSAddPropertyResponse>, CDSAddPropertyRequest> (addPropertyRequest);
			responseOut = GetResponse (postResponse);
			return responseOut;
		}
		#endregion AddProperty

		#region BulkPurge
		/// <summary>
		/// Purge nodes permanently by aggregating the passed NodeIds.
		/// </summary>
		/// <param name="nodeIdsIn"></param>
		/// <param name="recurseIn"></param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSBulkPurgeResponse>> BulkPurge(List<string> nodeIdsIn, bool recurseIn = false, CancellationToken? cancellationTokenNullable = null) {
			// Resolves the token as elsewhere and throws if it is already cancelled. This happens
			// before nodeIdsIn is touched.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Bulk Purge Nodes (Begin).");
			// nodeIdsIn is dereferenced here for logging. A null list therefore throws
			// NullReferenceException before any request is made.
			CombinedLogger.Instance.Info ("Node Count: " + nodeIdsIn.Count);
			CDSResponse<CDSBulkPurgeResponse> responseOut;

			// Constants.BleuListJoin reduces the whole id list to the single string that
			// CDSBulkPurgeRequest takes. All ids go out in one request, whatever their number.
			string nodesRequest = Constants.BleuListJoin (nodeIdsIn);
			CombinedLogger.Instance.Info ("Nodes Request: " + nodesRequest);
			CDSBulkPurgeRequest cdsBulkPurgeRequest = new CDSBulkPurgeRequest (nodesRequest, recurseIn);

			// The purge is sent through the retry handler with the resolved token. The first entry
			// of the returned list becomes the result.
			CDSResponse<List<CDSBulkPurgeResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSBulkPurgeResponse>, CDSBulkPurgeRequest>(cdsBulkPurgeRequest, _retryHandler, cancellationToken);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Bulk Purge Nodes (End).");
			return responseOut;
		}
		#endregion BulkPurge

		#region DowloadNodeContent
		/// <summary>
		/// Download the node content. Asynchronous.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		/// <returns></returns>
		public async Task<CDSResponse<System.IO.Stream>> DownloadNodeContent(string id, CancellationToken? cancellationTokenNullable = null) {
			// Downloads a node's body as a stream without going through the list helpers. The
			// result has status Success and code 200 for any success code, and Failed with code 0
			// otherwise.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Download Node Content Request.");
			CDSResponse<System.IO.Stream> response;
			CDSGetNodeContentRequest cdsGetNodeContentRequest = new  CDSGetNodeContentRequest (id);
			// The request goes straight to the provider's HttpClient with the default completion
			// option, ResponseContentRead. The whole body is therefore buffered before the stream
			// is handed back, and the resolved token is not passed to SendAsync.
			HttpResponseMessage httpResponse = await _httpClientProvider.HttpClient.SendAsync (cdsGetNodeContentRequest.HttpRequestMessage ());
			if(httpResponse.IsSuccessStatusCode) {
				System.IO.Stream responseStream = await httpResponse.Content.ReadAsStreamAsync();
				// The code is recorded as 200 for any 2xx answer. For example, a 206 partial
				// response also reports 200.
				response = new CDSResponse<System.IO.Stream>(RequestStatus.Success, responseStream, 200);
			}
			else {
				// On failure, the stream is null and the code is 0, so the real HTTP status is not
				// kept in this response.
				response = new CDSResponse<System.IO.Stream>(RequestStatus.Failed, null, 0);
			}
			return response;
		}
		#endregion

		#region GetAccountInfo
		/// <summary>
		/// Obtain back the account information of the user.
		/// </summary>
		/// <returns>The account info.</returns>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSGetAccountInfoResponse>> GetAccountInfo(CancellationToken? cancellationTokenNullable = null) {
			// Forwards to the overload with a null endpoint response. That overload builds its
			// request from CDSGetAccountInfoRequest alone, so the result is the same either way.
			return await GetAccountInfo (null, cancellationTokenNullable);
		}
		/// <summary>
		/// Obtain account information with an existing endpoint response.
		/// </summary>
		/// <returns>The account info.</returns>
		/// <param name="endpointResponse">Endpoint response.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSGetAccountInfoResponse>> GetAccountInfo (CDSResponse<CDSGetEndpointResponse> endpointResponse, CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token first. The endpointResponse argument is not consulted
			// when building the request.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Account Info Request.");
			CDSResponse<CDSGetAccountInfoResponse> responseOut;
			CDSGetAccountInfoRequest cdsGetAccountInfoRequest = new CDSGetAccountInfoRequest ();

			// The request is posted without the retry handler or the token. The single account
			// record is then taken from the list by GetResponse.
			CDSResponse<List<CDSGetAccountInfoResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetAccountInfoResponse>, CDSGetAccountInfoRequest>(cdsGetAccountInfoRequest);
			responseOut = GetResponse (postResponse);
			// ToString of the collapsed response is what gets logged. A status-only response logs
			// without any content.
			CombinedLogger.Instance.Info ("Account Info Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion GetAccountInfo

		#region GetAvailableBenefits
		/// <summary>
		/// Retrieves the Cds service that are available for users who are currently logged in and haven't signed up for any service plan benefits.
		/// </summary>
		/// <param name="cancellationTokenNullable"></param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSGetAvailableBenefitsResponse>> GetAvailableBenefits (CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token the same way as the other calls. The request that
			// follows is posted without it.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Available Benefits Request.");
			CDSResponse<CDSGetAvailableBenefitsResponse> responseOut;
			CDSGetAvailableBenefitsRequest request = new CDSGetAvailableBenefitsRequest ();

			// One request is posted with no retry handler. The first benefits entry becomes the
			// content, and an empty list gives a status-only Success.
			CDSResponse<List<CDSGetAvailableBenefitsResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetAvailableBenefitsResponse>, CDSGetAvailableBenefitsRequest> (request);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Available Benefits Response: " + responseOut);
			return responseOut;
		}
		#endregion GetAvailableBenefits

		#region GetCampaign
		/// <summary>
		/// Retrieve the Prime campaign if the user is enrolled in a campaign.
		/// </summary>
		/// <param name="cancellationTokenNullable"></param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSCampaignResponse>> GetCampaign (CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token. As with the benefits call, the post below does not
			// receive it.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Campaign Request.");
			CDSResponse<CDSCampaignResponse> responseOut;
			CDSCampaignRequest request = new CDSCampaignRequest ();

			// The campaign list is collapsed to its first entry. A user with no campaign sees
			// Success with default content rather than a failure status.
			CDSResponse<List<CDSCampaignResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSCampaignResponse>, CDSCampaignRequest> (request);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Campaign Response: " + responseOut);
			return responseOut;
		}
		#endregion GetCampaign

		#region GetChanges
		/// <summary>
		/// Obtains changelist with the specified checkpoint. If the checkpoint is null, a default checkpoint will be created.
		/// </summary>
		/// <param name="checkpointIn">Checkpoint in.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<List<CDSGetChangesResponse>>> GetChanges(string checkpointIn = null, bool includePurgedIn = false, int limitIn = CDSNodeLimit, CancellationToken? cancellationTokenNullable = null) {
			// Unlike the single-item calls, this returns the whole list response unchanged. Every
			// change record on the page reaches the caller. limitIn defaults to CDSNodeLimit, and
			// includePurgedIn is passed straight into the request.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Changes Request.");
			CombinedLogger.Instance.Info ("Checkpoint In: " + checkpointIn);
			CombinedLogger.Instance.Info ("Limit In: " + limitIn);
			CDSGetChangesRequest getChangesRequest = new CDSGetChangesRequest (checkpointIn, limitIn, includePurgedIn);
			// Changes go through the retry handler with the resolved token. A cancelled token can
			// therefore interrupt the request as well as the early check.
			return await _httpClientProvider.PostResponsesAsync<List<CDSGetChangesResponse>, CDSGetChangesRequest> (getChangesRequest, _retryHandler, cancellationToken);
		}
		#endregion GetChanges

		#region GetEndpoint
		/// <summary>
		/// Returns the endpoint cached in _endpointResponse, fetching it again only when nothing is
		/// cached or the cached status is neither Success nor RateLimited. For example, after a
		/// Failed result the next call posts again. After a Success or a RateLimited result, later
		/// calls return that same cached response without any request.
		/// </summary>
		public async Task<CDSResponse<CDSGetEndpointResponse>> GetEndpoint (AuthenticatedClientProvider httpClientProvider, CancellationToken? cancellationTokenNullable = null) {
			CombinedLogger.Instance.Info ("Get Endpoint Request.");
			CDSResponse<CDSGetEndpointResponse> response;
			CancellationToken cancellationToken = cancellationTokenNullable == null ? CancellationToken.None : (CancellationToken)cancellationTokenNullable;
			AuthenticatedClientProvider clientProviderCopy = httpClientProvider;
			if(_endpointResponse == null || (_endpointResponse.Status != RequestStatus.Success && _endpointResponse.Status != RequestStatus.RateLimited)) {
				// The fetch uses the provider passed in, not _httpClientProvider. Whichever
				// provider the first successful caller supplies decides the cached endpoint.
				CDSResponse<List<CDSGetEndpointResponse>> postResponse = await clientProviderCopy.PostResponsesAsync<List<CDSGetEndpointResponse>, CDSGetEndpointRequest> (new CDSGetEndpointRequest());
				// The new result replaces the cache even when it failed, so the condition above is
				// re-evaluated against it on the next call.
				_endpointResponse = GetResponse (postResponse);
				if (_endpointResponse.Status == RequestStatus.Success) {
					// metadataUrl is logged only on Success, because Content is default for other
					// statuses.
					CombinedLogger.Instance.Info ("CDS Base URL: " + _endpointResponse.Content.metadataUrl);
				}
				else {
					CombinedLogger.Instance.Info ("CDS Get Endpoint Status: " + _endpointResponse.Status.ToString ());
				}
			}
			// Both branches end here, so a cached response is logged and returned exactly like a
			// fresh one.
			response = _endpointResponse;
			CombinedLogger.Instance.Info ("Get Endpoint Response: " + response.ToString ());
			return response;
		}
		#endregion GetEndpoint

		#region GetMetaData
		/// <summary>
		/// Resolves the upload's source file and builds a CDSDataItem from the upload item and that
		/// file. owner, parentsIn and descriptionIn are only written to the log. The data item
		/// receives _cancellationTokenGlobal, not the token resolved below.
		/// </summary>
		public async Task<CDSDataItem> GetMetadataForItemAsync(UploadItem uploadItem, string owner, List<string> parentsIn = null, string descriptionIn = null, CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info("PostNode Request: " + uploadItem);
			CombinedLogger.Instance.Info("PostNode Owner: " + owner);
			CombinedLogger.Instance.Info("PostNode Parents: " + parentsIn);
			CombinedLogger.Instance.Info("PostNode Description: " + descriptionIn);

			IFileSystem fileSystem = FileSystem.Current;
			// The file is looked up by the batch item's uploadSourcePath through the PCLStorage
			// FileSystem.Current. No content is read at this point.
			IFile file = await fileSystem.GetFileFromPathAsync (uploadItem.batchItemClient.uploadSourcePath);
			
			CDSDataItem dataItem = new CDSDataItem (uploadItem, file, _cancellationTokenGlobal);
			return dataItem;
		}
		#endregion GetMetaData

		#region GetNode
		/// <summary>
		/// Gets the Node for a specified id. Asynchronous.
		/// </summary>
		/// <returns>The node.</returns>
		/// <param name="id">Identifier.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSGetNodeResponse>> GetNode(string id, CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token. This one does reach the request, which is sent
			// through the retry handler.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Node Request.");
			CDSResponse<CDSGetNodeResponse> responseOut;
			CDSGetNodeRequest cdsGetNodeRequest = new CDSGetNodeRequest (id);

			// The node comes back inside a list. GetResponse keeps the first entry and the HTTP
			// details.
			CDSResponse<List<CDSGetNodeResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetNodeResponse>, CDSGetNodeRequest> (cdsGetNodeRequest, _retryHandler, cancellationToken);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Node Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion GetNode

		#region GetProperty
		/// <summary>
		/// Fetches the specified Property of the Node with a specified Node-ID and Owner.
		/// </summary>
		/// <param name="id">Node ID of Node to List Statuses on</param>
		/// <param name="owner">Owner of Property to Fetch</param>
		/// <param name="key">Key of Property to Fetch</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSGetPropertyResponse>> GetProperty(string id, string owner, string key, CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token. The property read below is posted without it and
			// without the retry handler.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Node Property Request.");
			CDSResponse<CDSGetPropertyResponse> responseOut;
			CDSGetPropertyRequest cdsGetPropertyRequest = new CDSGetPropertyRequest (id, owner, key);

			// A missing property appears as an empty list, which GetResponse turns into Success
			// with default content.
			CDSResponse<List<CDSGetPropertyResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetPropertyResponse>, CDSGetPropertyRequest>(cdsGetPropertyRequest);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Node Property Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion GetProperty

		/// <summary>
		/// Obtain back the user's quota information.
		/// </summary>
		/// <returns></returns>
		public async Task<CDSResponse<CDSGetQuotaResponse>> GetQuota(CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token. The quota request is then posted once, without the
			// token or the retry handler.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();
		
			CombinedLogger.Instance.Info ("Get Quota Request.");
			CDSResponse<CDSGetQuotaResponse> responseOut;
			CDSGetQuotaRequest request = new CDSGetQuotaRequest ();

			// The quota list is collapsed to its first entry. An empty answer gives Success with
			// no quota content.
			CDSResponse<List<CDSGetQuotaResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetQuotaResponse>, CDSGetQuotaRequest> (request);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Quota Response: " + responseOut.ToString());
			return responseOut;
		}

		#region GetRootNode
		public async Task<CDSResponse<CDSGetRootNodeResponse>> GetRootNode(CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token. The root-node request is posted below without it.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Root Node Request.");
			CDSResponse<CDSGetRootNodeResponse> response;
			CDSGetRootNodeRequest request = new CDSGetRootNodeRequest ();
			// The root node comes back as a list and is collapsed like the other single-item
			// calls.
			CDSResponse<List<CDSGetRootNodeResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetRootNodeResponse>, CDSGetRootNodeRequest>(request);
			response = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Root Node Response: " + response.ToString());
			return response;
		}
		#endregion GetRootNode

		#region GetUsage
		/// <summary>
		/// Obtain back information about the user's usage.
		/// </summary>
		/// <returns>The usage.</returns>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSGetUsageResponse>> GetUsage(CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token before any logging or request.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();
			
			CombinedLogger.Instance.Info ("Get Usage Request.");
			CDSResponse<CDSGetUsageResponse> responseOut;
			CDSGetUsageRequest request = new CDSGetUsageRequest ();

			// Usage is posted once with no retry handler. Its first list entry becomes the
			// content.
			CDSResponse<List<CDSGetUsageResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetUsageResponse>, CDSGetUsageRequest> (request);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Usage Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion GetUsage

		#region ListChildren
		/// <summary>
		/// Lists the children.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSStandardListResponse>> ListChildren(string id, CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token. Children are then fetched through the retry handler
			// with that token.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("List Children Request.");
			CDSResponse<CDSStandardListResponse> responseOut;
			CDSListChildrenRequest cdsasListChildrenRequest = new CDSListChildrenRequest (id);

			// PostResponseAsync, the single-object form, returns CDSStandardListResponse as it is.
			// Every child in its data list stays available, with no collapsing.
			CDSResponse<CDSStandardListResponse> postResponse = await _httpClientProvider.PostResponseAsync<CDSStandardListResponse, CDSListChildrenRequest> (cdsasListChildrenRequest, _retryHandler, cancellationToken);
			responseOut = postResponse;
			CombinedLogger.Instance.Info ("List Children Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion ListChildren

		#region ListNodes
		/// <summary>
		/// Lists the nodes.
		/// </summary>
		/// <param name="filtersIn">Filters in.</param>
		/// <param name="limitIn">Limit in.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSStandardListResponse>> ListNodes(string filtersIn = null, long limitIn = 0, CancellationToken? cancellationTokenNullable = null, bool shortCircuit = false) {
			// Lists nodes only while the network signal reports a connection and the account is
			// talking to CDS. Otherwise it returns a RequestStatus.Result response with no content
			// and sends nothing.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("List Nodes Request.");
			CDSResponse<CDSStandardListResponse> responseOut;
			CDSListNodesRequest cdsListNodesRequest = new CDSListNodesRequest (filtersIn, limitIn);

			// RequestStatus.Result is the answer when the connectivity test below keeps the
			// request from being sent. Callers can tell this case apart from Success and Failed.
			CDSResponse<CDSStandardListResponse> postResponse = new CDSResponse<CDSStandardListResponse>(RequestStatus.Result);
			// The client signals come from the container on every call, so the current network and
			// account state decide each request.
			SolraBexClient solraBexClient = Container.Instance.Resolve<SolraBexClient>();
			if (solraBexClient.NetworkStatusSignal.IsConnected && (solraBexClient.AccountStatusSignal.CommunicationStatus == AccountStatus.CommunicationState.CommunicatingWithCDS)) {
				// With shortCircuit set, a null token is passed, so the request cannot be
				// cancelled through a token. Otherwise the resolved token is used. The retry
				// handler applies in both cases.
				postResponse = await _httpClientProvider.PostResponseAsync<CDSStandardListResponse, CDSListNodesRequest> (cdsListNodesRequest, _retryHandler, shortCircuit ? (CancellationToken?)null : cancellationToken);
			}
			// IsInternet is set back to true whenever it was false or the account state is
			// Blocked, whether or not a request was sent above.
			if ((solraBexClient.NetworkStatusSignal.IsInternet == false) 
				|| (solraBexClient.AccountStatusSignal.CommunicationStatus == AccountStatus.CommunicationState.Blocked)) {
				solraBexClient.NetworkStatusSignal.IsInternet = true;
			}

			responseOut = postResponse;

			CombinedLogger.Instance.Info ("List Nodes Response: " + responseOut.ToString());

			// The last-update time is stamped only for a Success whose page holds at least one
			// node. An empty page or a failure leaves the previous time in place.
			if(postResponse != null && postResponse.Status == RequestStatus.Success) {
				CDSStandardListResponse response = postResponse.Content;
				if(response != null) {
					List<CDSListNodeResponse> listNode = response.data;
					if(listNode != null && listNode.Count > 0) {
						UserNodeSaveState.Instance.NodesLastUpdateTimeUtc = DateTime.UtcNow;
					}
				}
			}

			return responseOut;
		}
		#endregion ListNodes

		#region ListProperties
		/// <summary>
		/// Lists the properties of the node with the specified Node-ID and Owner.
		/// </summary>
		/// <param name="id">Node ID of Node to List Statuses on</param>
		/// <param name="owner">Owner of Node to List Statuses on</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSListPropertiesResponse>> ListProperties(string id, string owner, CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token. The property list request below then uses it with the
			// retry handler.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("List Node Properties Request.");
			CDSResponse<CDSListPropertiesResponse> responseOut;
			CDSListPropertyRequest cdsListPropertyRequest = new CDSListPropertyRequest (id, owner);
			// StatusIn is cleared after construction, so the request goes out with StatusIn null
			// whatever the constructor put there.
			cdsListPropertyRequest.StatusIn = null;

			// The properties response is returned whole rather than collapsed, so every property
			// in it reaches the caller.
			CDSResponse<CDSListPropertiesResponse> postResponse = await _httpClientProvider.PostResponseAsync<CDSListPropertiesResponse, CDSListPropertyRequest>(cdsListPropertyRequest, _retryHandler, cancellationToken);
			responseOut = postResponse;
			CombinedLogger.Instance.Info ("List Node Properties Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion ListProperties

		#region ListTrash
		/// <summary>
		/// Lists the content of the Trash for the consumer account.
		/// </summary>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSStandardListResponse>> ListTrash (CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token for the trash listing, which is sent with the retry
			// handler.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("List Trash Request.");
			CDSResponse<CDSStandardListResponse> responseOut;
			CDSListTrashRequest cdsListTrashRequest = new CDSListTrashRequest ();

			// Like ListChildren, the trash list is returned whole through PostResponseAsync.
			CDSResponse<CDSStandardListResponse> postResponse = await _httpClientProvider.PostResponseAsync<CDSStandardListResponse, CDSListTrashRequest>(cdsListTrashRequest, _retryHandler, cancellationToken);
			responseOut = postResponse;
			CombinedLogger.Instance.Info ("List Trash Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion ListTrash

		#region PostNode
		/// <summary>
		/// Posts a node.
		/// </summary>
		/// <param name="uploadItem">Upload item.</param>
		/// <param name="owner">Owner.</param>
		/// <param name="description">Description.</param>
		/// <param name="parents">Parents.</param>
		/// <param name="suppressIn">Suppress in.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSUploadResponse>> PostNode(UploadItem uploadItem, string owner, string description, List<string> parents = null, PostNodeEnum? suppressIn = null, CancellationToken? cancellationTokenNullable = null) {
			// Builds a multipart body with a "metadata" JSON part and, when the upload has a
			// source path, a file part. It then posts it. A file whose size is at least
			// MAX_BG_BUFFER_TO_SEND is sent through the background-session client, and on success
			// its id and download URL are copied onto the upload item. Smaller items and folders
			// use the provider's current client.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info("PostNode Request: " + uploadItem);
			CombinedLogger.Instance.Info("PostNode Owner: " + owner);
			CombinedLogger.Instance.Info("PostNode Parents: " + parents);
			CombinedLogger.Instance.Info("PostNode Description: " + description);

			IFileSystem fileSystem = FileSystem.Current;
			// The source file is resolved here for its content stream. GetMetadataForItemAsync
			// resolves the same path again for the metadata.
			IFile file = await fileSystem.GetFileFromPathAsync (uploadItem.batchItemClient.uploadSourcePath);

			MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();
			
			// The metadata comes from GetMetadataForItemAsync. Its owner, parents and description
			// arguments only reach that method's log lines.
			CDSDataItem dataItem = await GetMetadataForItemAsync(uploadItem, owner, parentsIn: parents, descriptionIn: description, cancellationTokenNullable: cancellationToken);
 
			if (dataItem != null) {
				var dataItemJson = JsonConvert.SerializeObject (dataItem);
				if (dataItem != null && dataItemJson != null) {
					CombinedLogger.Instance.Info("PostNode DataItem: " + dataItemJson);
					HttpContent metadataContent = new StringContent (dataItemJson);
					
					// The metadata part is added first under ContentDispositionMetadata, so it
					// comes before the file part in the body.
					multipartFormDataContent.Add (metadataContent, ContentDispositionMetadata);
					// The file part is added only when uploadSourcePath is non-empty. Without a
					// path, only metadata is sent.
					if(!String.IsNullOrEmpty(uploadItem.batchItemClient.uploadSourcePath)) {
						System.IO.Stream contentStream = await file.OpenAsync (FileAccess.Read);
						StreamContent fileDataContent = new StreamContent (contentStream);
						fileDataContent.Headers.ContentType = MediaTypeHeaderValue.Parse (ApplicationOctetStream);
						// The file part is added with a name but no file-name argument, so its
						// content disposition carries no file name.
						multipartFormDataContent.Add (fileDataContent, ContentDispositionFileData);
					}
				}
			}

			CDSUploadResponse cdsUploadResponse;
			CDSResponse<CDSUploadResponse> responseOut;
			// The threshold is inclusive. For example, a file whose size equals
			// MAX_BG_BUFFER_TO_SEND takes the background branch, and one byte less takes the other
			// branch.
			if(dataItem.kind == KindFile && dataItem.contentProperties.size >= (CloudDriveConstants.MAX_BG_BUFFER_TO_SEND)) {
				cdsUploadResponse = new CDSUploadResponse (0, null);
				HttpClient httpClient = _httpClientProvider.HttpClient;
				// The provider's client is saved in a local, replaced by the background session
				// for this post, and restored afterwards. The request below is therefore sent on
				// the background session.
				_httpClientProvider.HttpClient = SolraBexHttpClient.HttpClientBackgroundSession;
				CDSResponse<List<CDSUploadResponse>> uploadResponseList = await _httpClientProvider.PostResponsesAsync<List<CDSUploadResponse>, MultipartFormDataContent>(multipartFormDataContent, _retryHandler, cancellationToken);
				if(uploadResponseList.Status == RequestStatus.Success) {
					// Only a Success with at least one entry updates the upload item. A failure
					// leaves nodeHandle and uploadURL as they were.
					if(uploadResponseList.Content.Count > 0) {
						cdsUploadResponse = uploadResponseList.Content[0];
						uploadItem.cdsUploadResponse = cdsUploadResponse;
						uploadItem.nodeHandle = cdsUploadResponse.id;
						// The server's download URL is stored on the transfer status so that later
						// steps can reach the uploaded content.
						uploadItem.TransferStatus.uploadURL = cdsUploadResponse.contentProperties.downloadUrl;
					}
				}
				// The original client is restored once the post has returned. The collapsed
				// response is then built from the full list.
				_httpClientProvider.HttpClient = httpClient;
				responseOut = GetResponse (uploadResponseList);
			}
			else {
				// Items below the threshold, and folders, are posted on the current client. The
				// upload item is not updated in this branch.
				CDSResponse<List<CDSUploadResponse>> uploadResponseList = await _httpClientProvider.PostResponsesAsync<List<CDSUploadResponse>, MultipartFormDataContent>(multipartFormDataContent, _retryHandler, cancellationToken);
				responseOut = GetResponse (uploadResponseList);
			}

			CombinedLogger.Instance.Info ("PostNode Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion PostNode

		#region PurgeNode
		/// <summary>
		/// Purge a node permanently.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="recurseIn">If set to <c>true</c> recurse in.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSPurgeNodeResponse>> PurgeNode(string id, bool recurseIn = false, CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Purge Node Request.");
			CDSResponse<CDSPurgeNodeResponse> responseOut;
			CDSPurgeNodeRequest cdsPurgeNodeRequest = new CDSPurgeNodeRequest (id, recurseIn);

			CDSResponse<List<CDSPurgeNodeResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSPurgeNodeResponse>, CDSPurgeNodeRequest>(cdsPurgeNodeRequest, _retryHandler, cancellationToken);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Purge Node Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion PurgeNode

		#region PurgeProperty
		/// <summary>
		/// Purges the specified Property of the Node with a specified Node-ID and Owner.
		/// </summary>
		/// <param name="id">Node ID of Node to List Statuses on</param>
		/// <param name="owner">Owner of Property to Purge</param>
		/// <param name="key">Key of Property to Purge</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSPurgePropertyResponse>> PurgeProperty(string id, string owner, string key, CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Purge Node Property Request.");
			CDSResponse<CDSPurgePropertyResponse> responseOut;
			CDSPurgePropertyRequest cdsPurgePropertyRequest = new CDSPurgePropertyRequest (id, owner, key);

			CDSResponse<List<CDSPurgePropertyResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSPurgePropertyResponse>, CDSPurgePropertyRequest>(cdsPurgePropertyRequest);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Purge Node Property Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion PurgeProperty

		#region PutNode
		/// <summary>
		/// Puts a node.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="uploadItem">Upload item.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSUploadResponse>> PutNode(string id, UploadItem uploadItem, CancellationToken? cancellationTokenNullable = null) {
			// Replaces a node's content from an upload item. Large files (at least
			// MAX_BG_BUFFER_TO_SEND) are sent by PUT to the node's URL on the background session,
			// and on success the upload item takes the returned id and download URL. Other items
			// are wrapped in CDSPutNodeRequest and posted through PostResponsesAsync.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Put Node Request.");
			IFileSystem fileSystem = FileSystem.Current;
			IFile file = await fileSystem.GetFileFromPathAsync (uploadItem.batchItemClient.uploadSourcePath);
			CombinedLogger.Instance.Info ("Put Node id: " + id);
			CombinedLogger.Instance.Info ("Put Node UploadItem: " + uploadItem);
			
			MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();

			// The data item is built directly here with the resolved token, rather than through
			// GetMetadataForItemAsync.
			CDSDataItem dataItem = new CDSDataItem (uploadItem, file, cancellationToken);
			var dataItemJson = JsonConvert.SerializeObject (dataItem);
			if (dataItem != null && dataItemJson != null) {
				CombinedLogger.Instance.Info("Put Node DataItem: " + dataItemJson);
				HttpContent metadataContent = new StringContent (dataItemJson);

				multipartFormDataContent.Add (metadataContent, ContentDispositionMetadata);
				// The file part depends on the data item's filePath, whereas PostNode tests the
				// upload's source path.
				if(!String.IsNullOrEmpty(dataItem.filePath)) {
					System.IO.Stream contentStream = await file.OpenAsync (FileAccess.Read);
					StreamContent fileDataContent = new StreamContent(contentStream);
					fileDataContent.Headers.ContentType = MediaTypeHeaderValue.Parse(ApplicationOctetStream);
					multipartFormDataContent.Add (fileDataContent, ContentDispositionFileData);
				}
			}

			CDSUploadResponse cdsUploadResponse;
			CDSResponse<CDSUploadResponse> responseOut;
			if (dataItem.kind == KindFile && dataItem.contentProperties.size >= CloudDriveConstants.MAX_BG_BUFFER_TO_SEND) {
				cdsUploadResponse = new CDSUploadResponse (0, null);
				HttpClient httpClient = _httpClientProvider.HttpClient;
				_httpClientProvider.HttpClient = SolraBexHttpClient.HttpClientBackgroundSession;
				// The URL is built by string concatenation of EndpointBaseURL and the node's
				// relative endpoint, so EndpointBaseURL must supply whatever separator the two
				// need between them.
				var uri = new Uri(_httpClientProvider.EndpointBaseURL + CDSPutNodeRequest.UrlEndpoint(id));
				// PutResponsesAsync receives the full URI. The multipart body is sent as it is,
				// without a request wrapper.
				CDSResponse<List<CDSUploadResponse>> uploadResponseList = await _httpClientProvider.PutResponsesAsync<List<CDSUploadResponse>, MultipartFormDataContent>(uri, multipartFormDataContent, _retryHandler, cancellationToken);
				if(uploadResponseList.Status == RequestStatus.Success) {
					if(uploadResponseList.Content.Count > 0) {
						cdsUploadResponse = uploadResponseList.Content[0];
						uploadItem.cdsUploadResponse = cdsUploadResponse;
						uploadItem.nodeHandle = cdsUploadResponse.id;
						uploadItem.TransferStatus.uploadURL = cdsUploadResponse.contentProperties.downloadUrl;
					}
				}
				// As in PostNode, the saved client is put back after the PUT has returned.
				_httpClientProvider.HttpClient = httpClient;
				responseOut = GetResponse (uploadResponseList);
			}
			else {
				// In the small-item branch, the id and the body travel inside CDSPutNodeRequest,
				// and the upload item is left unchanged.
				CDSPutNodeRequest cdsPutNodeRequest = new CDSPutNodeRequest (id, multipartFormDataContent);
				CDSResponse<List<CDSUploadResponse>> uploadResponseList = await _httpClientProvider.PostResponsesAsync<List<CDSUploadResponse>, CDSPutNodeRequest>(cdsPutNodeRequest, _retryHandler, cancellationToken);
				responseOut = GetResponse (uploadResponseList);
			}

			CombinedLogger.Instance.Info ("Put Node Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion PutNode

		#region RemoveChild
		/// <summary>
		/// Removes a node as a child to a specified parent node.
		/// </summary>
		/// <returns>The child.</returns>
		/// <param name="parentId">Parent identifier.</param>
		/// <param name="childId">Child identifier.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSRemoveChildResponse>> RemoveChild(string parentId, string childId, CancellationToken? cancellationTokenNullable = null) {
			// Resolves and checks the token. The removal is then sent with it through the retry
			// handler.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Remove Child Request.");
			CDSResponse<CDSRemoveChildResponse> responseOut;
			CDSRemoveChildRequest removeChildRequest = new CDSRemoveChildRequest (parentId, childId);

			// The removal result arrives as a list and is collapsed to its first entry.
			CDSResponse<List<CDSRemoveChildResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSRemoveChildResponse>, CDSRemoveChildRequest>(removeChildRequest, _retryHandler, cancellationToken);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Remove Child Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion RemoveChild
    }
}

// from CDSService.Helpers.cs
namespace SolraBex.Services.CDS
{
    using SolraBex.Maintenance;
    using Platform.Asynchronous;
    using SolraBex.Utilites;
    using SolraBex.Entities;

    public partial class CDSService
    {
        /// <summary>
        /// Gets the file of an upload item as a file stream.
        /// </summary>
        /// <returns>The content file stream.</returns>
        /// <param name="uploadItem">Upload item to be accessed.</param>
        /// <param name="cancellationTokenNullable">Cancellation Token</param>
        private static async Task<Stream> GetFileStreamAsync(UploadItem uploadItem, CancellationToken? cancellationTokenNullable) {
            // Opens the upload's file on a task-pool thread, passing the item as task state. A
            // FileNotFoundException is rethrown as JalneRenException with the same message. The
            // finally block sets the item to Uploading whether or not the open succeeded. With
            // Task.Factory.StartNew, the token can only stop the task from starting, not an open
            // already under way.
            return await Task<Stream>.Factory.StartNew(
                (object taskState) => {
                    var item = taskState as UploadItem;
                    try {
                        var filePath = item.FileItem.GetPath();
                        return FileUtility.Instance.GetFileStream(filePath);
                    }
                    catch (FileNotFoundException fileNotFoundException) {
                        throw new JalneRenException(fileNotFoundException.Message);
                    }
                    finally {
                        item.Status = UploadState.Uploading;
                    }
                },
                uploadItem, cancellationTokenNullable ?? CancellationToken.None);
        }

        /// <summary>
        /// This method is the central part of the FrameworkFramework, every observable service will call this method internally to make HTTP request.
        /// </summary>
        /// <typeparam name="T">The type to be returned</typeparam>
        /// <param name="httpClient">The HTTP client.</param>
        /// <param name="httpRequestMessage">This is the HttpMessage to be sent. Don't include the messageHandler as the inner handler. We will chain the handler in this method.</param>
        /// <param name="cancellationTokenNullable">The cancellation token nullable.</param>
        /// <param name="completionOption">Completion option.</param>
        /// <param name="caller">Caller.</param>
        private static async Task<CDSResponse<HttpResponseMessage>> GetResponseMessage(HttpClient httpClient, HttpRequestMessage httpRequestMessage, CancellationToken? cancellationTokenNullable = null, HttpCompletionOption completionOption = HttpCompletionOption.ResponseContentRead, [CallerMemberName] string caller = "") {
            // Sends one request and reports its outcome in a CDSResponse rather than throwing. A
            // 200 or 201 puts the HttpResponseMessage in Data. Any other code parses a nested
            // error body, logs it, and fills in the headers, reason, status and Error. Expected
            // exception types set flags such as OperationCanceled, MalformedUri and Terminate. In
            // every non-success path Data stays null.
            var response = new CDSResponse<HttpResponseMessage>();
            try {
                HttpResponseMessage httpResponseMessage;
                using (var requestFilter = new HttpRequestFilter()) {
                    // The set named unsuccessfulStatusCodes holds OK and Created. Together with
                    // SkipSuccessStatusCodes, it is handed to the filter for the duration of the
                    // send.
                    var unsuccessfulStatusCodes = new HashSet<HttpStatusCode> {
                        HttpStatusCode.OK,
                        HttpStatusCode.Created
                    };
                    requestFilter.SkipSuccessStatusCodes = true;
                    requestFilter.AddSkipStatusCodes(unsuccessfulStatusCodes);
                    // The caller's token is combined by CombineCancellationTokens as the local
                    // token. Its source is used only for this send.
                    httpResponseMessage = await httpClient.SendAsync(httpRequestMessage, completionOption, CombineCancellationTokens(cancellationTokenLocalNullable: cancellationTokenNullable).Token);
                }

                // Only 200 and 201 count as success. For example, a 204 goes on to the error-body
                // parsing below.
                if (httpResponseMessage.StatusCode == HttpStatusCode.OK || httpResponseMessage.StatusCode == HttpStatusCode.Created) {
                    response.Data = httpResponseMessage;
                    return response;
                }

                // The error body is read as compressed and must hold a CDSResponse<string> whose
                // Data is itself JSON.
                var jsonString = await GetResponseData(httpResponseMessage, compressed: true, cancellationTokenNullable: cancellationTokenNullable);
                var errorResponse = JsonConvert.DeserializeObject<CDSResponse<string>>(jsonString);
                // The body is deserialized twice: the outer response, then its Data string, of
                // which the first Cause is taken. An empty or missing Cause throws here, falls to
                // the last catch, and sets Terminate.
                var exception = JsonConvert.DeserializeObject<CDSResponse<string>>(errorResponse.Data).Cause[0];
                // The log entry's RelatedId is read from the request's properties. The request
                // must therefore already carry Constants.HttpHeader_RequestId, which
                // PerformStandardOperation sets before calling here. Otherwise the dictionary
                // lookup throws.
                var message = new LogEventTemplate.Builder {
                    Level = Level.Error,
                    Message = LogEvents.ResponseError.Message,
                    Name = exception.Type.ToString()
                }.Build().Generate<SerializableMessage>(
                    new Dictionary<string, object> {
                        { LogConventions.MessageParameterKeys.Args, new object[] { caller, httpResponseMessage.StatusCode } },
                        { LogConventions.MessageParameterKeys.Exception, errorResponse },
                        { LogConventions.MessageParameterKeys.RelatedId, httpRequestMessage.Properties[Constants.HttpHeader_RequestId] },
                    }
                );
                _log.Info(message);
                // Headers, reason phrase and status are copied so callers can inspect the failure
                // without the message itself.
                response.ResponseInformation = httpResponseMessage.Headers;
                response.ResponseMessage = httpResponseMessage.ReasonPhrase;
                response.HttpStatusCode = httpResponseMessage.StatusCode;
                response.Error = errorResponse.Data;
                // Only an ExpiredException cause sets TokenRefreshNeeded. Other error types leave
                // it false.
                if (exception.Type == Exception.ExpiredException) {
                    response.TokenRefreshNeeded = true;
                    _log.Warn("Access token expired");
                }
            }
            catch (HttpRequestException httpRequestException) {
                // The prefix is at most nine characters, the length of "Only http". For example, a
                // seven-character message yields a seven-character prefix that can never match,
                // and Math.Min keeps Substring from throwing on it.
                var exceptionMessagePrefix = httpRequestException.Message.Substring(0, Math.Min(httpRequestException.Message.Length, 9));
                response.MalformedUri = exceptionMessagePrefix.Equals("Only http");
                // Terminate is set from the message text alone: it is true when the message names
                // WinHttpException or the token-cancelled wording.
                response.Terminate = httpRequestException.Message.Contains("WinHttpException") || httpRequestException.Message.Contains("The cancellation token has been canceled");
                _log.Error(LogEvents.HttpRequestException.Generate<SerializableMessage>(new object[] { caller }), httpRequestException);
            }
            catch (WebException webException) {
                _log.Error(LogEvents.WebException.Generate<SerializableMessage>(new object[] { caller }), webException);
            }
            catch (OperationCanceledException) {
                // Cancellations are recorded without logging. Because TaskCanceledException
                // derives from OperationCanceledException, an HttpClient timeout also arrives
                // here.
                response.OperationCanceled = true;
            }
            catch (FormatException formatException) {
                _log.Error(LogEvents.FormatException.Generate<SerializableMessage>(new object[] { caller }), formatException);
            }
            catch (InvalidOperationException invalidOperationException) {
                _log.Error(LogEvents.InvalidOperationException.Generate<SerializableMessage>(new object[] { caller }), invalidOperationException);
                // An InvalidOperationException terminates only when its message contains "A task
                // was canceled". Others are logged and leave Terminate false.
                response.Terminate = invalidOperationException.Message.Contains("A task was canceled");
            }
            catch (System.Exception exception) {
                _log.Error(LogEvents.GeneralException.Generate<SerializableMessage>(new object[] { caller }), exception);
                // Any exception type not caught above is logged and always sets Terminate.
                response.Terminate = true;
            }

            // After a caught exception, the response holds flags but no Data and no Error.
            return response;
        }

        /// <summary>
        /// Reads the content stream on a task-pool thread by blocking on ReadAsStreamAsync. The
        /// token only keeps the task from starting.
        /// </summary>
        private static async Task<Stream> GetResponseStream(HttpResponseMessage httpResponseMessage, CancellationToken? cancellationTokenNullable = null) {
            var responseContent = httpResponseMessage.Content;
            return await Task<Stream>.Factory.StartNew(() => {
                return responseContent.ReadAsStreamAsync().Result;
            }, cancellationTokenNullable ?? CancellationToken.None);
        }

        /// <summary>
        /// Performs the requested observable operation
        /// </summary>
        /// <param name="authenticatedHttpClient">The client to use for the operation</param>
        /// <param name="httpRequestMessage">The request message</param>
        /// <param name="cancellationTokenGlobalNullable">A system cancellation token</param>
        /// <param name="cancellationTokenLocalNullable">An application cancellation token</param>
        private static async Task<CDSResponse<T>> PerformStandardOperation<T>(HttpClient authenticatedHttpClient, HttpRequestMessage httpRequestMessage, CancellationToken? cancellationTokenGlobalNullable = null, CancellationToken? cancellationTokenLocalNullable = null) {
            // A fresh request id is stored before sending. GetResponseMessage reads it back when
            // logging an error, and the success log below binds it as RelatedId.
            httpRequestMessage.Properties[Constants.HttpHeader_RequestId] = IdGenerator.Instance.NewId;
            var started = DateTime.Now;
            // The ?? picks the global token whenever one is given, else the local one. Only one
            // token is observed: with both supplied, the local token cannot cancel.
            var cancellationTokenSource = CombineCancellationTokens(cancellationTokenGlobalNullable ?? cancellationTokenLocalNullable);
            var response = await GetResponseMessage(authenticatedHttpClient, httpRequestMessage, cancellationTokenNullable: cancellationTokenSource.Token);
            // An error body becomes a JalneRenException carrying the Error text, so service errors
            // reach callers as exceptions.
            if (response.Error != null) {
                throw new JalneRenException(response.Error);
            }
            var httpResponseMessage = response.Data;
            // The success body is read as compressed and deserialized into T.
            var responseString = await GetResponseData(httpResponseMessage, true, cancellationTokenSource.Token);
            var result = JsonConvert.DeserializeObject<T>(responseString);
            var message = new LogEventTemplate.Builder {
                Level = LogEvents.ServiceCall.Level,
                Message = LogEvents.ServiceCall.Message,
                Name = LogEvents.ServiceCall.Name,
            }.Build().Generate<SerializableMessage>(
                new object[] { typeof(T).Name, DateTime.Now - started, httpRequestMessage.RequestUri }
            );
            // The service-call log records the result type's name, the elapsed time since started,
            // and the URI. It is bound to the same request id.
            _log.Info(message.Bind(new Dictionary<string, object> {
                    { LogConventions.MessageParameterKeys.RelatedId, httpRequestMessage.Properties[Constants.HttpHeader_RequestId] },
            }));
            // The deserialized object goes into ServiceMessageData, together with the response
            // headers and reason phrase.
            return new CDSResponse<T> { ServiceMessageData = result, ResponseInformation = httpResponseMessage.Headers, ResponseMessage = httpResponseMessage.ReasonPhrase };
        }

        /// <summary>
        /// Restore the file with the Specified ID.
        /// </summary>
        /// <returns>An observable of type CDSRestoreResponse</returns>
        /// <param name="id">ID.</param>
        public async Task<CDSResponse<CDSRestoreResponse>> Restore(string id, CancellationToken? cancellationTokenNullable = null) {
            // Restores a trashed node by POSTing its id to the restores path under the encrypted
            // metadata base URL. The endpoint is fetched from the container's
            // AuthenticatedClientProvider on every call.
            Require.IsNotEmpty(id, () => id);
            Require.IsNotNull(cancellationTokenNullable, () => cancellationTokenNullable); // should be cancelled from WPF, internal cancellations should not flow without this

            var authenticatedClientProvider = IOC.Container.Resolve<AuthenticatedClientProvider>();
            var endpointResponse = await authenticatedClientProvider.GetEndpoint(cancellationTokenNullable.Value);
            var client = authenticatedClientProvider.AuthenticatedHttpClient;
            var cdsRestoreRequestParameters = new CDSRestoreRequestParameters();
            cdsRestoreRequestParameters.id = id;
            // System.Uri resolves the relative part against the base. A base whose last segment
            // lacks a trailing slash loses that segment in the result.
            var cdsMetadataUri = new Uri(endpointResponse.ServiceMessageData.encryptedMetadataBaseUrl, Constants.Metadata_Restores);
            var httpRequestMessage = BuildRequest(cdsMetadataUri, new Uri(string.Empty, UriKind.Relative), HttpMethod.Post, cdsRestoreRequestParameters, Constants.AppId);
            // Only the caller's token is passed, as the local token, so it is the one
            // PerformStandardOperation observes.
            var cdsRestoreResponse = await PerformStandardOperation<CDSRestoreResponse>(client, httpRequestMessage, cancellationTokenLocalNullable: cancellationTokenNullable);
            return cdsRestoreResponse;
        }

        /// <summary>
        /// Sets up the account necessary to be able to download/upload on behalf the user using CDS.
        /// (Particularly will setup cloud drive folder and put the user into active preferences).
        /// </summary>
        /// <returns>An observable of type CDSSetupAccountResponse</returns>
        /// <param name="termsOfUseIn">Terms of use. A literal terms of use to set "terms_of_use" to represent the version of terms of use accepted explicitly by the user. You can pass in "true" as argument to terms_of_use optionally to implicitly indicate acceptance to the latest version of current terms of use.</param>
        public async Task<CDSResponse<CDSSetupAccountResponse>> SetupAccount(string termsOfUseIn, CancellationToken? cancellationTokenNullable = null) {
            // Sets up the account by PUTting terms_of_use to the account path under
            // metadataBaseUrl, after fetching the endpoint. termsOfUseIn and
            // Constants.MarketPlace_Us must both be non-empty.
            Require.IsNotEmpty(termsOfUseIn, () => termsOfUseIn);
            Require.IsNotEmpty(Constants.MarketPlace_Us, () => Constants.MarketPlace_Us);
            Require.IsNotNull(cancellationTokenNullable, () => cancellationTokenNullable); // should be cancelled from WPF, internal cancellations should not flow without this

            var authenticatedClientProvider = IOC.Container.Resolve<AuthenticatedClientProvider>();
            var endpointResponse = await authenticatedClientProvider.GetEndpoint(cancellationTokenNullable.Value);
            var client = authenticatedClientProvider.AuthenticatedHttpClient;
            var cdsSetupAccountRequestParameters = new CDSSetupAccountRequestParameters {
                terms_of_use = termsOfUseIn,
            };
            var cdsMetadataUri = new Uri(endpointResponse.ServiceMessageData.metadataBaseUrl, Constants.Metadata_Account);
            var httpRequestMessage = BuildRequest(cdsMetadataUri, new Uri(string.Empty, UriKind.Relative), HttpMethod.Put, cdsSetupAccountRequestParameters, Constants.AppId);
            var cdsSetupAccountResponse = await PerformStandardOperation<CDSSetupAccountResponse>(client, httpRequestMessage, cancellationTokenLocalNullable: cancellationTokenNullable);
            return cdsSetupAccountResponse;
        }

        /// <summary>
        /// Sets up the account with an existing endpoint response (Avoids additional /getEndpoint call)
        /// Sets up the account necessary to be able to download/upload on behalf the user using CDS. 
        /// (Particularly will setup cloud drive folder and put the user into active preferences).
        /// </summary>
        /// <returns>An observable of type CDSSetupAccountResponse</returns>
        /// <param name="endpointResponse">Cloud Drive Service Endpoint Response object.</param>
        /// <param name="termsOfUseIn">Terms of use. A literal terms of use to set "terms_of_use" to represent the version of terms of use accepted explicitly by the user. You can pass in "true" as argument to terms_of_use optionally to implicitly indicate acceptance to the latest version of current terms of use.</param>
        public async Task<CDSResponse<CDSSetupAccountResponse>> SetupAccount(CDSResponse<CDSGetEndpointResponse> endpointResponse, string termsOfUseIn, CancellationToken? cancellationTokenNullable = null) {
            // Same as the overload above, but it uses the endpoint the caller supplies instead of
            // fetching one. Its metadataBaseUrl must be non-null, and a null endpointResponse
            // throws while the argument to that check is evaluated.
            Require.IsNotEmpty(termsOfUseIn, () => termsOfUseIn);
            Require.IsNotEmpty(Constants.MarketPlace_Us, () => Constants.MarketPlace_Us);
            Require.IsNotNull(cancellationTokenNullable, () => cancellationTokenNullable); // should be cancelled from WPF, internal cancellations should not flow without this
            Require.IsNotNull(endpointResponse.ServiceMessageData.metadataBaseUrl, () => endpointResponse.ServiceMessageData.metadataBaseUrl);

            var authenticatedClientProvider = IOC.Container.Resolve<AuthenticatedClientProvider>();
            var client = authenticatedClientProvider.AuthenticatedHttpClient;
            var cdsSetupAccountRequestParameters = new CDSSetupAccountRequestParameters {
                terms_of_use = termsOfUseIn,
            };
            // The account URI is resolved against the supplied metadataBaseUrl. Outside the null
            // check, the supplied response is not validated further.
            var cdsMetadataUri = new Uri(endpointResponse.ServiceMessageData.metadataBaseUrl, Constants.Metadata_Account);
            var httpRequestMessage = BuildRequest(cdsMetadataUri, new Uri(string.Empty, UriKind.Relative), HttpMethod.Put, cdsSetupAccountRequestParameters, Constants.AppId);
            var cdsSetupAccountResponse = await PerformStandardOperation<CDSSetupAccountResponse>(client, httpRequestMessage, cancellationTokenLocalNullable: cancellationTokenNullable);
            return cdsSetupAccountResponse;
        }

        /// <summary>
        /// Trash the file with the Specified ID.
        /// </summary>
        /// <returns>An observable of type CDSRestoreResponse</returns>
        /// <param name="id">A file ID.</param>
        /// <param name="recurseIn">Should we delete the entire recursive block</param>
        public async Task<CDSResponse<CDSTrashResponse>> Trash(string id, bool recurseIn = false, CancellationToken? cancellationTokenNullable = null) {
            // Moves a node to trash with a PUT to the trash path formatted with the id. recurseIn
            // is carried in the request parameters.
            Require.IsNotEmpty(id, () => id);
            Require.IsNotNull(cancellationTokenNullable, () => cancellationTokenNullable); // should be cancelled from WPF, internal cancellations should not flow without this

            var authenticatedClientProvider = IOC.Container.Resolve<AuthenticatedClientProvider>();
            var endpointResponse = await authenticatedClientProvider.GetEndpoint(cancellationTokenNullable.Value);
            var client = authenticatedClientProvider.AuthenticatedHttpClient;
            var requestParameters = new RestoreTrashRequestParameters {
                recurse = recurseIn
            };
            var requestUri = new Uri(string.Format(Constants.MetadataId_TrashChild, id), UriKind.Relative);
            var httpRequestMessage = BuildRequest(endpointResponse.ServiceMessageData.encryptedMetadataBaseUrl, requestUri, HttpMethod.Put, requestParameters, Constants.AppId);
            var cdsTrashResponse = await PerformStandardOperation<CDSTrashResponse>(client, httpRequestMessage, cancellationTokenLocalNullable: cancellationTokenNullable);
            return cdsTrashResponse;
        }

        /// <summary>
        /// Updates the node.
        /// </summary>
        /// <returns>An observable of type CDSUpdateNodeResponse.</returns>
        /// <param name="id">ID.</param>
        /// <param name="metadata">Metadata.</param>
        public async Task<CDSResponse<CDSUpdateNodeResponse>> UpdateNode(string id, CDSDataItem metadata, CancellationToken? cancellationTokenNullable = null) {
            // metadata.id must be non-empty, yet it is the id argument that is formatted into the
            // URL. The two can therefore differ.
            Require.IsNotEmpty(metadata.id, () => metadata.id);
            Require.IsNotNull(metadata, () => metadata);
            Require.IsNotNull(cancellationTokenNullable, () => cancellationTokenNullable); // should be cancelled from WPF, internal cancellations should not flow without this

            var authenticatedClientProvider = IOC.Container.Resolve<AuthenticatedClientProvider>();
            var endpointResponse = await authenticatedClientProvider.GetEndpoint(cancellationTokenNullable.Value);
            var client = authenticatedClientProvider.AuthenticatedHttpClient;
            // The metadata is turned into bytes by JsonTypeByteConverter and sent as the PUT body,
            // with CDSInOutRequestParameters as parameters.
            var metadataBytes = new JsonTypeByteConverter().ConvertToData(metadata);
            var httpRequestMessage = BuildRequest(endpointResponse.ServiceMessageData.encryptedMetadataBaseUrl, new Uri(String.Format(Constants.MetadataId_Nodes, id), UriKind.Relative), HttpMethod.Put, new CDSInOutRequestParameters(), Constants.AppId, data: metadataBytes);
            var cdsUpdateNodeResponse = await PerformStandardOperation<CDSUpdateNodeResponse>(client, httpRequestMessage, cancellationTokenLocalNullable: cancellationTokenNullable);
            return cdsUpdateNodeResponse;
        }

        /// <summary>
        /// Validates the account, verifying that we can connect and creating the user cloud drive folder if needed
        /// </summary>
        public async Task<string> ValidateAccount(CancellationToken? cancellationTokenNullable = null) {
            // Takes the marketplace from the cached retail URL's last path segment. For example, a
            // value ending "/de/" is trimmed to end "/de", and "de" is taken. With no slash at
            // all, LastIndexOf gives -1 and the whole string is taken. A null cached value throws
            // at TrimEnd.
            var retailUrl = _keyValueCache.GetString(Constants.CacheKey_RetailUrl);
            var trimChars = new[] { '/' };
            var trimmedRetailUrl = retailUrl.TrimEnd(trimChars);
            var splitEnd = trimmedRetailUrl.LastIndexOf('/');
            // A slash only at the start is logged as malformed, but execution continues, and the
            // text after that slash is used as the marketplace.
            if (splitEnd == 0) {
                _log.Error(LogEvents.MalformedRetailUrl.Generate<SerializableMessage>(new object[] { retailUrl }));
            }
            var marketPlace = trimmedRetailUrl.Substring(splitEnd + 1);

            // A verified account, or a start from the installer, completes the validator with true
            // before the wait below. Other cases rely on something else completing it.
            if ((Authenticator.Default.ExternalVerificationValidity) == AccountVerificationState.Verified || (CloudDrive.Win.App.IsOriginInstaller)) {
                _accountValidator.SetResult(true);
            }

            // A false result from the validation wait ends the call with JalneRenException before
            // any token is requested.
            if (!(await WaitForAccountValidation())) {
                throw new JalneRenException("Validation of account failed.");
            }

            // The current token is read before the temporary token is generated. This earlier
            // value is the one placed in the new provider and returned.
            var accessToken = Authenticator.Default.Token;
            var tokenCreationResponse = await Authenticator.Default.TokenManager.GenerateTemporaryToken(cancellationTokenNullable);
            if (tokenCreationResponse.Error != null) {
                _log.Warn(LogEvents.AccountValidationError.Generate<SerializableMessage>(), new AggregateException(tokenCreationResponse.ResponseMessage));
                // On a token error, the validator is set to false and then replaced. A completed
                // TaskCompletionSource cannot be set again, so later validations need the fresh
                // source.
                _accountValidator.SetResult(false);
                _accountValidator = new TaskCompletionSource<bool>();
                return null;
            }

            // RetailUrl can change when PFM updates / updates return a 301, we can end up caching an outdated entity
            _keyValueCache.Put(Constants.CacheKey_RetailUrl, tokenCreationResponse.ServiceMessageData.Object.@in);
            _log.Info(LogEvents.TotalChanged.Generate<SerializableMessage>(new object[] { marketPlace, tokenCreationResponse.ServiceMessageData.Object.@in }));
            // Builds a new AuthenticatedClientProvider from the token and marketplace. It carries
            // over the current instance's endpoint response, validation, offline and online
            // events, and subscription. Registering it means later container lookups return the
            // new provider.
            var authenticatedClientProvider = IOC.Container.ActivateType<AuthenticatedClientProvider>(accessToken, marketPlace, AuthenticatedClientProvider.Instance.EndpointResponse, AuthenticatedClientProvider.Instance.EndpointResponseValidation, AuthenticatedClientProvider.Instance.OfflineEvent, AuthenticatedClientProvider.Instance.OnlineEvent, AuthenticatedClientProvider.Instance.SubscribeOnline);
            IOC.Container.Register(authenticatedClientProvider);
            return accessToken;
        }

    }
}

// from CDSService.AddBulkPurgeAccountInfo.cs
namespace SolraBex.Services.CDS
{
    using SolraBex.Services.Retry;
    using SolraBex.Threading;
    using Platform.Threading;
    using Common.MimeType;
}

// from CDSService.AccountAndChanges.cs
namespace SolraBex.Services.CDS
{
    using Amazon;
    using SolraBex.Localization;
    using Logging;
    using Amazon.AmazonDrive.Serialization;
    using SolraBex.Serialization;
    using SolraBex.Exceptions;
    using Amazon.AmazonDrive.Configuration;
    using Amazon.AmazonDrive.Exceptions;
    using SolraBex.UXModels.Transfer.States;

    public partial class CDSService
    {
		/// <summary>
		/// Fetches account info from the account-info path under metadataUrl, with each attempt run
		/// by the retry handler. The lambda builds a new request on every attempt, because an
		/// HttpRequestMessage can be sent only once. The last attempt's CDSResponse is what the
		/// method returns.
		/// </summary>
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

				// The retry loop gets CancellationToken.None. The caller's token reaches each
				// attempt only through PerformStandardOperation, which cancels on either token.
				await _retryHandler.SendWithRetryAsync(async () =>
				{
					var httpRequest = BuildRequest(baseUri, relativeUri, httpMethod, request, appId);
					ServiceMetric.SetMetricName(httpRequest, ServiceCallName.GetAccountInfo);

					var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
					returnValue = await PerformStandardOperation<CDSGetAccountInfoResponse>(client, httpRequest, cancellationTokenNullable: _cancellationTokenGlobal, passedInCancellationTokenNullable: cancellationTokenNullable);

					// MapToOfficialMessage converts the attempt's original status code into the
					// HttpResponseMessage the retry handler inspects to decide whether to send
					// again.
					return MapToOfficialMessage (returnValue.OriginalResponseStatusCode);
				}, CancellationToken.None);
			}
			else
			{
				// Without an endpoint, no request is sent and the endpoint's status is returned.
				returnValue = new CDSResponse<CDSGetAccountInfoResponse>(endpointResponse.Status);
			}

			return returnValue;
		}


		/// <summary>
		/// Builds create metadata from an upload item without any network call. The item's name and
		/// length are serialized into contentProperties, its file type goes under the document
		/// properties, and description, parents and client-modified time are set. owner and the
		/// token are not read.
		/// </summary>
		public async Task<CDSDataItem> DoCreateSync(
			SolraBex.UXModels.Transfer.UploadItem uploadItem, 
			string owner,
			string descriptionIn, 
			List<string> parentsIn, 
			CancellationToken? cancellationTokenNullable = null) 
		{
			var file = await uploadItem.SourceData;
			var length = await uploadItem.SourceSize;
			var client_modified = file.GetLastModificationDateTime();
			var fileType = file.GetFileType();

			var properties = new CDSContentProperties (file.Name, length);
			var propertiesJson = JsonSerializationHelper.Serialize(properties);

			var dataItem = new CDSDataItem();
			// contentProperties receives the serialized JSON text, not the CDSContentProperties
			// object.
			dataItem.contentProperties = propertiesJson;
			dataItem.description = descriptionIn;
			// clientModified is set only when the file reports a time, so a null leaves the data
			// item's own value unchanged.
			if (client_modified != null) dataItem.clientModified = client_modified;

			var propertiesOut = new Dictionary<string, Dictionary<string, string>> ();
			var documentProps = new Dictionary<string, string> ();
			// The properties map nests one level: Constants.Properties.Document holds a dictionary
			// whose FileType entry is the file's type.
			propertiesOut [Constants.Properties.Document] = documentProps;
			documentProps [Constants.Properties.FileType] = fileType;

			dataItem.properties = propertiesOut;
			dataItem.parents = parentsIn;

			return dataItem;
		}

		/// <summary>
		/// Creates a node's metadata record by POSTing to the nodes path at the account's metadata
		/// URL. A paused item returns PausedByUser without any request. Otherwise the returned
		/// metadata is converted onto uploadItem.Node, and the response carries that metadata, the
		/// HTTP response and the mapped status.
		/// </summary>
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

			// The pause is checked once, before anything is sent. A pause after this point does
			// not stop the request below.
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
				// Whether the item had a node is captured before Node is assigned below.
				var isNewNodeCreated = (uploadItem.Node == null);

				var client 			= _httpClientProvider.GetAuthenticatedHttpClient(metadataUrl);
				var dataItem 		= await DoCreateSync(uploadItem, null, descriptionString, parentsIn, cancellationTokenNullable);

				// For_METADATA_PUT_FINALIZE produces the version of the data item that is posted,
				// rather than the item itself.
				var dataItemWithIDs = dataItem.For_METADATA_PUT_FINALIZE ();
				var httpMetadataRequest			= BuildRequest(metadataUrl, CDSConfiguration.CDSRelativeUriNodes.Value, HttpMethod.Post, dataItemWithIDs);
				// The POST uses CancellationToken.None, so neither the caller's token nor the
				// global token can cancel it.
				var response						= await client.SendAsync(httpMetadataRequest, CancellationToken.None);

				// CloudDriveStatusCode maps the raw response to the status stored in the returned
				// CDSResponse.
				var status							= response.CloudDriveStatusCode();
				var receivedMetadata 				= await response.DeserializeContent<CDSDataItem>();

				if (isNewNodeCreated)
				{
					uploadItem.Node = DataItemHelpers.Convert(receivedMetadata, item => LogHelpers.Write<CDSService>(item));
				}

				uploadItem.Node = DataItemHelpers.Convert(receivedMetadata, item => LogHelpers.Write<CDSService>(item));

				returnValue = new CDSResponse<CDSDataItem>(receivedMetadata, response, status);
			}

			return returnValue;
		}
    }
}

// from CDSService.NodesQuotaUsage.cs
namespace SolraBex.Services.CDS
{
    using SolraBex.Models.CDS;
    using SolraBex.Services.Cache;
}

// from CDSService.Lists.cs
namespace SolraBex.Services.CDS
{
    using Common;
    using Logging;
    using SolraBex.Helpers;
    using Platform.ReactiveExtensions.Extensions;

    public partial class CDSService
    {
		/// <summary>
		/// Fetches usage with a GET to the usage path under metadataUrl when the endpoint is
		/// available. Any other endpoint status is returned without a request.
		/// </summary>
		public async Task<CDSResponse<CDSGetUsageResponse>> GetUsage (CancellationToken? cancellationTokenNullable)
		{

			var CDSGetEndpointResponse = await EndpointResponse();

			switch (CDSGetEndpointResponse.Status)
			{
			case RequestStatus.Success:

				var content = CDSGetEndpointResponse.Content;

				var baseUri = content.metadataUrl;

				var relativeUri = CDSConfiguration.CDSRelativeUriUsage.Value;

				var method = HttpMethod.Get;

				var request = new CDSGetUsageRequestParameters ();

				var appId = CDSAuthentication.AppId;

				// The two trailing nulls leave BuildRequest's optional arguments unset, so the GET
				// goes out without a body.
				var message = BuildRequest (baseUri, relativeUri, method, request, appId, null, null);

				ServiceMetric.SetMetricName(message, ServiceCallName.GetUsage);

				var httpClient = _httpClientProvider.GetAuthenticatedHttpClient (baseUri);

				// Both the global token and the caller's token are passed, and
				// PerformStandardOperation cancels on either.
				return await PerformStandardOperation<CDSGetUsageResponse> (httpClient, message, _cancellationTokenGlobal, cancellationTokenNullable);

			default:

				return new CDSResponse<CDSGetUsageResponse> (CDSGetEndpointResponse.Status);

			}

		}
		
		
		/// <summary>
		/// Runs IsNetworkOnlineAsync on the task pool. Task.Run unwraps its Task&lt;bool&gt;, and
		/// the token only stops it from starting.
		/// </summary>
		public async Task<bool> TestConnection (CancellationToken? cancellationTokenNullable)
		{

			return await Task.Run<bool>(IsNetworkOnlineAsync, cancellationTokenNullable ?? CancellationToken.None);

		}

    }
}

// from CDSService.PurgeRemoveRestoreSetup.cs
namespace SolraBex.Services.CDS
{
    using SolraBex.Services.Network;

    public partial class CDSService
    {
    /// <summary>
    /// Uploads a file by PUT to the content URL as a one-part multipart form. The part is named
    /// "content" and carries the item's TargetPath as its file name. The node's name and parent go
    /// in the request parameters. The outcome is written into returnValue by the local function,
    /// and any exception becomes a Fail status with the exception attached.
    /// </summary>
    public async Task<CDSResponse<CDSUploadResponse>> Upload(string id, UploadItem uploadItem, CancellationToken? cancellationTokenNullable = null)
    {
      // The per-item token source is disposed when Upload returns, so the token must not be used
      // after that.
      using (var cancellationTokenSource = GetCancellationTokenSource<CDSUploadResponse>(uploadItem, cancellationTokenNullable))
      {
        var returnValue = new CDSResponse<CDSUploadResponse>();
        var endpointResponse = await EndpointResponse();

        if (endpointResponse.Status == RequestStatus.Success)
        {
          var metadata = endpointResponse.Content;
          var baseUri = metadata.contentUrl;
          var relativePath = "";
          var relativeUri = new Uri(relativePath, UriKind.Relative);
          var httpMethod = HttpMethod.Put;
          var request = new CDSPutNodeRequestParameters();

          //Build the request that lives inside the multipart form data metadata part
          request.kind = "FILE";
          // The node name is the last path element of TargetPath. For example, a path ending in a
          // folder followed by "c.txt" gives "c.txt".
          request.name = Path.GetFileName(uploadItem.TargetPath);
          // The parent is the id of the node that TargetNodeHost holds. That node must already be
          // set when Upload is called.
          request.parents.Add(uploadItem.TargetNodeHost.Node.id);

          var appId = CDSAuthentication.AppId;
          var cancellationToken = cancellationTokenSource.Token;

          async Task<HttpResponseMessage> buildRequestFunction()
          {
            // A new message is built inside the function, so each run of it sends a request that
            // has not been sent before.
            var message = BuildRequest(baseUri, relativeUri, httpMethod, request, appId, true);

            //Get the filestream
            var inputStream = new FileStream(
              path: uploadItem.FullPath,
              mode: FileMode.Open,
              access: FileAccess.Read,
              share: FileShare.None,
              bufferSize: UploadBufferSize,
              useAsync: true
            );

            //Create Http Streamable Content
            var streamContent = new StreamContent(
              content: inputStream,
              bufferSize: UploadBufferSize
            );

            //Create a Multipart Form Content Part
            var form = new MultipartFormDataContent {
              { streamContent, "content", uploadItem.TargetPath }
            };
            message.Content = form;

            ServiceMetric.SetMetricName(message, ServiceCallName.UploadFile);
            ServiceMetric.SetMetricDirection(message, MetricDirection.Upload);
            ServiceMetric.SetMetricFileName(message, uploadItem.FullPath);

            // The true flag selects the provider's upload variant of the authenticated client for
            // the content URL.
            var client = _httpClientProvider.GetAuthenticatedHttpClient(baseUri, true);
            // Only the item's token is passed, as the caller's token; the global token slot is
            // null.
            var response = await PerformStandardOperation<CDSPutNodeResponse>(client, message, null, cancellationToken);

            var requestStatus = default(RequestStatus);

            if (response.Status == RequestStatus.Success)
            {
              // On success, the server's content is wrapped in a CDSNode named by TargetPath and
              // becomes the upload's content.
              returnValue.Content = new CDSUploadResponse { Node = new CDSNode(uploadItem.TargetPath, response.Content) };
              requestStatus = RequestStatus.Success;
            }
            else
            {
              requestStatus = response.Status;
            }

            returnValue.Status = requestStatus;

            // The function's own result is always null. Its outcome lives in returnValue, which
            // the enclosing method returns.
            return null;
          }

          try
          {
            // The running task is stored on the upload item before it is awaited, so it can be
            // observed while the upload is in progress.
            uploadItem.Task = buildRequestFunction();
            await uploadItem.Task;
          }
          catch (Exception exception)
          {
            // Any exception, for example a failed file open, is kept on the response with status
            // Fail, rather than being thrown to the caller.
            returnValue.Exception = exception;
            returnValue.Status = RequestStatus.Fail;
          }
        }
        else
        {
          // Without an endpoint, no file is opened and the endpoint's status is returned.
          returnValue.Status = endpointResponse.Status;
        }

        return returnValue;
      }
    }

    }
}

// from CDSService.SetupTrashUpdateValidate.cs
namespace SolraBex.Services.CDS
{
    using SolraBex.Exceptions;
    using SolraBex.Extensions;
    using SolraBex.HttpClient;
    using SolraBex.Services.Nodes;
    using SolraBex.Transfer;
    using SolraBex.Types;
}

// from CDSService.ResponsesAndEndpoint.cs
namespace SolraBex.Services.CDS
{
    using SolraBex.Models;
    using Common;
    using SolraBex.Models.OAuth;
    using SolraBex.Models.Retrier;
    using Logging;
    using SQLite.Net;
}

// from ../ErrorHandling/PandaService.cs
namespace SolraBex.Services.ErrorHandling
{
    using SolraBex.Models;
}

// from ../Account/HttpADriveAccountService.cs
namespace SolraBex.Services.Account
{
    using SolraBex.Interface.Services.Account;
}
