using SolraBex.Diagnostics.Logging;
using SolraBex.Maintenance;
using SolraBex.Services.Backoff;
using SolraBex.Utility;
using Newtonsoft.Json;
using Platform.Asynchronous;
using Platform.Diagnostics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.IO;
using System.IO.Compression;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using SolraBex.Utilites;
using Platform.Utility;
using SolraBex.Entities;
using SolraBex.UXModels.Transfer;

namespace SolraBex.Services.CDS {
    /// <summary>
    /// Responsible for communicating with CDS.
    /// </summary>
    public partial class CDSService {
        #region Variables
        private static Logger _log = LogManager.GetLogger(typeof(CDSService));

        /// <summary>
        /// A count of messages sent
        /// </summary>
        private static long _messagesSent = 0;

        #endregion Variables
        #region Private Methods
        /// <summary>
        /// Implementation of BuildRequest with a query string parameter generation step.  
        /// This custom parameter generation is needed due to the inability in some clients to encode a get message with the
        /// characters provided by the default parameter encoder.
        /// </summary>
        private static Uri AddParametersForGetMessage<T>(Uri uri, T request) {
            var parameters = new Dictionary<string, string>();
            foreach (var prop in request.GetType().GetRuntimeProperties()) {
                var value = prop.GetValue(request);
                if (value == null) {
                    continue;
                }
                if (value is bool) {
                    value = value.ToString().ToLower();
                }
                var keep = false;
                if (value is int) {
                    if ((int) value != 0) {
                        keep = true;
                    }
                }
                else if (value is long) {
                    if ((long) value != 0) {
                        keep = true;
                    }
                }
                else {
                    keep = true;
                }

                if (keep) {
                    parameters.Add(prop.Name, value.ToString());
                }
            }
            var first = true;
            var sb = new StringBuilder();
            foreach (var name in parameters.Keys) {
                if (first) {
                    first = false;
                }
                else {
                    sb.Append("&");
                }
                sb.Append(name);
                sb.Append("=");
                sb.Append(parameters[name]);
            }
            var ub = new UriBuilder(uri);
            ub.Query = Uri.EscapeUriString(sb.ToString());
            return ub.Uri;
        }

        private static HttpRequestMessage BuildRequest<RequestType>(Uri baseUri, Uri relativeUri, HttpMethod httpMethod, RequestType request, string appId, byte[] data = null, string language = null) {
            Require.IsNotNull(baseUri, () => baseUri);
            Require.IsNotNull(httpMethod, () => httpMethod);
            Require.IsNotNull(appId, () => appId);
            var requestUri = new Uri(baseUri, relativeUri);
            var requestUriFull = AddParametersForGetMessage(requestUri, request);
            var httpRequestMessage = new HttpRequestMessage(httpMethod, requestUriFull);
            var encodedAppId = EncodeAppId(appId);
            if (!string.IsNullOrWhiteSpace(language)) {
                httpRequestMessage.Headers.AcceptLanguage.Add(new StringWithQualityHeaderValue(language));
            }
            httpRequestMessage.Headers.Add("x-amz-clouddrive-appid", encodedAppId);
            httpRequestMessage.Content = data == null ? null : new ByteArrayContent(data);
            return httpRequestMessage;
        }

        private static CancellationTokenSource CombineCancellationTokens(CancellationToken? cancellationTokenGlobalNullable = null, CancellationToken? cancellationTokenLocalNullable = null) {
            if (!cancellationTokenGlobalNullable.HasValue && !cancellationTokenLocalNullable.HasValue) {
                return new CancellationTokenSource();
            }
            if (cancellationTokenGlobalNullable.HasValue) {
                cancellationTokenGlobalNullable.Value.ThrowIfCancellationRequested();
            }
            if (cancellationTokenLocalNullable.HasValue) {
                cancellationTokenLocalNullable.Value.ThrowIfCancellationRequested();
            }
            if (!cancellationTokenGlobalNullable.HasValue) {
                return CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenLocalNullable.Value, CancellationToken.None);
            }
            if (!cancellationTokenLocalNullable.HasValue) {
                return CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenGlobalNullable.Value, CancellationToken.None);

            }

            return CancellationTokenSource.CreateLinkedTokenSource(cancellationTokenGlobalNullable.Value, cancellationTokenLocalNullable.Value);
        }

        private static string EncodeAppId(string appId) {
            var bytes = Encoding.UTF8.GetBytes(appId);
            var result = Convert.ToBase64String(bytes);
            return result.Replace("=", String.Empty);
        }

        /// <summary>
        /// Gets the file of an upload item as a file stream.
        /// </summary>
        /// <returns>The content file stream.</returns>
        /// <param name="uploadItem">Upload item to be accessed.</param>
        /// <param name="cancellationTokenNullable">Cancellation Token</param>
        private static async Task<Stream> GetFileStreamAsync(UploadItem uploadItem, CancellationToken? cancellationTokenNullable) {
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

        private static async Task<string> GetResponseData(HttpResponseMessage httpResponseMessage, bool compressed = false, CancellationToken? cancellationTokenNullable = null) {
            var responseContent = httpResponseMessage.Content;
            using (var stream = await responseContent.ReadAsStreamAsync()) {
                using (var gzStream = compressed ? new GZipStream(stream, CompressionMode.Decompress) : (Stream) null) {
                    using (var reader = compressed ? new StreamReader(gzStream) : new StreamReader(stream)) {
                        return reader.ReadToEnd();
                    }
                }
            }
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
            var response = new CDSResponse<HttpResponseMessage>();
            try {
                HttpResponseMessage httpResponseMessage;
                using (var requestFilter = new HttpRequestFilter()) {
                    var unsuccessfulStatusCodes = new HashSet<HttpStatusCode> {
                        HttpStatusCode.OK,
                        HttpStatusCode.Created
                    };
                    requestFilter.SkipSuccessStatusCodes = true;
                    requestFilter.AddSkipStatusCodes(unsuccessfulStatusCodes);
                    httpResponseMessage = await httpClient.SendAsync(httpRequestMessage, completionOption, CombineCancellationTokens(cancellationTokenLocalNullable: cancellationTokenNullable).Token);
                }

                if (httpResponseMessage.StatusCode == HttpStatusCode.OK || httpResponseMessage.StatusCode == HttpStatusCode.Created) {
                    response.Data = httpResponseMessage;
                    return response;
                }

                var jsonString = await GetResponseData(httpResponseMessage, compressed: true, cancellationTokenNullable: cancellationTokenNullable);
                var errorResponse = JsonConvert.DeserializeObject<CDSResponse<string>>(jsonString);
                var exception = JsonConvert.DeserializeObject<CDSResponse<string>>(errorResponse.Data).Cause[0];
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
                response.ResponseInformation = httpResponseMessage.Headers;
                response.ResponseMessage = httpResponseMessage.ReasonPhrase;
                response.HttpStatusCode = httpResponseMessage.StatusCode;
                response.Error = errorResponse.Data;
                if (exception.Type == Exception.ExpiredException) {
                    response.TokenRefreshNeeded = true;
                    _log.Warn("Access token expired");
                }
            }
            catch (HttpRequestException httpRequestException) {
                var exceptionMessagePrefix = httpRequestException.Message.Substring(0, Math.Min(httpRequestException.Message.Length, 9));
                response.MalformedUri = exceptionMessagePrefix.Equals("Only http");
                response.Terminate = httpRequestException.Message.Contains("WinHttpException") || httpRequestException.Message.Contains("The cancellation token has been canceled");
                _log.Error(LogEvents.HttpRequestException.Generate<SerializableMessage>(new object[] { caller }), httpRequestException);
            }
            catch (WebException webException) {
                _log.Error(LogEvents.WebException.Generate<SerializableMessage>(new object[] { caller }), webException);
            }
            catch (OperationCanceledException) {
                response.OperationCanceled = true;
            }
            catch (FormatException formatException) {
                _log.Error(LogEvents.FormatException.Generate<SerializableMessage>(new object[] { caller }), formatException);
            }
            catch (InvalidOperationException invalidOperationException) {
                _log.Error(LogEvents.InvalidOperationException.Generate<SerializableMessage>(new object[] { caller }), invalidOperationException);
                response.Terminate = invalidOperationException.Message.Contains("A task was canceled");
            }
            catch (System.Exception exception) {
                _log.Error(LogEvents.GeneralException.Generate<SerializableMessage>(new object[] { caller }), exception);
                response.Terminate = true;
            }

            return response;
        }

        private static async Task<Stream> GetResponseStream(HttpResponseMessage httpResponseMessage, CancellationToken? cancellationTokenNullable = null) {
            var responseContent = httpResponseMessage.Content;
            return await Task<Stream>.Factory.StartNew(() => {
                return responseContent.ReadAsStreamAsync().Result;
            }, cancellationTokenNullable ?? CancellationToken.None);
        }

        private static HttpResponseMessage MapToOfficialMessage(HttpStatusCode statusCode) {
            var httpResponseMessage = new HttpResponseMessage(statusCode);
            return httpResponseMessage;
        }

        /// <summary>
        /// Returns a new request message from propagating the original and applying the relevant (non authorization) headers.
        /// The original message properties are also extracted.
        /// </summary>
        private static HttpRequestMessage ModifyListRequest(HttpRequestMessage httpRequestMessageOriginal, CDSStandardListRequestParameters standardListRequest) {
            const string AuthorizationHeader = "x-amz-access-token";
            var uri = httpRequestMessageOriginal.RequestUri;
            var ub = new UriBuilder(uri);
            ub.Query = null;
            var requestUriFull = AddParametersForGetMessage(ub.Uri, standardListRequest);
            var httpRequestMessageNew = new HttpRequestMessage(httpRequestMessageOriginal.Method, requestUriFull);
            foreach (var header in httpRequestMessageOriginal.Headers) {
                if (!header.Key.Equals(AuthorizationHeader)) {
                    httpRequestMessageNew.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            foreach (var prop in httpRequestMessageOriginal.Properties) {
                httpRequestMessageNew.Properties.Add(prop);
            }
            return httpRequestMessageNew;
        }

        /// <summary>
        /// Performs the requested observable operation
        /// </summary>
        /// <param name="authenticatedHttpClient">The client to use for the operation</param>
        /// <param name="httpRequestMessage">The request message</param>
        /// <param name="cancellationTokenGlobalNullable">A system cancellation token</param>
        /// <param name="cancellationTokenLocalNullable">An application cancellation token</param>
        private static async Task<CDSResponse<T>> PerformStandardOperation<T>(HttpClient authenticatedHttpClient, HttpRequestMessage httpRequestMessage, CancellationToken? cancellationTokenGlobalNullable = null, CancellationToken? cancellationTokenLocalNullable = null) {
            httpRequestMessage.Properties[Constants.HttpHeader_RequestId] = IdGenerator.Instance.NewId;
            var started = DateTime.Now;
            var cancellationTokenSource = CombineCancellationTokens(cancellationTokenGlobalNullable ?? cancellationTokenLocalNullable);
            var response = await GetResponseMessage(authenticatedHttpClient, httpRequestMessage, cancellationTokenNullable: cancellationTokenSource.Token);
            if (response.Error != null) {
                throw new JalneRenException(response.Error);
            }
            var httpResponseMessage = response.Data;
            var responseString = await GetResponseData(httpResponseMessage, true, cancellationTokenSource.Token);
            var result = JsonConvert.DeserializeObject<T>(responseString);
            var message = new LogEventTemplate.Builder {
                Level = LogEvents.ServiceCall.Level,
                Message = LogEvents.ServiceCall.Message,
                Name = LogEvents.ServiceCall.Name,
            }.Build().Generate<SerializableMessage>(
                new object[] { typeof(T).Name, DateTime.Now - started, httpRequestMessage.RequestUri }
            );
            _log.Info(message.Bind(new Dictionary<string, object> {
                    { LogConventions.MessageParameterKeys.RelatedId, httpRequestMessage.Properties[Constants.HttpHeader_RequestId] },
            }));
            return new CDSResponse<T> { ServiceMessageData = result, ResponseInformation = httpResponseMessage.Headers, ResponseMessage = httpResponseMessage.ReasonPhrase };
        }

        /// <summary>
        /// Evaluates whether the user holds one of the given plans or an unexpired benefit for one of them.
        /// </summary>
        private bool EvaluateBenefitForUser(CDSGetQuotaResponse response, params string[] plans) {
            return response != null
                && ((response.benefits != null && response.benefits.Any(b => plans.Contains(b.benefit) && b.expiration > DateTime.Now))
                    || (response.plans != null && response.plans.Any(p => plans.Contains(p))));
        }

        /// <summary>
        /// Builds the multipart content holding the metadata and the file data of an upload.
        /// </summary>
        private MultipartFormDataContent GetMultipartContentForFile(UploadItem uploadItem, CDSDataItem metadata, StreamContent fileContent) {
            Require.IsNotNull(uploadItem, () => uploadItem);
            var multipartContent = new MultipartFormDataContent();
            if (metadata != null) {
                var metadataJson = JsonUtility.GetJsonString(metadata);
                var metadataContent = new StringContent(metadataJson);
                multipartContent.Add(metadataContent, ContentDispostionMetadata);
            }
            if (fileContent != null) {
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(ApplicationOctetStream);
                fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") {
                    Name = "contentFile",
                    FileName = MD5.GetMD5String(uploadItem.FileItem.MD5)
                };
                multipartContent.Add(fileContent, ContentDispostionFileData, uploadItem.Name);
            }
            return multipartContent;
        }

        /// <summary>
        /// Returns the standard path properties of an upload, keyed by owner.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GetStandardProperties(UploadItem uploadItem, string owner) {
            var properties = new Dictionary<string, string> {
                { FieldName_PathServer, uploadItem.PathRemote }
            };
            if (uploadItem.Type == UploadType.File) {
                properties.Add(FieldName_PathClient, uploadItem.PathLocal);
            }
            return new Dictionary<string, Dictionary<string, string>> {
                { owner, properties }
            };
        }

        private Task<bool> WaitForAccountValidation() {
            return _accountValidator.Task;
        }
        #endregion Private Methods
        #region Public Methods
        /// <summary>
        /// Restore the file with the Specified ID.
        /// </summary>
        /// <returns>An observable of type CDSRestoreResponse</returns>
        /// <param name="id">ID.</param>
        public async Task<CDSResponse<CDSRestoreResponse>> Restore(string id, CancellationToken? cancellationTokenNullable = null) {
            Require.IsNotEmpty(id, () => id);
            Require.IsNotNull(cancellationTokenNullable, () => cancellationTokenNullable); // should be cancelled from WPF, internal cancellations should not flow without this

            var authenticatedClientProvider = IOC.Container.Resolve<AuthenticatedClientProvider>();
            var endpointResponse = await authenticatedClientProvider.GetEndpoint(cancellationTokenNullable.Value);
            var client = authenticatedClientProvider.AuthenticatedHttpClient;
            var cdsRestoreRequestParameters = new CDSRestoreRequestParameters();
            cdsRestoreRequestParameters.id = id;
            var cdsMetadataUri = new Uri(endpointResponse.ServiceMessageData.encryptedMetadataBaseUrl, Constants.Metadata_Restores);
            var httpRequestMessage = BuildRequest(cdsMetadataUri, new Uri(string.Empty, UriKind.Relative), HttpMethod.Post, cdsRestoreRequestParameters, Constants.AppId);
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
            Require.IsNotEmpty(termsOfUseIn, () => termsOfUseIn);
            Require.IsNotEmpty(Constants.MarketPlace_Us, () => Constants.MarketPlace_Us);
            Require.IsNotNull(cancellationTokenNullable, () => cancellationTokenNullable); // should be cancelled from WPF, internal cancellations should not flow without this
            Require.IsNotNull(endpointResponse.ServiceMessageData.metadataBaseUrl, () => endpointResponse.ServiceMessageData.metadataBaseUrl);

            var authenticatedClientProvider = IOC.Container.Resolve<AuthenticatedClientProvider>();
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
        /// Returns a StreamContent from a fileStream that will notify an event of its progress.
        /// </summary>
        /// <param name="uploadItem">Upload item for this byteArray</param>
        /// <param name="fileStream">fileStream to be streamed.</param>
        /// <returns></returns>
        public StreamContent StreamContentFromFileStream(UploadItem uploadItem, Stream fileStream) {
            StreamContent result;
            if (uploadItem.Type == UploadType.File) {
                if (fileStream == null) {
                    result = null;
                }
                else {
                    var fileContent = new StreamContent(fileStream, 65536);
                    if (uploadItem.FileItem.MD5 != null) {
                        fileContent.Headers.ContentMD5 = uploadItem.FileItem.MD5;
                    }
                    result = fileContent;
                }
            }
            else {
                result = null;
            }

            return result;
        }

        /// <summary>
        /// Trash the file with the Specified ID.
        /// </summary>
        /// <returns>An observable of type CDSRestoreResponse</returns>
        /// <param name="id">A file ID.</param>
        /// <param name="recurseIn">Should we delete the entire recursive block</param>
        public async Task<CDSResponse<CDSTrashResponse>> Trash(string id, bool recurseIn = false, CancellationToken? cancellationTokenNullable = null) {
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
            Require.IsNotEmpty(metadata.id, () => metadata.id);
            Require.IsNotNull(metadata, () => metadata);
            Require.IsNotNull(cancellationTokenNullable, () => cancellationTokenNullable); // should be cancelled from WPF, internal cancellations should not flow without this

            var authenticatedClientProvider = IOC.Container.Resolve<AuthenticatedClientProvider>();
            var endpointResponse = await authenticatedClientProvider.GetEndpoint(cancellationTokenNullable.Value);
            var client = authenticatedClientProvider.AuthenticatedHttpClient;
            var metadataBytes = new JsonTypeByteConverter().ConvertToData(metadata);
            var httpRequestMessage = BuildRequest(endpointResponse.ServiceMessageData.encryptedMetadataBaseUrl, new Uri(String.Format(Constants.MetadataId_Nodes, id), UriKind.Relative), HttpMethod.Put, new CDSInOutRequestParameters(), Constants.AppId, data: metadataBytes);
            var cdsUpdateNodeResponse = await PerformStandardOperation<CDSUpdateNodeResponse>(client, httpRequestMessage, cancellationTokenLocalNullable: cancellationTokenNullable);
            return cdsUpdateNodeResponse;
        }

        /// <summary>
        /// Validates the account, verifying that we can connect and creating the user cloud drive folder if needed
        /// </summary>
        public async Task<string> ValidateAccount(CancellationToken? cancellationTokenNullable = null) {
            var retailUrl = _keyValueCache.GetString(Constants.CacheKey_RetailUrl);
            var trimChars = new[] { '/' };
            var trimmedRetailUrl = retailUrl.TrimEnd(trimChars);
            var splitEnd = trimmedRetailUrl.LastIndexOf('/');
            if (splitEnd == 0) {
                _log.Error(LogEvents.MalformedRetailUrl.Generate<SerializableMessage>(new object[] { retailUrl }));
            }
            var marketPlace = trimmedRetailUrl.Substring(splitEnd + 1);

            if ((Authenticator.Default.ExternalVerificationValidity) == AccountVerificationState.Verified || (CloudDrive.Win.App.IsOriginInstaller)) {
                _accountValidator.SetResult(true);
            }

            if (!(await WaitForAccountValidation())) {
                throw new JalneRenException("Validation of account failed.");
            }

            var accessToken = Authenticator.Default.Token;
            var tokenCreationResponse = await Authenticator.Default.TokenManager.GenerateTemporaryToken(cancellationTokenNullable);
            if (tokenCreationResponse.Error != null) {
                _log.Warn(LogEvents.AccountValidationError.Generate<SerializableMessage>(), new AggregateException(tokenCreationResponse.ResponseMessage));
                _accountValidator.SetResult(false);
                _accountValidator = new TaskCompletionSource<bool>();
                return null;
            }

            // RetailUrl can change when PFM updates / updates return a 301, we can end up caching an outdated entity
            _keyValueCache.Put(Constants.CacheKey_RetailUrl, tokenCreationResponse.ServiceMessageData.Object.@in);
            _log.Info(LogEvents.TotalChanged.Generate<SerializableMessage>(new object[] { marketPlace, tokenCreationResponse.ServiceMessageData.Object.@in }));
            var authenticatedClientProvider = IOC.Container.ActivateType<AuthenticatedClientProvider>(accessToken, marketPlace, AuthenticatedClientProvider.Instance.EndpointResponse, AuthenticatedClientProvider.Instance.EndpointResponseValidation, AuthenticatedClientProvider.Instance.OfflineEvent, AuthenticatedClientProvider.Instance.OnlineEvent, AuthenticatedClientProvider.Instance.SubscribeOnline);
            IOC.Container.Register(authenticatedClientProvider);
            return accessToken;
        }

        /// <summary>
        /// For the integration test to bypass an account validation
        /// </summary>
        public void ValidateForTest() {
            _accountValidator.SetResult(true);
        }

        public void Reset() {
            _accountValidator = new TaskCompletionSource<bool>();
        }
        #endregion Public Methods
        #region Log Events
        private static class LogEvents {
            public static readonly LogEventTemplate AccountValidationError = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "AccountValidationError"
            }.Build();

            public static readonly LogEventTemplate FileAccessError = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "FileAccessError",
                Message = "Method={0}, File='{1}'"
            }.Build();

            public static LogEventTemplate FormatException = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "FormatException",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate GeneralException = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "GeneralException",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate HttpRequestException = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "HttpRequestException",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate InvalidOperationException = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "InvalidOperationException",
                Message = "Method={0}"
            }.Build();

            public static LogEventTemplate MalformedRetailUrl = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "MalformedRetailUrl",
                Message = "retailUrl={0}"
            }.Build();

            public static LogEventTemplate ResponseError = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "ResponseError",
                Message = "Method={0}, StatusCode={1}"
            }.Build();

            public static LogEventTemplate ServiceCall = new LogEventTemplate.Builder {
                Level = Level.Debug,
                Name = "ServiceCall",
                Message = "Method={0}, Time span={1}, Service URI={2}"
            }.Build();

            public static LogEventTemplate TotalChanged = new LogEventTemplate.Builder {
                Level = Level.Debug,
                Name = "TotalChanged",
                Message = "Method={0}, Message='{1}'"
            }.Build();

            public static LogEventTemplate WebException = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "WebException",
                Message = "Method={0}"
            }.Build();
        }
        #endregion Log Events
    }
}
