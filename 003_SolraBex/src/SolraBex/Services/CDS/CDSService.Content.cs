using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Services.Authentication;
using Platform.Diagnostics;

namespace SolraBex.Services.CDS
{
    public partial class CDSService
    {
        /// <summary>
        /// The endpoint every operation starts from, as GetEndpointAsync caches it.
        /// </summary>
        private Task<CDSResponse<CDSGetEndpointResponse>> EndpointResponse()
        {
            return GetEndpointAsync();
        }

        /// <summary>
        /// Sends one request and reads its JSON body into T, whatever the status, so an error body
        /// (a 409's node id) reaches the caller too. The status is GetResponseMessage's mapping;
        /// either token cancels the request.
        /// </summary>
        private async Task<CDSResponse<T>> PerformStandardOperation<T>(HttpClient httpClient,
            HttpRequestMessage httpRequestMessage, CancellationToken? passedInCancellationTokenNullable = null,
            CancellationToken? cancellationTokenNullable = null, [CallerMemberName] string caller = "")
        {
            using (var cancellationTokenSource =
                CombineCancellationTokens(passedInCancellationTokenNullable, cancellationTokenNullable))
            {
                var response = await GetResponseMessage(httpClient, httpRequestMessage,
                    HttpCompletionOption.ResponseContentRead, cancellationTokenSource.Token, caller);
                var httpResponseMessage = response.Content;
                if (httpResponseMessage == null)
                {
                    return new CDSResponse<T>(response.Status);
                }

                var content = JsonUtil.DeserializeObject<T>(await httpResponseMessage.Content.ReadAsStringAsync(), caller);

                // Without content the HTTP code cannot be kept, so only the status goes back.
                return content == null
                    ? new CDSResponse<T>(response.Status)
                    : new CDSResponse<T>(response.Status, content, httpResponseMessage);
            }
        }

        /// <summary>
        /// Creates a node: a folder from its metadata alone (JSON to the metadata URL), or a file
        /// with its content (multipart "metadata" and "file" to the content URL). It is sent once,
        /// since the content stream can be read only once.
        /// </summary>
        public async Task<CDSResponse<CDSPostNodeResponse>> PostNode(CDSDataItem metadata, Stream content,
            PostNodeEnum? suppressIn = null, CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(metadata, () => metadata);

            var endpointResponse = await EndpointResponse();
            if (endpointResponse.Status != RequestStatus.Success)
            {
                return new CDSResponse<CDSPostNodeResponse>(endpointResponse.Status);
            }

            var baseUri = content == null ? endpointResponse.Content.metadataUrl : endpointResponse.Content.contentUrl;
            var request = new CDSPostNodeRequestParameters { suppress = suppressIn };
            var jsonData = content == null ? JsonUtil.GetJsonData(JsonUtil.GetJsonString(metadata)) : null;
            var httpRequestMessage = BuildRequest(baseUri, CDSConfiguration.CDSRelativeUriNodes.Value, HttpMethod.Post, request,
                CDSAuthentication.AppId, jsonData);
            if (content != null)
            {
                httpRequestMessage.Content = GetMultipartContent(metadata, content);
            }

            httpRequestMessage.SetMetricName(ServiceCallName.PostNode);

            var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
            return await PerformStandardOperation<CDSPostNodeResponse>(httpClient, httpRequestMessage,
                _cancellationTokenGlobal, cancellationTokenNullable);
        }

        /// <summary>
        /// Replaces a file's content: multipart "metadata" and "file" to nodes/{id}/content at the
        /// content URL.
        /// </summary>
        public async Task<CDSResponse<CDSPutNodeResponse>> PutNode(string id, CDSDataItem metadata, Stream content,
            CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(id, () => id);
            Require.IsNotNull(metadata, () => metadata);
            Require.IsNotNull(content, () => content);

            var endpointResponse = await EndpointResponse();
            if (endpointResponse.Status != RequestStatus.Success)
            {
                return new CDSResponse<CDSPutNodeResponse>(endpointResponse.Status);
            }

            var baseUri = endpointResponse.Content.contentUrl;
            var relativeUri = new Uri(CDSConfiguration.CDSRelativeUriContentFormat.Replace(CDSConfiguration.CDS_ID, id), UriKind.Relative);
            var httpRequestMessage = BuildRequest(baseUri, relativeUri, HttpMethod.Put, new CDSPutNodeRequestParameters(),
                CDSAuthentication.AppId);
            httpRequestMessage.Content = GetMultipartContent(metadata, content);
            httpRequestMessage.SetMetricName(ServiceCallName.PutNode);

            var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
            return await PerformStandardOperation<CDSPutNodeResponse>(httpClient, httpRequestMessage,
                _cancellationTokenGlobal, cancellationTokenNullable);
        }

        /// <summary>
        /// Opens a file's content (nodes/{id}/content at the content URL); the stream is read as it
        /// arrives, and is null unless the status is Success.
        /// </summary>
        public async Task<CDSResponse<Stream>> DownloadNodeContent(string id, CancellationToken? cancellationTokenNullable = null)
        {
            Require.IsNotNull(id, () => id);

            var endpointResponse = await EndpointResponse();
            if (endpointResponse.Status != RequestStatus.Success)
            {
                return new CDSResponse<Stream>(endpointResponse.Status);
            }

            var baseUri = endpointResponse.Content.contentUrl;
            var relativeUri = new Uri(CDSConfiguration.CDSRelativeUriContentFormat.Replace(CDSConfiguration.CDS_ID, id), UriKind.Relative);
            var httpRequestMessage = BuildRequest(baseUri, relativeUri, HttpMethod.Get, new CDSDownloadNodeContentRequest(),
                CDSAuthentication.AppId);
            httpRequestMessage.SetMetricName(ServiceCallName.DownloadNodeContent);

            var httpClient = _httpClientProvider.GetAuthenticatedHttpClient(baseUri);
            // The token source lives as long as the stream is read, so it is not disposed here.
            var cancellationToken = CombineCancellationTokens(_cancellationTokenGlobal, cancellationTokenNullable).Token;
            var response = await GetResponseMessage(httpClient, httpRequestMessage, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken, RuntimeUtility.MethodName());
            var stream = response.Status == RequestStatus.Success ? await GetResponseStream(response.Content, cancellationToken) : null;

            return stream == null
                ? new CDSResponse<Stream>(response.Status)
                : new CDSResponse<Stream>(response.Status, stream, response.Content);
        }

        private static MultipartFormDataContent GetMultipartContent(CDSDataItem metadata, Stream content)
        {
            var fileContent = new StreamContent(content);
            fileContent.Headers.ContentType = new MediaTypeHeaderValue(ApplicationOctetStream);
            return new MultipartFormDataContent
            {
                { new StringContent(JsonUtil.GetJsonString(metadata)), ContentDispositionMetadata },
                { fileContent, ContentDispositionFileData, metadata.name }
            };
        }
    }
}
