/*
 * Sends single requests to a remote node-metadata service: linking a child node under a parent,
 * setting a property on a node, purging a set of nodes, and reading account information. Each call
 * first awaits EndpointResponse and, only when that succeeds, uses its metadataUrl as the base for
 * the request, for the authenticated HttpClient lookup and for BuildRequest. The message is tagged
 * with a metric name and handed to PerformStandardOperation along with both the service-wide and
 * the per-call cancellation token. When the endpoint lookup fails, no request is sent and the
 * caller gets a response carrying the endpoint's status. Account info alone is sent through a
 * retry handler.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.Authentication;
using SolraBex.Utility;
using Platform;
using Platform.Diagnostics;

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        // PUT {endpointMetadataUri}/nodes/{parentId}/children/{childId}, where body = {}
        public async Task<CDSResponse<CDSAddChildResponse>> AddChild(string parentId, string childId, CancellationToken? cancellationTokenNullable = null)
        {
            // Only null is rejected, so an empty parentId or childId still reaches the path.
            Require.IsNotNull(parentId, () => parentId);
            Require.IsNotNull(childId, () => childId);

            // The endpoint lookup comes first because the base URI and the HTTP client both depend
            // on its result.
            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();
            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpoint = endpointResponse.Content;
                Uri baseMetadataUri = endpoint.metadataUrl;

                // Ids are placed into the path exactly as given: parentId "a" and childId "b" give
                // "nodes/a/children/b", resolved against metadataUrl.
                string relativeUri = "nodes/{parent}/children/{child}";
                relativeUri = relativeUri.Replace("{parent}", parentId);
                relativeUri = relativeUri.Replace("{child}", childId);
                Uri relativeMetadataUri = new Uri(relativeUri, UriKind.Relative);

                HttpMethod httpMethod = HttpMethod.Put;
                CDSAddChildRequestParameters request = new CDSAddChildRequestParameters();
                string appId = CDSAuthentication.AppId;

                HttpRequestMessage requestMessage = BuildRequest(baseMetadataUri, relativeMetadataUri, httpMethod, request, appId);
                // The metric name is attached to the message itself before sending, so the send
                // can be attributed to AddChild.
                ServiceMetric.SetMetricName(requestMessage, ServiceCallName.AddChild);

                HttpClient client = _httpClientProvider.GetAuthenticatedHttpClient(baseMetadataUri);
                // Either token can cancel the call: the service-wide one or the optional one
                // supplied by the caller.
                return (await PerformStandardOperation<CDSAddChildResponse>(client, requestMessage, _cancellationTokenGlobal, cancellationTokenNullable));
            }
            else
            {
                // The endpoint's failure status is passed on unchanged, and no HTTP call is made.
                return new CDSResponse<CDSAddChildResponse>(endpointResponse.Status);
            }
        }

        // PUT {endpointMetadataUri}/nodes/{id}/properties/{owner}/{key}, where body = { "value":"value string" }
        public async Task<CDSResponse<CDSAddPropertyResponse>> AddProperty(string id, string owner, string key, string valueIn, CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(id, () => id);
            Require.IsNotNull(owner, () => owner);
            Require.IsNotNull(key, () => key);
            // The value must be non-empty, a stricter check than the non-null checks on id, owner
            // and key.
            Require.IsNotNullOrEmpty(valueIn, () => valueIn);

            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();
            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpoint = endpointResponse.Content;
                Uri baseMetadataUri = endpoint.metadataUrl;

                // Placeholders are replaced in order: id "n1", owner "o" and key "k" give
                // "nodes/n1/properties/o/k".
                string relativeUri = "nodes/{id}/properties/{owner}/{key}";
                relativeUri = relativeUri.Replace("{id}", id);
                relativeUri = relativeUri.Replace("{owner}", owner);
                relativeUri = relativeUri.Replace("{key}", key);
                Uri relativeMetadataUri = new Uri(relativeUri, UriKind.Relative);

                HttpMethod httpMethod = HttpMethod.Put;
                CDSAddPropertyRequestParameters request = new CDSAddPropertyRequestParameters();
                string appId = CDSAuthentication.AppId;

                CDSAddPropertyRequestBody bodyOut = new CDSAddPropertyRequestBody
                {
                    value = valueIn
                };
                // The body object is serialized to a JSON string and then converted to bytes,
                // which BuildRequest takes as the request content.
                string jsonBody = JsonUtil.GetJsonString(bodyOut);
                byte[] jsonBodyContent = JsonUtil.GetJsonData(jsonBody);

                HttpRequestMessage requestMessage = BuildRequest(baseMetadataUri, relativeMetadataUri, httpMethod, request, appId, jsonBodyContent);
                ServiceMetric.SetMetricName(requestMessage, ServiceCallName.AddProperty);

                HttpClient client = _httpClientProvider.GetAuthenticatedHttpClient(baseMetadataUri);
                return (await PerformStandardOperation<CDSAddPropertyResponse>(client, requestMessage, _cancellationTokenGlobal, cancellationTokenNullable));
            }
            else
            {
                return new CDSResponse<CDSAddPropertyResponse>(endpointResponse.Status);
            }
        }

        // POST {endpointMetadataUri}/nodes/bulkPurge, where body = { "nodeIds":[{id}, {id}, ... ] }
        public async Task<CDSResponse<CDSBulkPurgeResponse>> BulkPurge(List<String> nodeIdsIn, Boolean recurseIn, CancellationToken? cancellationTokenNullable = null)
        {
            // Only null is rejected, so an empty list is still posted.
            Require.IsNotNull(nodeIdsIn, () => nodeIdsIn);

            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();
            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpoint = endpointResponse.Content;
                Uri baseMetadataUri = endpoint.metadataUrl;

                // Unlike the other two calls, the relative path comes from configuration instead
                // of being built from arguments.
                Uri relativeMetadataUri = CDSConfiguration.CDSRelativeUriBulkPurge.Value;
                HttpMethod httpMethod = HttpMethod.Post;
                // The recurse flag goes in the request parameters, while the node ids go in the
                // JSON body.
                CDSBulkPurgeRequestParameters request = new CDSBulkPurgeRequestParameters { recurse = recurseIn };
                string appId = CDSAuthentication.AppId;

                CDSBulkPurgeRequestBody bodyOut = new CDSBulkPurgeRequestBody
                {
                    nodeIds = nodeIdsIn
                };
                string jsonBody = JsonUtil.GetJsonString(bodyOut);
                byte[] jsonBodyContent = JsonUtil.GetJsonData(jsonBody);

                HttpRequestMessage requestMessage = BuildRequest(baseMetadataUri, relativeMetadataUri, httpMethod, request, appId, jsonBodyContent);
                ServiceMetric.SetMetricName(requestMessage, ServiceCallName.BulkPurge);

                HttpClient client = _httpClientProvider.GetAuthenticatedHttpClient(baseMetadataUri);
                return (await PerformStandardOperation<CDSBulkPurgeResponse>(client, requestMessage, _cancellationTokenGlobal, cancellationTokenNullable));
            }
            else
            {
                return new CDSResponse<CDSBulkPurgeResponse>(endpointResponse.Status);
            }
        }

        /// <summary>
        /// Resolves the endpoint and delegates to the private overload, which does the work.
        /// </summary>
        public async Task<CDSResponse<CDSGetAccountInfoResponse>> GetAccountInfo(CancellationToken? cancellationTokenNullable = null)
        {
            CDSResponse<CDSGetEndpointResponse> endpointResponse = await EndpointResponse();
            return (await GetAccountInfo(endpointResponse, cancellationTokenNullable));
        }

        private async Task<CDSResponse<CDSGetAccountInfoResponse>> GetAccountInfo(CDSResponse<CDSGetEndpointResponse> endpointResponse,
            CancellationToken? cancellationTokenNullable)
        {
            Require.IsNotNull(endpointResponse, () => endpointResponse);

            // The result is preset with the endpoint status so that the failure path can return it
            // without any request being sent.
            CDSResponse<CDSGetAccountInfoResponse> returnValue = new CDSResponse<CDSGetAccountInfoResponse>(endpointResponse.Status);
            if (endpointResponse.Status == RequestStatus.Success)
            {
                CDSGetEndpointResponse endpoint = endpointResponse.Content;
                Uri baseMetadataUri = endpoint.metadataUrl;
                Uri relativeMetadataUri = CDSConfiguration.CDSRelativeUriAccountInfo.Value;
                HttpMethod httpMethod = HttpMethod.Get;
                CDSGetAccountInfoRequestParameters request = new CDSGetAccountInfoRequestParameters();
                string appId = CDSAuthentication.AppId;

                // The lambda builds a new HttpRequestMessage on every attempt because a .NET
                // request message cannot be sent twice.
                Func<Task<HttpResponseMessage>> buildAndSendRequest = async () =>
                {
                    HttpRequestMessage requestMessage = BuildRequest(baseMetadataUri, relativeMetadataUri, httpMethod, request,
                        appId);
                    ServiceMetric.SetMetricName(requestMessage, ServiceCallName.GetAccountInfo);

                    HttpClient client =
                        _httpClientProvider.GetAuthenticatedHttpClient(baseMetadataUri);
                    // Each attempt overwrites returnValue, so the caller sees only the outcome of
                    // the last attempt.
                    returnValue = await PerformStandardOperation<CDSGetAccountInfoResponse>(client, requestMessage,
                        _cancellationTokenGlobal, cancellationTokenNullable);
                    // The retry handler gets a message mapped from the original status code and
                    // uses it to decide whether to try again.
                    return MapToOfficialMessage(returnValue.OriginalResponseStatusCode);
                };

                // The retry loop itself is given no cancellation token, so cancellation reaches it
                // only through the tokens passed to PerformStandardOperation.
                await _retryHandler.SendWithRetryAsync(buildAndSendRequest, CancellationToken.None);
            }

            // Returns either the endpoint failure status or the last attempt's response.
            return returnValue;
        }
    }
}
