/*
 * Sends HttpClient requests through HttpWebRequest with read and write stream buffering off, so
 * request bodies are copied straight to the network and response bodies are exposed as the live
 * response stream. SendAsync first sets sentRequest, which makes every property setter throw from
 * then on. CreateWebRequest then copies the handler settings and request headers onto a new
 * HttpWebRequest, SendAsync adds content headers and streams the body, and CreateResponseMessage
 * wraps the HttpWebResponse. Each instance gets its own connection group name from a shared
 * counter, and Dispose closes that group by name.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Http
{
    public class NonBufferingHttpClientHandler : HttpMessageHandler
    {
        /// <summary>
        /// Shared by all instances and only advanced with Interlocked.Increment, so constructors
        /// running at the same time still get distinct group names.
        /// </summary>
        private static long groupCounter;

        private bool allowAutoRedirect;
        private DecompressionMethods automaticDecompression;
        private CookieContainer cookieContainer;
        private ICredentials credentials;
        private int maxAutomaticRedirections;
        private long maxRequestContentBufferSize;
        private bool preAuthenticate;
        private IWebProxy proxy;
        private bool useCookies;
        private bool useDefaultCredentials;
        private bool useProxy;
        private ClientCertificateOption certificate;
        /// <summary>
        /// Set at the start of SendAsync and never cleared; EnsureModifiability checks it.
        /// </summary>
        private bool sentRequest;
        private string connectionGroupName;

        private bool disposed;

        /// <summary>
        /// Defaults are redirects on with up to 50 hops, cookies and proxy on, and a buffer limit
        /// of int.MaxValue; everything else keeps its type default. The counter starts at zero, so
        /// the first handler in a process is named HttpClientHandler1 and the next
        /// HttpClientHandler2.
        /// </summary>
        public NonBufferingHttpClientHandler()
        {
            allowAutoRedirect = true;
            maxAutomaticRedirections = 50;
            maxRequestContentBufferSize = int.MaxValue;
            useCookies = true;
            useProxy = true;
            connectionGroupName = "HttpClientHandler" + Interlocked.Increment(ref groupCounter);
        }

        /// <summary>
        /// Because sentRequest is set before the request is even built, a first send that fails
        /// still locks the properties.
        /// </summary>
        internal void EnsureModifiability()
        {
            if (sentRequest)
            {
                throw new InvalidOperationException("This instance has already started one or more requests. Properties can only be modified before sending the first request.");
            }
        }

        public bool AllowAutoRedirect
        {
            get { return allowAutoRedirect; }
            set
            {
                EnsureModifiability();
                allowAutoRedirect = value;
            }
        }

        public DecompressionMethods AutomaticDecompression
        {
            get
            {
                return automaticDecompression;
            }
            set
            {
                EnsureModifiability();
                automaticDecompression = value;
            }
        }

        public ClientCertificateOption ClientCertificateOptions
        {
            get { return certificate; }
            set
            {
                EnsureModifiability();
                certificate = value;
            }
        }

        public CookieContainer CookieContainer
        {
            // The container is created on first read and kept. A null assigned through the setter
            // is replaced by a fresh container at the next read, so CreateWebRequest never hands
            // the request a null container when cookies are on.
            get { return cookieContainer ?? (cookieContainer = new CookieContainer()); }
            set
            {
                EnsureModifiability();
                cookieContainer = value;
            }
        }

        public ICredentials Credentials
        {
            get
            {
                return credentials;
            }
            set
            {
                EnsureModifiability();
                credentials = value;
            }
        }

        public int MaxAutomaticRedirections
        {
            get { return maxAutomaticRedirections; }
            set
            {
                EnsureModifiability();
                // Zero and negative counts throw; 1 is the smallest accepted value.
                if (value <= 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                maxAutomaticRedirections = value;
            }
        }

        public long MaxRequestContentBufferSize
        {
            get { return maxRequestContentBufferSize; }
            set
            {
                EnsureModifiability();
                // Zero is accepted; only negative sizes throw.
                if (value < 0)
                {
                    throw new ArgumentOutOfRangeException();
                }
                maxRequestContentBufferSize = value;
            }
        }

        public bool PreAuthenticate
        {
            get { return preAuthenticate; }
            set
            {
                EnsureModifiability();
                preAuthenticate = value;
            }
        }

        public IWebProxy Proxy
        {
            get
            {
                return proxy;
            }
            set
            {
                EnsureModifiability();
                // The lock check runs first, then UseProxy must be true. A proxy therefore has to
                // be set while UseProxy is still on; assigning one after UseProxy is false throws
                // InvalidOperationException.
                if (!UseProxy)
                {
                    throw new InvalidOperationException();
                }
                proxy = value;
            }
        }

        /// <summary>
        /// The three capability flags are virtual and report true here; derived handlers may
        /// override them.
        /// </summary>
        public virtual bool SupportsAutomaticDecompression
        {
            get
            {
                return true;
            }
        }

        public virtual bool SupportsProxy
        {
            get { return true; }
        }

        public virtual bool SupportsRedirectConfiguration
        {
            get { return true; }
        }

        public bool UseCookies
        {
            get
            {
                return useCookies;
            }
            set
            {
                EnsureModifiability();
                useCookies = value;
            }
        }

        public bool UseDefaultCredentials
        {
            get { return useDefaultCredentials; }
            set
            {
                EnsureModifiability();
                useDefaultCredentials = value;
            }
        }

        public bool UseProxy
        {
            get
            {
                return useProxy;
            }
            set
            {
                EnsureModifiability();
                useProxy = value;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The disposed flag lets the group close happen at most once even if Dispose is called
            // repeatedly; a call with disposing false skips it.
            if (disposing && !disposed)
            {
                Volatile.Write(ref disposed, true);

                var type = typeof(ServicePointManager); // cache
                // CloseConnectionGroup is non-public on ServicePointManager, so it is looked up by
                // name and invoked statically with this handler's group name.
                var method = type.GetMethod("CloseConnectionGroup", BindingFlags.Static | BindingFlags.NonPublic); // cache
                method.Invoke(null, new string[] { connectionGroupName });
            }

            // The base disposal runs on every call, whether or not the group was closed.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Internal and virtual, so a derived handler can change how each HttpWebRequest is built
        /// from the message.
        /// </summary>
        internal virtual HttpWebRequest CreateWebRequest(HttpRequestMessage request)
        {
            var webRequest = WebRequest.CreateHttp(request.RequestUri);

            // These two flags keep request and response bodies streaming instead of holding them
            // in memory.
            webRequest.AllowReadStreamBuffering = false;
            webRequest.AllowWriteStreamBuffering = false;

            // ThrowOnError is not public on HttpWebRequest, so it is switched off through reflection.
            var type = webRequest.GetType(); // cache
            var property = type.GetProperty("ThrowOnError", BindingFlags.Instance | BindingFlags.NonPublic);
            property.SetValue(webRequest, false);

            // Ties every request to this instance's connection group, which is the name Dispose
            // later closes.
            webRequest.ConnectionGroupName = this.connectionGroupName;
            webRequest.Method = request.Method.Method;
            webRequest.ProtocolVersion = request.Version;
            // The nullable headers are compared with true. An unset ConnectionClose (null) keeps
            // the connection alive, and only an explicit true turns keep-alive off; likewise
            // Expect100Continue is on only when ExpectContinue is explicitly true.
            webRequest.KeepAlive = request.Headers.ConnectionClose != true;
            webRequest.ServicePoint.Expect100Continue = request.Headers.ExpectContinue == true;

            if (allowAutoRedirect)
            {
                webRequest.AllowAutoRedirect = true;
                webRequest.MaximumAutomaticRedirections = maxAutomaticRedirections;
            }
            else
            {
                webRequest.AllowAutoRedirect = false;
            }

            webRequest.AutomaticDecompression = automaticDecompression;
            webRequest.PreAuthenticate = preAuthenticate;

            if (useCookies)
            {
                webRequest.CookieContainer = CookieContainer;
            }

            // UseDefaultCredentials takes precedence; when it is false, the stored credentials,
            // possibly null, are assigned instead.
            if (useDefaultCredentials)
            {
                webRequest.UseDefaultCredentials = true;
            }
            else
            {
                webRequest.Credentials = credentials;
            }

            // The proxy field is assigned as is, including null, only while UseProxy is true;
            // otherwise the request keeps the proxy HttpWebRequest starts with.
            if (useProxy)
            {
                webRequest.Proxy = proxy;
            }

            // Transfer HttpRequestHeaders to HttpWebRequest.
            var headers = webRequest.Headers; // cache
            // Each value of a multi-valued header gets its own AddValue call on the request's
            // header collection, so a header with two values produces two calls, in the order
            // HttpRequestHeaders enumerates them.
            var headersType = headers.GetType();
            var addValueMethod = headersType.GetMethod("AddValue", BindingFlags.Instance | BindingFlags.NonPublic);
            foreach (var header in request.Headers)
            {
                foreach (string headerValue in header.Value)
                {
                    addValueMethod.Invoke(headers, new string[] { header.Key, headerValue });
                }
            }

            return webRequest;
        }

        private HttpResponseMessage CreateResponseMessage(HttpWebResponse wr, HttpRequestMessage requestMessage, CancellationToken cancellationToken)
        {
            // Status code and reason phrase come straight from the HttpWebResponse.
            HttpResponseMessage result = new HttpResponseMessage(wr.StatusCode);
            result.RequestMessage = requestMessage;
            result.ReasonPhrase = wr.StatusDescription;

            // The content wraps the network response stream directly, so the body is read only
            // when the caller reads the content.
            result.Content = new StreamContent(wr.GetResponseStream());

            var responseHeaders = wr.Headers; // cache
            // Every header is offered to both collections with TryAddWithoutValidation, and
            // refusals are ignored. Each collection refuses known names of the other kind, so
            // Content-Type lands on the content headers and Server on the response headers, while
            // names known to neither, such as custom headers, end up in both.
            for (int i = 0; i < responseHeaders.Count; i++)    // Headers are not provided as Dictionary<string, string[]>...
            {
                var key = responseHeaders.GetKey(i);
                var values = responseHeaders.GetValues(i);
                result.Content.Headers.TryAddWithoutValidation(key, values);
                result.Headers.TryAddWithoutValidation(key, values);
            }

            // Modify `requestMessage.RequestUri` if normal response or redirect response.
            requestMessage.RequestUri = wr.ResponseUri;
            // By this point the request message's RequestUri has been overwritten with the final
            // response URI, so after a redirect the caller's request shows where the response came
            // from.
            return result;
        }

        /// <summary>
        /// Cancellation aborts the HttpWebRequest while the send is in progress. The registration
        /// is disposed in finally, so once this method returns, the token no longer aborts the
        /// response stream being read.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Set before anything else so property changes are refused from the first send on,
            // even if building the request throws.
            sentRequest = true;
            var webRequest = CreateWebRequest(request);

            var registration = cancellationToken.Register(arg => ((HttpWebRequest)arg).Abort(), webRequest);
            try
            {
                if (request.Content != null)
                {
                    // Transfer HttpContentHeaders to HttpWebRequest.
                    var contentHeaders = webRequest.Headers; // cache
                    // Content headers such as Content-Type and Content-Length go into the same web
                    // request header collection as the request headers, again with one AddValue
                    // call per value.
                    var contentHeadersType = contentHeaders.GetType();
                    var addValueMethod = contentHeadersType.GetMethod("AddValue", BindingFlags.Instance | BindingFlags.NonPublic);
                    foreach (var header in request.Content.Headers)
                    {
                        foreach (string headerValue in header.Value)
                        {
                            addValueMethod.Invoke(contentHeaders, new string[] { header.Key, headerValue });
                        }
                    }
                }

                // The content is read as a stream rather than into a buffer; with write buffering
                // off, the copy below pushes it to the network as the request stream is written.
                var requestContentStream = request.Content != null ? await request.Content.ReadAsStreamAsync().ConfigureAwait(continueOnCapturedContext: false) : null;
                if (requestContentStream != null) // if HttpRequestMessage have content...
                {
                    // Wait for acquire request stream.
                    using (var stream = await webRequest.GetRequestStreamAsync().ConfigureAwait(continueOnCapturedContext: false))
                    {
                        // Copy all data from HttpRequestMessage to HttpWebRequest.
                        await requestContentStream.CopyToAsync(stream).ConfigureAwait(continueOnCapturedContext: false);
                    }
                }

                // Wait for acquire response data. (This takes time very much...)
                var wr = (HttpWebResponse)(await webRequest.GetResponseAsync().ConfigureAwait(continueOnCapturedContext: false));

                // The cast relies on the request having been created with WebRequest.CreateHttp,
                // so the response is an HTTP one.
                return CreateResponseMessage(wr, request, cancellationToken);
            }
            finally
            {
                registration.Dispose();
            }
        }
    }
}
