using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using PCLStorage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SQLite.Net;
using ReactiveUI;
using SQLite.Net.Platform.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.CompilerServices;
using SolraBex.Interfaces.CDS;
using SolraBex.Services.Authentication;
using SolraBex.Services.Backoff;
using SolraBex.Services.Logger;
using SolraBex.Services.Network;
using SolraBex.Services.Service;
using SolraBex.UXModels.Bindable;
using SolraBex.UXModels.Shared;
using SolraBex.UXModels.Transfer;
using Autofac;
using Common;
using Platform.Diagnostics;

namespace SolraBex.Services.CDS {
	public partial class CDSService {
		#region constants
		public const string ApplicationOctetStream = "application/octet-stream";
		public const string FieldName_CreationTimeUtc = "CreationTimeUtc";
		public const string FieldName_LastAccessTimeUtc = "LastAccessTimeUtc";
		public const string FieldName_LastWriteTimeUtc = "LastWriteTimeUtc";
		public const string FieldName_PathClient = "pathClient";
		public const string FieldName_PathServer = "pathServer";
		public const string KindAsset = "ASSET";
		public const string KindFile = "FILE";
		public const string KindFolder = "FOLDER";
		private const int CDSNodeLimit = 1000;
		private const string ContentDispostionFileData = "file";
		private const string ContentDispostionMetadata = "metadata";
		private const string PatchOperation = "PATCH";
		private const string ServicePlanPrimeBenefit = "CDSPB00001";
		private const string ServicePlanUnlimitedEverything = "CDSPUS0002";
		private const string ServicePlanUnlimitedEverythingTrial = "CDSPUS0000";
		private const string ServicePlanUnlimitedPhotos = "CDSPUS0003";
		private const string ServicePlanUnlimitedPhotosTrial = "CDSPUS0001";
		#endregion

		#region data
		private readonly CancellationToken _cancellationTokenGlobal;
		private readonly AuthenticatedClientProvider _httpClientProvider;
		private readonly RetryHandler _retryHandler;

		private TaskCompletionSource<bool> _accountValidator;
		private CDSResponse<CDSGetEndpointResponse> _endpointResponse;
		private Task<CDSResponse<CDSGetEndpointResponse>> _endpointTask;
		#endregion

		public CDSService(AuthenticatedClientProvider httpClientProvider, CancellationToken cancellationToken, Amazon.Auth.Map.INetworkDetector detector) : this (httpClientProvider, new CDSRetryHandler(detector), cancellationToken) { }

		public CDSService(AuthenticatedClientProvider httpClientProvider, RetryHandler retryHandler, CancellationToken cancellationToken) {
			_httpClientProvider = Require.IsNotNull (httpClientProvider, () => httpClientProvider);
			_cancellationTokenGlobal = Require.IsNotNull (cancellationToken, () => cancellationToken);
			_retryHandler = Require.IsNotNull (retryHandler, () => retryHandler);

			_accountValidator = new TaskCompletionSource<bool> ();
		}

		public string AppId {
			get { return CDSAuthentication.AppId; }
		}

		public string FriendlyName {
			get { return CDSAuthentication.AppIdFriendlyName; }
		}

		#region GetResponse(s) Helpers
		/// <summary>
		/// Collapses a list-shaped response into its first element. A successful but empty list
		/// becomes a bare status with no content, so callers must check Content for null even when
		/// Status is Success.
		/// </summary>
		public static CDSResponse<T> GetResponse<T>(CDSResponse<List<T>> listResponse) {
			CDSResponse<T> response;
			if (listResponse.Status == RequestStatus.Success) {
				List<T> list = listResponse.Content;
				if(list.Count > 0) {
					// With no HttpResponseMessage the list response was built from a status code
					// alone, so that code is carried over instead of a message.
					if(listResponse.HttpResponseMessage == null) {
						response = new CDSResponse<T>(listResponse.Status, list[0], listResponse.OriginalResponseStatusCode);
					}
					else {
						response = new CDSResponse<T>(listResponse.Status, list[0], listResponse.HttpResponseMessage);
					}
				}
				else {
					response = new CDSResponse<T>(listResponse.Status);
				}
			}
			else {
				// A failed response may still carry a list. If it does, its first element is kept
				// so callers can read error details from it.
				if(listResponse.HttpResponseMessage == null) {
					response = new CDSResponse<T>(listResponse.Status, default(T), listResponse.OriginalResponseStatusCode);
				}
				else if(listResponse.Content != null && listResponse.Content.Count > 0) {
					response = new CDSResponse<T>(listResponse.Status, listResponse.Content[0], listResponse.HttpResponseMessage);
				}
				else {
					response = new CDSResponse<T>(listResponse.Status, default(T), listResponse.HttpResponseMessage);
				}
			}

			return response;
		}

		/// <summary>
		/// Sends the request and reads the "data" array of the JSON body. A missing or empty array
		/// yields Success with no content. The raw JSON is kept in Output in either success case.
		/// </summary>
		public static async Task<CDSResponse<List<ResponseType>>> GetResponses<ResponseType>(HttpClient client, HttpRequestMessage httpRequestMessage, bool compressed = false, CancellationToken? cancellationTokenNullable = null) {
			// A null token becomes CancellationToken.None here, not the service-wide token,
			// because this method is static and has no access to it.
			HttpResponseMessage httpResponse = await client.SendAsync(httpRequestMessage, cancellationTokenNullable == null ? CancellationToken.None : (CancellationToken)cancellationTokenNullable);
			CDSResponse<List<ResponseType>> cdsResponse;
			
			if (httpResponse.IsSuccessStatusCode) {
				string responseJSON;
				// Compressed bodies have to be inflated before parsing. Reading them as a string
				// would hand undecoded bytes to JObject.Parse.
				if(compressed) {
					System.IO.Stream responseStreamIn = await httpResponse.Content.ReadAsStreamAsync();
					System.IO.Stream responseStreamOut = Compression.DecompressResponseStream (responseStreamIn);
					responseJSON = new System.IO.StreamReader(responseStreamOut).ReadToEnd();
				}
				else {
					responseJSON = httpResponse.Content.ReadAsStringAsync().Result;
				}

				JObject listResponse = JObject.Parse(responseJSON);

				// The "data" property is optional in the body, so an absent key is treated as an
				// empty list rather than letting ToObject run on null.
				List<ResponseType> count = listResponse["data"] == null ? new List<ResponseType>() : listResponse["data"].ToObject<List<ResponseType>>();
				if (count.Count > 0) {
					cdsResponse = new CDSResponse<List<ResponseType>>(RequestStatus.Success, count, httpResponse);
				}
				else {
					// This status-only constructor drops the HttpResponseMessage, so GetResponse
					// later takes its status-code branch for empty successes.
					cdsResponse = new CDSResponse<List<ResponseType>>(RequestStatus.Success);
				}
				cdsResponse.Output = responseJSON;
				
			}
			else {
				int responseCode = (int)httpResponse.StatusCode;
				// Status codes listed as blocked are reported as Blocked rather than Failed, so
				// callers can tell a network block apart from an ordinary failure.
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
			// Every public call uses the caller's token when one is given and the service-wide
			// token otherwise. It throws before any request if that token is already cancelled.
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CDSAddChildRequest addChildRequest = new CDSAddChildRequest (parentId, childId);
			CDSResponse<CDSAddChildResponse> responseOut;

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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Add Node Property Request.");
			CDSResponse<CDSAddPropertyResponse> responseOut;
			CDSAddPropertyRequest addPropertyRequest = new CDSAddPropertyRequest (id, owner, key, valueIn);

			// This request goes without the retry handler and without the token, so once it is
			// sent it is neither retried nor cancelled.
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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Bulk Purge Nodes (Begin).");
			CombinedLogger.Instance.Info ("Node Count: " + nodeIdsIn.Count);
			CDSResponse<CDSBulkPurgeResponse> responseOut;

			// The node ids are joined into one string, so the whole list goes to the server as a
			// single request. An empty list still sends a request.
			string nodesRequest = Constants.BleuListJoin (nodeIdsIn);
			CombinedLogger.Instance.Info ("Nodes Request: " + nodesRequest);
			CDSBulkPurgeRequest cdsBulkPurgeRequest = new CDSBulkPurgeRequest (nodesRequest, recurseIn);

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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Download Node Content Request.");
			CDSResponse<System.IO.Stream> response;
			CDSGetNodeContentRequest cdsGetNodeContentRequest = new  CDSGetNodeContentRequest (id);
			// This call goes straight to the HttpClient, so the retry handler is not used and the
			// token is checked only before the send.
			HttpResponseMessage httpResponse = await _httpClientProvider.HttpClient.SendAsync (cdsGetNodeContentRequest.HttpRequestMessage ());
			if(httpResponse.IsSuccessStatusCode) {
				System.IO.Stream responseStream = await httpResponse.Content.ReadAsStreamAsync();
				response = new CDSResponse<System.IO.Stream>(RequestStatus.Success, responseStream, 200);
			}
			else {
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
			// Passing null is fine: the endpoint argument is not read by the overload below.
			return await GetAccountInfo (null, cancellationTokenNullable);
		}
		/// <summary>
		/// Obtain account information with an existing endpoint response.
		/// </summary>
		/// <returns>The account info.</returns>
		/// <param name="endpointResponse">Endpoint response.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSGetAccountInfoResponse>> GetAccountInfo (CDSResponse<CDSGetEndpointResponse> endpointResponse, CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Account Info Request.");
			CDSResponse<CDSGetAccountInfoResponse> responseOut;
			CDSGetAccountInfoRequest cdsGetAccountInfoRequest = new CDSGetAccountInfoRequest ();

			CDSResponse<List<CDSGetAccountInfoResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetAccountInfoResponse>, CDSGetAccountInfoRequest>(cdsGetAccountInfoRequest);
			responseOut = GetResponse (postResponse);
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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Available Benefits Request.");
			CDSResponse<CDSGetAvailableBenefitsResponse> responseOut;
			CDSGetAvailableBenefitsRequest request = new CDSGetAvailableBenefitsRequest ();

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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Campaign Request.");
			CDSResponse<CDSCampaignResponse> responseOut;
			CDSCampaignRequest request = new CDSCampaignRequest ();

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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Changes Request.");
			CombinedLogger.Instance.Info ("Checkpoint In: " + checkpointIn);
			CombinedLogger.Instance.Info ("Limit In: " + limitIn);
			CDSGetChangesRequest getChangesRequest = new CDSGetChangesRequest (checkpointIn, limitIn, includePurgedIn);
			return await _httpClientProvider.PostResponsesAsync<List<CDSGetChangesResponse>, CDSGetChangesRequest> (getChangesRequest, _retryHandler, cancellationToken);
		}
		#endregion GetChanges

		#region GetEndpoint
		/// <summary>
		/// Caches the endpoint lookup on the instance. Success and RateLimited results are kept and
		/// never requested again. Null or any other status triggers a new request on the next call.
		/// </summary>
		public async Task<CDSResponse<CDSGetEndpointResponse>> GetEndpoint (AuthenticatedClientProvider httpClientProvider, CancellationToken? cancellationTokenNullable = null) {
			CombinedLogger.Instance.Info ("Get Endpoint Request.");
			CDSResponse<CDSGetEndpointResponse> response;
			// Unlike the other methods, a missing token here falls back to None, not the
			// service-wide token. The token is not passed to the request in any case.
			CancellationToken cancellationToken = cancellationTokenNullable == null ? CancellationToken.None : (CancellationToken)cancellationTokenNullable;
			AuthenticatedClientProvider clientProviderCopy = httpClientProvider;
			// RateLimited is cached together with Success, so a rate-limited lookup is not
			// retried. Its Content may be null, so read metadataUrl only after checking for
			// Success.
			if(_endpointResponse == null || (_endpointResponse.Status != RequestStatus.Success && _endpointResponse.Status != RequestStatus.RateLimited)) {
				CDSResponse<List<CDSGetEndpointResponse>> postResponse = await clientProviderCopy.PostResponsesAsync<List<CDSGetEndpointResponse>, CDSGetEndpointRequest> (new CDSGetEndpointRequest());
				_endpointResponse = GetResponse (postResponse);
				if (_endpointResponse.Status == RequestStatus.Success) {
					CombinedLogger.Instance.Info ("CDS Base URL: " + _endpointResponse.Content.metadataUrl);
				}
				else {
					CombinedLogger.Instance.Info ("CDS Get Endpoint Status: " + _endpointResponse.Status.ToString ());
				}
			}
			response = _endpointResponse;
			CombinedLogger.Instance.Info ("Get Endpoint Response: " + response.ToString ());
			return response;
		}
		#endregion GetEndpoint

		#region GetMetaData
		/// <summary>
		/// Builds the upload metadata from the local file. The owner, parents and description are
		/// only logged; they are not put into the CDSDataItem.
		/// </summary>
		public async Task<CDSDataItem> GetMetadataForItemAsync(UploadItem uploadItem, string owner, List<string> parentsIn = null, string descriptionIn = null, CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info("PostNode Request: " + uploadItem);
			CombinedLogger.Instance.Info("PostNode Owner: " + owner);
			CombinedLogger.Instance.Info("PostNode Parents: " + parentsIn);
			CombinedLogger.Instance.Info("PostNode Description: " + descriptionIn);

			IFileSystem fileSystem = FileSystem.Current;
			IFile file = await fileSystem.GetFileFromPathAsync (uploadItem.batchItemClient.uploadSourcePath);
			
			// The item is built with the service-wide token, not the resolved one, so a per-call
			// cancellation does not reach it.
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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Node Request.");
			CDSResponse<CDSGetNodeResponse> responseOut;
			CDSGetNodeRequest cdsGetNodeRequest = new CDSGetNodeRequest (id);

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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Node Property Request.");
			CDSResponse<CDSGetPropertyResponse> responseOut;
			CDSGetPropertyRequest cdsGetPropertyRequest = new CDSGetPropertyRequest (id, owner, key);

			CDSResponse<List<CDSGetPropertyResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetPropertyResponse>, CDSGetPropertyRequest>(cdsGetPropertyRequest);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Node Property Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion GetProperty

		#region GetQuota
		/// <summary>
		/// Obtain back the user's quota information.
		/// </summary>
		/// <returns></returns>
		public async Task<CDSResponse<CDSGetQuotaResponse>> GetQuota(CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();
		
			CombinedLogger.Instance.Info ("Get Quota Request.");
			CDSResponse<CDSGetQuotaResponse> responseOut;
			CDSGetQuotaRequest request = new CDSGetQuotaRequest ();

			CDSResponse<List<CDSGetQuotaResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetQuotaResponse>, CDSGetQuotaRequest> (request);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Quota Response: " + responseOut.ToString());
			return responseOut;
		}

		/// <summary>
		/// Each plan check passes when the quota response holds any of the listed plan codes.
		/// </summary>
		public bool HasPrime(CDSGetQuotaResponse response) {
			return EvaluateBenefitForUser (response, new string[] { ServicePlanPrimeBenefit });
		}

		public bool HasUnlimitedEverything(CDSGetQuotaResponse response) {
			return EvaluateBenefitForUser (response, new string[] { ServicePlanUnlimitedEverythingTrial, ServicePlanUnlimitedEverything });
		}

		public bool HasUnlimitedPhotos(CDSGetQuotaResponse response) {
			// Unlimited photos counts as held under the prime benefit, both photos plans and both
			// everything plans, trial codes included.
			return EvaluateBenefitForUser (response, new string[] { ServicePlanPrimeBenefit, ServicePlanUnlimitedPhotosTrial, ServicePlanUnlimitedPhotos, ServicePlanUnlimitedEverythingTrial, ServicePlanUnlimitedEverything });
		}
		#endregion GetQuota

		#region GetRootNode
		public async Task<CDSResponse<CDSGetRootNodeResponse>> GetRootNode(CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Get Root Node Request.");
			CDSResponse<CDSGetRootNodeResponse> response;
			CDSGetRootNodeRequest request = new CDSGetRootNodeRequest ();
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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();
			
			CombinedLogger.Instance.Info ("Get Usage Request.");
			CDSResponse<CDSGetUsageResponse> responseOut;
			CDSGetUsageRequest request = new CDSGetUsageRequest ();

			CDSResponse<List<CDSGetUsageResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSGetUsageResponse>, CDSGetUsageRequest> (request);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Get Usage Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion GetUsage

		#region IsValidAccount
		/// <summary>
		/// Determines whether this instance is valid account the specified cancellationTokenNullable.
		/// </summary>
		/// <returns><c>true</c> if this instance is valid account the specified cancellationTokenNullable; otherwise, <c>false</c>.</returns>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<bool> IsValidAccount (CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			// A completed validator means a result is already set, including false. A failed check
			// is therefore never retried on this instance.
			if (_accountValidator.Task.IsCompleted) {
				return await _accountValidator.Task;
			} else {
				// The account counts as valid when the endpoint lookup succeeds or is rate
				// limited. That matches the endpoint statuses GetEndpoint keeps in its cache.
				CDSResponse<CDSGetEndpointResponse> connectorResponse = await GetEndpoint (_httpClientProvider, cancellationToken);
				
				CombinedLogger.Instance.Info ("Is Valid CDS Response: " + connectorResponse.ToString());
				// If the URL isn't successful, then the user isn't logged in properly/has the right permissions.
				if (connectorResponse.Status == RequestStatus.Success || connectorResponse.Status == RequestStatus.RateLimited) {
					CombinedLogger.Instance.Info ("Is Valid Account Response: Success!");
					// TrySetResult is used because two calls can pass the IsCompleted check at the
					// same time. The first one to finish decides the result and the second is
					// ignored.
					_accountValidator.TrySetResult (true);
				} else {
					CombinedLogger.Instance.Info ("Is Valid Account Response: Failed!");
					_accountValidator.TrySetResult (false);
				}

			}
			return await _accountValidator.Task;
		}
		#endregion IsValidAccount

		#region IsPrimeAvailableForRegion 
		/// <summary>
		/// Checks the available benefits and determines if prime is available for a user's region
		///  explicitly referenced.
		/// </summary>
		/// <returns></returns>
		public bool IsPrimeAvailableForRegion (CDSGetAvailableBenefitsResponse response) {
			// A null response or a null benefit list counts as not available, so the check never
			// throws.
			return (response != null && response.benefits != null && response.benefits.Any(b=>(b.benefit == ServicePlanPrimeBenefit)));
		}
		#endregion IsPrimeAvailableForRegion 

		#region ListChildren
		/// <summary>
		/// Lists the children.
		/// </summary>
		/// <param name="id">Identifier.</param>
		/// <param name="cancellationTokenNullable">Cancellation token nullable.</param>
		public async Task<CDSResponse<CDSStandardListResponse>> ListChildren(string id, CancellationToken? cancellationTokenNullable = null) {
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("List Children Request.");
			CDSResponse<CDSStandardListResponse> responseOut;
			CDSListChildrenRequest cdsasListChildrenRequest = new CDSListChildrenRequest (id);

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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("List Nodes Request.");
			CDSResponse<CDSStandardListResponse> responseOut;
			CDSListNodesRequest cdsListNodesRequest = new CDSListNodesRequest (filtersIn, limitIn);

			CDSResponse<CDSStandardListResponse> postResponse = new CDSResponse<CDSStandardListResponse>(RequestStatus.Result);
			SolraBexClient solraBexClient = Container.Instance.Resolve<SolraBexClient>();
			if (solraBexClient.NetworkStatusSignal.IsConnected && (solraBexClient.AccountStatusSignal.CommunicationStatus == AccountStatus.CommunicationState.CommunicatingWithCDS)) {
				// With shortCircuit set, a null token goes to the provider instead of the resolved
				// one, so this request does not follow the caller's cancellation.
				postResponse = await _httpClientProvider.PostResponseAsync<CDSStandardListResponse, CDSListNodesRequest> (cdsListNodesRequest, _retryHandler, shortCircuit ? (CancellationToken?)null : cancellationToken);
			}
			// After the attempt, a reported lack of internet or a blocked account state sets
			// IsInternet back to true.
			if ((solraBexClient.NetworkStatusSignal.IsInternet == false) 
				|| (solraBexClient.AccountStatusSignal.CommunicationStatus == AccountStatus.CommunicationState.Blocked)) {
				solraBexClient.NetworkStatusSignal.IsInternet = true;
			}

			responseOut = postResponse;

			CombinedLogger.Instance.Info ("List Nodes Response: " + responseOut.ToString());

			// The last-update time is stamped only when a successful list holds at least one node.
			// An empty result leaves the stored time unchanged.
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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("List Node Properties Request.");
			CDSResponse<CDSListPropertiesResponse> responseOut;
			CDSListPropertyRequest cdsListPropertyRequest = new CDSListPropertyRequest (id, owner);
			// StatusIn is cleared so the listing is not filtered by status.
			cdsListPropertyRequest.StatusIn = null;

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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("List Trash Request.");
			CDSResponse<CDSStandardListResponse> responseOut;
			CDSListTrashRequest cdsListTrashRequest = new CDSListTrashRequest ();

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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info("PostNode Request: " + uploadItem);
			CombinedLogger.Instance.Info("PostNode Owner: " + owner);
			CombinedLogger.Instance.Info("PostNode Parents: " + parents);
			CombinedLogger.Instance.Info("PostNode Description: " + description);

			IFileSystem fileSystem = FileSystem.Current;
			// The file is resolved before GetMetadataForItemAsync runs, and that method resolves
			// the same path again.
			IFile file = await fileSystem.GetFileFromPathAsync (uploadItem.batchItemClient.uploadSourcePath);

			MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();
			
			CDSDataItem dataItem = await GetMetadataForItemAsync(uploadItem, owner, parentsIn: parents, descriptionIn: description, cancellationTokenNullable: cancellationToken);
 
			if (dataItem != null) {
				var dataItemJson = JsonConvert.SerializeObject (dataItem);
				if (dataItem != null && dataItemJson != null) {
					CombinedLogger.Instance.Info("PostNode DataItem: " + dataItemJson);
					HttpContent metadataContent = new StringContent (dataItemJson);
					
					// The metadata part is added before the file part, so the server sees the
					// metadata first.
					multipartFormDataContent.Add (metadataContent, ContentDispostionMetadata);
					if(!String.IsNullOrEmpty(uploadItem.batchItemClient.uploadSourcePath)) {
						System.IO.Stream contentStream = await file.OpenAsync (FileAccess.Read);
						StreamContent fileDataContent = new StreamContent (contentStream);
						fileDataContent.Headers.ContentType = MediaTypeHeaderValue.Parse (ApplicationOctetStream);
						multipartFormDataContent.Add (fileDataContent, ContentDispostionFileData);
					}
				}
			}

			CDSUploadResponse cdsUploadResponse;
			CDSResponse<CDSUploadResponse> responseOut;
			// Files at or over MAX_BG_BUFFER_TO_SEND bytes use the background-session HttpClient.
			// Folders and smaller files use the normal client.
			if(dataItem.kind == KindFile && dataItem.contentProperties.size >= (CloudDriveConstants.MAX_BG_BUFFER_TO_SEND)) {
				cdsUploadResponse = new CDSUploadResponse (0, null);
				HttpClient httpClient = _httpClientProvider.HttpClient;
				// The client is swapped on the shared provider and put back after the await. Any
				// other call made through the provider in between also uses the background client.
				// An exception thrown by the post skips the restore.
				_httpClientProvider.HttpClient = SolraBexHttpClient.HttpClientBackgroundSession;
				CDSResponse<List<CDSUploadResponse>> uploadResponseList = await _httpClientProvider.PostResponsesAsync<List<CDSUploadResponse>, MultipartFormDataContent>(multipartFormDataContent, _retryHandler, cancellationToken);
				if(uploadResponseList.Status == RequestStatus.Success) {
					// Only on this large-file path are the node id, the response and the download
					// URL written back onto the upload item. The small-file path leaves the item
					// unchanged.
					if(uploadResponseList.Content.Count > 0) {
						cdsUploadResponse = uploadResponseList.Content[0];
						uploadItem.cdsUploadResponse = cdsUploadResponse;
						uploadItem.nodeHandle = cdsUploadResponse.id;
						uploadItem.TransferStatus.uploadURL = cdsUploadResponse.contentProperties.downloadUrl;
					}
				}
				_httpClientProvider.HttpClient = httpClient;
				responseOut = GetResponse (uploadResponseList);
			}
			else {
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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Put Node Request.");
			IFileSystem fileSystem = FileSystem.Current;
			IFile file = await fileSystem.GetFileFromPathAsync (uploadItem.batchItemClient.uploadSourcePath);
			CombinedLogger.Instance.Info ("Put Node id: " + id);
			CombinedLogger.Instance.Info ("Put Node UploadItem: " + uploadItem);
			
			MultipartFormDataContent multipartFormDataContent = new MultipartFormDataContent();

			CDSDataItem dataItem = new CDSDataItem (uploadItem, file, cancellationToken);
			var dataItemJson = JsonConvert.SerializeObject (dataItem);
			if (dataItem != null && dataItemJson != null) {
				CombinedLogger.Instance.Info("Put Node DataItem: " + dataItemJson);
				HttpContent metadataContent = new StringContent (dataItemJson);

				multipartFormDataContent.Add (metadataContent, ContentDispostionMetadata);
				if(!String.IsNullOrEmpty(dataItem.filePath)) {
					System.IO.Stream contentStream = await file.OpenAsync (FileAccess.Read);
					StreamContent fileDataContent = new StreamContent(contentStream);
					fileDataContent.Headers.ContentType = MediaTypeHeaderValue.Parse(ApplicationOctetStream);
					multipartFormDataContent.Add (fileDataContent, ContentDispostionFileData);
				}
			}

			CDSUploadResponse cdsUploadResponse;
			CDSResponse<CDSUploadResponse> responseOut;
			// Large files are sent as a PUT to a URL built from the endpoint base and the node id.
			// Smaller ones go through CDSPutNodeRequest. The same swap-and-restore of the shared
			// HttpClient as in PostNode applies here.
			if (dataItem.kind == KindFile && dataItem.contentProperties.size >= CloudDriveConstants.MAX_BG_BUFFER_TO_SEND) {
				cdsUploadResponse = new CDSUploadResponse (0, null);
				HttpClient httpClient = _httpClientProvider.HttpClient;
				_httpClientProvider.HttpClient = SolraBexHttpClient.HttpClientBackgroundSession;
				var uri = new Uri(_httpClientProvider.EndpointBaseURL + CDSPutNodeRequest.UrlEndpoint(id));
				CDSResponse<List<CDSUploadResponse>> uploadResponseList = await _httpClientProvider.PutResponsesAsync<List<CDSUploadResponse>, MultipartFormDataContent>(uri, multipartFormDataContent, _retryHandler, cancellationToken);
				if(uploadResponseList.Status == RequestStatus.Success) {
					if(uploadResponseList.Content.Count > 0) {
						cdsUploadResponse = uploadResponseList.Content[0];
						uploadItem.cdsUploadResponse = cdsUploadResponse;
						uploadItem.nodeHandle = cdsUploadResponse.id;
						uploadItem.TransferStatus.uploadURL = cdsUploadResponse.contentProperties.downloadUrl;
					}
				}
				_httpClientProvider.HttpClient = httpClient;
				responseOut = GetResponse (uploadResponseList);
			}
			else {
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
			CancellationToken cancellationToken = (cancellationTokenNullable == null) ? _cancellationTokenGlobal : (CancellationToken)cancellationTokenNullable;
			cancellationToken.ThrowIfCancellationRequested ();

			CombinedLogger.Instance.Info ("Remove Child Request.");
			CDSResponse<CDSRemoveChildResponse> responseOut;
			CDSRemoveChildRequest removeChildRequest = new CDSRemoveChildRequest (parentId, childId);

			CDSResponse<List<CDSRemoveChildResponse>> postResponse = await _httpClientProvider.PostResponsesAsync<List<CDSRemoveChildResponse>, CDSRemoveChildRequest>(removeChildRequest, _retryHandler, cancellationToken);
			responseOut = GetResponse (postResponse);
			CombinedLogger.Instance.Info ("Remove Child Response: " + responseOut.ToString());
			return responseOut;
		}
		#endregion RemoveChild
	}
}
