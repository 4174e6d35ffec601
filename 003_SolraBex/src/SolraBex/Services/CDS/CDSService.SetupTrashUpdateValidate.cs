using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Web;

using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.Authentication;
using SolraBex.UXModels;
using SolraBex.UXModels.Transfer;
using SolraBex.Utility;

using Newtonsoft.Json;

using Platform.Diagnostics;
using System.Threading.Tasks;
using System.Threading;

namespace SolraBex.Services.CDS
{
	/// <summary>
	/// Message: CDS Service
	/// </summary>
	public partial class CDSService
	{
		/// <summary>
		/// CDS SetupAccount (Raw)
		/// </summary>
		/// <param name="endpointResponse"></param>
		/// <param name="termsOfUseIn"></param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSSetupAccountResponse>> SetupAccount(CDSResponse<CDSGetEndpointResponse> endpointResponse, string termsOfUseIn, CancellationToken? cancellationTokenNullable = null)
		{
			Require.IsNotNull(endpointResponse, () => endpointResponse);
			Require.IsNotNull(termsOfUseIn, () => termsOfUseIn);

			// When the endpoint lookup failed, its status is passed through and no request is
			// sent.
			var returnValue = new CDSResponse<CDSSetupAccountResponse>(endpointResponse.Status);
			if (endpointResponse.Status == RequestStatus.Success)
			{
				var endpoint = endpointResponse.Content;
				var baseUri = endpoint.metadataUrl;
				var relativeUri = CDSConfiguration.CDSRelativeUriSetupAccount.Value;
				var httpMethod = HttpMethod.Post;
				var request = new CDSSetupAccountRequestParameters();
				var appId = CDSAuthentication.AppId;
				var body = new CDSSetupAccountRequestBody() { termsOfUse = termsOfUseIn };
				var jsonString = JsonUtil.GetJsonString(body);
				var jsonData = JsonUtil.GetJsonData(jsonString);

				// The request message is rebuilt inside the delegate on each attempt, because an
				// HttpRequestMessage cannot be sent twice. returnValue keeps the response from the
				// last attempt. The retry loop itself uses CancellationToken.None, so only the
				// tokens passed to PerformStandardOperation cancel an attempt.
				await _retryHandler.SendWithRetryAsync(async () =>
				{
					var httpRequestMessage = BuildRequest(baseUri, relativeUri, httpMethod, request, appId, jsonData);

					// Set the metric name and circumvent Service.Instrumentation
					httpRequestMessage.SetMetricName(ServiceCallName.SetupAccount);

					var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
					returnValue = await PerformStandardOperation<CDSSetupAccountResponse>(
						httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
					return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
				}, CancellationToken.None);
			}

			return returnValue;
		}

		/// <summary>
		/// CDS Trash (Raw)
		/// </summary>
		/// <param name="id"></param>
		/// <param name="recurseIn"></param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSTrashResponse>> Trash(string id, bool recurseIn, CancellationToken? cancellationTokenNullable = null)
		{
			Require.IsNotNull(id, () => id);

			var endpointResponse = await EndpointResponse();
			if (endpointResponse.Status == RequestStatus.Success)
			{
				var endpoint = endpointResponse.Content;
				var baseUri = endpoint.metadataUrl;
				// id is inserted into the path without escaping, so it must already be valid as a
				// relative URI segment.
				var relativeUri = new Uri("trash/{id}".Replace("{id}", id), UriKind.Relative);
				var httpMethod = HttpMethod.Put;
				var request = new CDSTrashRequestParameters { recurse = recurseIn };
				var appId = CDSAuthentication.AppId;
				var httpRequestMessage = BuildRequest(baseUri, relativeUri, httpMethod, request, appId, null);

				// Set the metric name and circumvent Service.Instrumentation
				httpRequestMessage.SetMetricName(ServiceCallName.Trash);

				var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
				return await PerformStandardOperation<CDSTrashResponse>(
					httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
			}

			return new CDSResponse<CDSTrashResponse>(endpointResponse.Status);
		}

		/// <summary>
		/// CDS UpdateNode (Raw)
		/// </summary>
		/// <param name="id"></param>
		/// <param name="metadata"></param>
		/// <returns></returns>
		public async Task<CDSResponse<CDSUpdateNodeResponse>> UpdateNode(string id, CDSDataItem metadata, CancellationToken? cancellationTokenNullable = null)
		{
			Require.IsNotNull(id, () => id);
			Require.IsNotNull(metadata, () => metadata);

			// kind and contentProperties are cleared so they are left out of the PATCH body. This
			// changes the caller's object.
			metadata.kind = null;
			metadata.contentProperties = null;

			var endpointResponse = await EndpointResponse();
			if (endpointResponse.Status == RequestStatus.Success)
			{
				var endpoint = endpointResponse.Content;
				var baseUri = endpoint.metadataUrl;
				var relativeUri = new Uri("nodes/{id}".Replace("{id}", id), UriKind.Relative);
				var httpMethod = new HttpMethod(PatchOperation);
				var request = new CDSUpdateNodeParameters();
				var appId = CDSAuthentication.AppId;
				var jsonString = JsonUtil.GetJsonString(metadata);
				var jsonData = JsonUtil.GetJsonData(jsonString);
				var httpRequestMessage = BuildRequest<CDSUpdateNodeParameters>(baseUri, relativeUri, httpMethod, request, appId, jsonData);

				// Set the metric name and circumvent Service.Instrumentation
				httpRequestMessage.SetMetricName(ServiceCallName.UpdateNode);

				var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
				return await PerformStandardOperation<CDSUpdateNodeResponse>(
					httpClient, httpRequestMessage, _cancellationTokenGlobal, cancellationTokenNullable);
			}

			return new CDSResponse<CDSUpdateNodeResponse>(endpointResponse.Status);
		}

		/// <summary>
		/// Resolve the account service endpoint
		///
		/// <note>
		/// This is an initialization operation - it resolves the endpoint.
		/// </note>
		/// </summary>
		/// <returns></returns>
		public async Task<string> ValidateCustomerDomain(CancellationToken? cancellationTokenNullable = null)
		{
			var shouldNotifyAccountValidation = false;
			string customerDomainString = null;
			string countryAtSignup = null;
			try
			{
				// Refresh every time called
				_endpointResponse = null;
				// Clearing _endpointResponse first makes EndpointResponse fetch a fresh
				// endpoint instead of reusing the cached one.
				var endpointResponse = await EndpointResponse();

				if (endpointResponse.Status == RequestStatus.Success)
				{
					if (endpointResponse.Content.customerExists)
					{
						// See if this is an account that has already been setup using CDS
						var accountInfo = await GetAccountInfo(endpointResponse, cancellationTokenNullable);
						// An existing account counts as validated only if its accepted terms
						// version matches the one this client would set up. Any other version
						// falls through to SetupAccount below.
						shouldNotifyAccountValidation = accountInfo.Status == RequestStatus.Success && accountInfo.Content.termsOfUse == "1.0.0";
					}
					
					// If setup is requested, only do if the account did not already exist
					if (!shouldNotifyAccountValidation)
					{
						// This runs for new customers and for existing ones whose terms lookup
						// failed or returned a different version.
						var setupResponseCDS = await SetupAccount(endpointResponse, "1.0.0", cancellationTokenNullable);
						shouldNotifyAccountValidation = setupResponseCDS.Status == RequestStatus.Success;
					}
				}

				if (shouldNotifyAccountValidation)
				{
					// The validator may already be completed by an earlier successful call; the
					// domain and country are updated all the same.
					_accountValidator.TrySetResult(true);

					var retailUrl = endpointResponse.Content.retailUrl;
					countryAtSignup = endpointResponse.Content.countryAtSignup;
					try
					{
						var uri = new Uri("https://" + retailUrl);
						customerDomainString = uri.Authority.Split(new[] { '.' }, 2)[1];
					}
					catch (Exception ex)
					{
						_log.Event(
							LogEvents.MalformedRetailUrl, ex, retailUrl);
						// Default in failure case for no retailUrl
					}

					if (!string.IsNullOrWhiteSpace(customerDomainString) && shouldNotifyAccountValidation)
					{ 
						// Only update domain if account validation notification is to be given
						UserInfo.Domain = customerDomainString;
					}

					// The country is updated even when the domain could not be parsed.
					if (!string.IsNullOrWhiteSpace(countryAtSignup))
					{
						UserInfo.AuthCountry = countryAtSignup;
					}
				}
				else
				{
					// Completes the pending validator with false so current waiters are released.
					// It is then replaced, because a completed TaskCompletionSource cannot be set
					// again and a later call must be able to report true.
					_accountValidator.SetResult(false);
					// Reset the account validator
					_accountValidator = new TaskCompletionSource<bool>();
				}
			}
			catch (Exception ex)
			{
				_log.Event(LogEvents.AccountValidationError, ex);
			}
			
			// Returns the parsed domain when parsing worked, otherwise the stored UserInfo.Domain
			// if the account validated, otherwise an empty string. A failed endpoint or setup
			// therefore yields "", never null.
			return customerDomainString ?? (shouldNotifyAccountValidation ? UserInfo.Domain : string.Empty);
		}

		/// <summary>
		/// Obtain a stream for upload
		///
		/// <note>
		/// If the upload item has a file stream available, reset the position
		/// </note>
		/// </summary>
		/// <param name="uploadItem"></param>
		/// <returns></returns>
		internal async Task<Stream> ObtainStream (UploadItem uploadItem, CancellationToken? cancellationTokenNullable = null)
		{
			// A stream the item already holds is reused and rewound to 0, so a retried upload
			// sends the whole file again. A freshly obtained stream keeps whatever position it
			// comes with.
			var outputStream = uploadItem.FileStream == null ?
				await uploadItem.GetFileStreamAsync(cancellationTokenNullable) :
				uploadItem.FileStream;

			// Only set position to zero if the file stream was taken from the upload item (or if stream is available)
			if (uploadItem.FileStream != null)
			{
				// Reset stream position (if stream is not to be disposed by client)
				outputStream.Position = 0;
			}

			// Wrap the stream so it is cancellable
			return outputStream.NetworkCancellableStream();
		}
	}
}
