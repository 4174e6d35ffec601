/*
 * Helpers shared by the CDS service's request code: they build HTTP requests whose query string
 * comes from the public-facing properties of a request object, encode the app id header as
 * unpadded Base64, merge optional cancellation tokens, read plain or gzip response bodies, rebuild
 * list requests with fresh paging parameters, and assemble multipart upload content. BuildRequest
 * and ModifyListRequest both go through AddParametersForGetMessage to produce the query. Account
 * validation is gated by the _accountValidator completion source: WaitForAccountValidation hands
 * out its task, ValidateForTest completes it and Reset swaps in a new one. LogEvents holds the log
 * templates the service writes with.
 */
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.Backoff;
using SolraBex.Utility;
using Newtonsoft.Json;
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
using Platform.Utility;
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
            // Reflection runs on the runtime type of request, not on T, so properties of a derived
            // type are included; request must not be null, since GetType on null throws.
            foreach (var prop in request.GetType().GetRuntimeProperties()) {
                var value = prop.GetValue(request);
                if (value == null) {
                    continue;
                }
                // Booleans become lowercase strings ("true"/"false"), so false is still sent
                // rather than dropped by the zero check below.
                if (value is bool) {
                    value = value.ToString().ToLower();
                }
                // Only int and long zero values are left out; every other non-null value is kept,
                // including empty strings. For example, properties A=0, B=25, C=false give
                // "B=25&C=false".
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
            // The first flag puts "&" between pairs but not before the first one.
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
            // Escaping is applied once to the joined string, and EscapeUriString leaves "&" and
            // "=" alone, so the separators survive. Setting Query replaces whatever query the
            // incoming uri already had.
            ub.Query = Uri.EscapeUriString(sb.ToString());
            return ub.Uri;
        }

        /// <summary>
        /// Resolves relativeUri against baseUri, appends the query generated from request, adds
        /// Accept-Language only when a non-blank language is given, and always adds the Base64 app
        /// id header.
        /// </summary>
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
            // Without data the message has no content at all, which is what a GET needs; with data
            // the bytes are sent as raw body content.
            httpRequestMessage.Content = data == null ? null : new ByteArrayContent(data);
            return httpRequestMessage;
        }

        /// <summary>
        /// The caller owns the returned source and should dispose it. With neither token given it
        /// is a fresh source that nothing else cancels; otherwise it is linked, so cancelling
        /// either input cancels it.
        /// </summary>
        private static CancellationTokenSource CombineCancellationTokens(CancellationToken? cancellationTokenGlobalNullable = null, CancellationToken? cancellationTokenLocalNullable = null) {
            if (!cancellationTokenGlobalNullable.HasValue && !cancellationTokenLocalNullable.HasValue) {
                return new CancellationTokenSource();
            }
            // A token that is already cancelled throws OperationCanceledException here, before any
            // source is created.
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

        /// <summary>
        /// Unpadded Base64 of the UTF-8 bytes: "abc" becomes "YWJj", and "ab" becomes "YWI=" and
        /// then "YWI" once every "=" is removed.
        /// </summary>
        private static string EncodeAppId(string appId) {
            var bytes = Encoding.UTF8.GetBytes(appId);
            var result = Convert.ToBase64String(bytes);
            return result.Replace("=", String.Empty);
        }

        /// <summary>
        /// Reads the whole body into a string; when compressed is true the stream is gunzipped
        /// first. StreamReader picks the text encoding, defaulting to UTF-8 unless a byte order
        /// mark says otherwise.
        /// </summary>
        private static async Task<string> GetResponseData(HttpResponseMessage httpResponseMessage, bool compressed = false, CancellationToken? cancellationTokenNullable = null) {
            var responseContent = httpResponseMessage.Content;
            using (var stream = await responseContent.ReadAsStreamAsync()) {
                // C# allows a null resource in a using statement, so on the uncompressed path only
                // the stream and the reader are disposed.
                using (var gzStream = compressed ? new GZipStream(stream, CompressionMode.Decompress) : (Stream) null) {
                    using (var reader = compressed ? new StreamReader(gzStream) : new StreamReader(stream)) {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Produces a response carrying only the status code, with no content or headers.
        /// </summary>
        private static HttpResponseMessage MapToOfficialMessage(HttpStatusCode statusCode) {
            return new HttpResponseMessage(statusCode);
        }

        /// <summary>
        /// Returns a new request message from propagating the original and applying the relevant (non authorization) headers.
        /// The original message properties are also extracted.
        /// </summary>
        private static HttpRequestMessage ModifyListRequest(HttpRequestMessage httpRequestMessageOriginal, CDSStandardListRequestParameters standardListRequest) {
            // This header is left off the copied request, so the new message carries every
            // original request header except the access token.
            const string AuthorizationHeader = "x-amz-access-token";
            var uri = httpRequestMessageOriginal.RequestUri;
            var ub = new UriBuilder(uri);
            // The query is cleared before regeneration, so the new URI holds only the parameters
            // taken from standardListRequest.
            ub.Query = null;
            var requestUriFull = AddParametersForGetMessage(ub.Uri, standardListRequest);
            var httpRequestMessageNew = new HttpRequestMessage(httpRequestMessageOriginal.Method, requestUriFull);
            foreach (var header in httpRequestMessageOriginal.Headers) {
                if (!header.Key.Equals(AuthorizationHeader)) {
                    // TryAddWithoutValidation copies the values as they are, without format
                    // checks. Only request headers are copied here; the original content and its
                    // content headers are not.
                    httpRequestMessageNew.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            // The property values are copied as references, so both messages share the same
            // property objects.
            foreach (var prop in httpRequestMessageOriginal.Properties) {
                httpRequestMessageNew.Properties.Add(prop);
            }
            return httpRequestMessageNew;
        }

        /// <summary>
        /// Evaluates whether the user holds one of the given plans or an unexpired benefit for one of them.
        /// </summary>
        private bool EvaluateBenefitForUser(CDSGetQuotaResponse response, params string[] plans) {
            // A null response yields false. A benefit counts only if its name matches a plan
            // exactly and its expiration is later than local DateTime.Now; a plain plan entry
            // counts with no expiry check. For example, plans ["X"] with benefit X expired
            // yesterday and no plan list gives false.
            return response != null
                && ((response.benefits != null && response.benefits.Any(b => plans.Contains(b.benefit) && b.expiration > DateTime.Now))
                    || (response.plans != null && response.plans.Any(p => plans.Contains(p))));
        }

        /// <summary>
        /// Builds the multipart content holding the metadata and the file data of an upload.
        /// </summary>
        private MultipartFormDataContent GetMultipartContentForFile(UploadItem uploadItem, CDSDataItem metadata, StreamContent fileContent) {
            // The metadata part is the JSON of metadata, and the file part is added only when
            // fileContent is present. uploadItem.FileItem is read only in that case, so a
            // metadata-only upload needs no file item.
            Require.IsNotNull(uploadItem, () => uploadItem);
            var multipartContent = new MultipartFormDataContent();
            if (metadata != null) {
                var metadataJson = JsonUtil.GetJsonString(metadata);
                var metadataContent = new StringContent(metadataJson);
                multipartContent.Add(metadataContent, ContentDispositionMetadata);
            }
            if (fileContent != null) {
                fileContent.Headers.ContentType = new MediaTypeHeaderValue(ApplicationOctetStream);
                fileContent.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") {
                    Name = "contentFile",
                    FileName = MD5.GetMD5String(uploadItem.FileItem.MD5)
                };
                multipartContent.Add(fileContent, ContentDispositionFileData, uploadItem.Name);
            }
            return multipartContent;
        }

        /// <summary>
        /// Returns the standard path properties of an upload, keyed by owner.
        /// </summary>
        private Dictionary<string, Dictionary<string, string>> GetStandardProperties(UploadItem uploadItem, string owner) {
            // The server path is always included; the client path is added only for file uploads.
            // The result is a single-entry map from owner to those properties.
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

        /// <summary>
        /// Callers already awaiting this task keep the old task if Reset later replaces the
        /// completion source.
        /// </summary>
        private Task<bool> WaitForAccountValidation() {
            return _accountValidator.Task;
        }
        #endregion Private Methods
        #region Public Methods
        /// <summary>
        /// Returns a StreamContent from a fileStream that will notify an event of its progress.
        /// </summary>
        /// <param name="uploadItem">Upload item for this byteArray</param>
        /// <param name="fileStream">fileStream to be streamed.</param>
        /// <returns></returns>
        public StreamContent StreamContentFromFileStream(UploadItem uploadItem, Stream fileStream) {
            // Returns null for any non-file upload and for a null stream. Otherwise the stream is
            // wrapped with a 64 KB buffer, and the StreamContent disposes the stream when it is
            // disposed itself.
            StreamContent result;
            if (uploadItem.Type == UploadType.File) {
                if (fileStream == null) {
                    result = null;
                }
                else {
                    var fileContent = new StreamContent(fileStream, 65536);
                    // Content-MD5 is set only when a hash is available, so the server can check
                    // the body against it.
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
        /// For the integration test to bypass an account validation
        /// </summary>
        public void ValidateForTest() {
            // TaskCompletionSource.SetResult throws InvalidOperationException if the current
            // source has already completed, so this works only once per Reset.
            _accountValidator.SetResult(true);
        }

        public void Reset() {
            // Installs a new, uncompleted validator, so later WaitForAccountValidation calls wait
            // until it is completed again.
            _accountValidator = new TaskCompletionSource<bool>();
        }
        #endregion Public Methods
        #region Log Events
        /// <summary>
        /// Each template's Message is a composite format string whose {0}, {1} and {2} placeholders
        /// are filled by the arguments passed when logging. AccountValidationError sets no Message,
        /// only its level and name.
        /// </summary>
        private static class LogEvents {
            public static readonly LogEventTemplate AccountValidationError = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "AccountValidationError"
            }.Build();

            public static readonly LogEventTemplate AccountValidation = new LogEventTemplate.Builder {
                Level = Level.Info,
                Name = "AccountValidation",
                Message = "{0}"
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

            /// <summary>
            /// Takes two arguments: the calling method's name and the HTTP status code of the
            /// failed response.
            /// </summary>
            public static LogEventTemplate ResponseError = new LogEventTemplate.Builder {
                Level = Level.Error,
                Name = "ResponseError",
                Message = "Method={0}, StatusCode={1}"
            }.Build();

            /// <summary>
            /// Logged at Debug level with three arguments: the method, the time the call took and
            /// the service URI it called.
            /// </summary>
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
