/*
 * Uploads health-metric logs by filling in a MetricUploader subclass: its properties give the base
 * class the health-metrics base address, log root and log name format, and Roll rolls the health
 * metric log. GetUri builds every request address by adding the file name as a key query parameter
 * to the configured base address. CreateRequestAsync streams a log file as the request body.
 * GetRequestMessage instead frames an in-memory byte array behind a text header and a metadata
 * block. UploadRequestMessage points a prepared request at a name and sends it through a retrying
 * client that uses the system default proxy.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using SolraBex.Configuration;
using Items = SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Backends;
using SolraBex.Services;
using Amazon.Auth.Map;
using CloudDriveCore;
using PCLStorage;
using Newtonsoft.Json;

namespace SolraBex.Diagnostics.Metrics
{
    public class DETMetricUploader : MetricUploader
    {
        /// <summary>
        /// Network detector given to each HttpClientProvider that UploadRequestMessage builds; it
        /// is set once, by the constructor.
        /// </summary>
        Amazon.Auth.Map.INetworkDetector _networkDetector;

        public DETMetricUploader(ClientProvider transport, Amazon.Auth.Map.INetworkDetector detector)
            : base(transport)
        {
            _networkDetector = detector;
        }

        private static Logger _log = LogManager.GetLogger(typeof(DETMetricUploader));

        /// <summary>
        /// Log templates for this uploader; {0} takes the method name and, for IOException, {1}
        /// takes the file path.
        /// </summary>
        static class LogEvents
        {
            public static readonly LogEventTemplate IOException = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "IOException",
                Message = "Method={0}, File='{1}'",
            }.Build();

            public static LogEventTemplate GeneralException = new LogEventTemplate.Builder
            {
                Level = Level.Error,
                Name = "GeneralException",
                Message = "Method={0}",
            }.Build();
        }

        protected override Configurable<Uri> BaseAddress
        {
            get { return Items.HealthMetricsConfiguration.BaseAddress; }
        }

        protected override Logger Log
        {
            get { return _log; }
        }

        protected override ConfigurablePath LogFilesRoot
        {
            get { return Items.HealthMetricsConfiguration.LogRoot; }
        }

        protected override Configurable<string> LogNameFormat
        {
            get { return Items.HealthMetricsConfiguration.LogName; }
        }

        /// <summary>
        /// The log file's name goes in the key, as UploadRequestMessage does for its name.
        /// </summary>
        protected async override Task<HttpRequestMessage> CreateRequestAsync(IFile logFile)
        {
            //Build the http request
            var request = new HttpRequestMessage(HttpMethod.Post, GetUri(logFile.Name));

            // The opened stream is handed to StreamContent below, which reads it when the request
            // is sent, so it is not disposed here.
            Stream logStream = await logFile.OpenAsync(PCLStorage.FileAccess.Read);

            // Body reads use the drive upload buffer size, not a health-metrics setting.
            int uploadBufferSize = Items.ADriveConfiguration.UploadBufferSizeBytes.Value;

            request.Content = new StreamContent(logStream, uploadBufferSize);
            return request;
        }

        public async Task<HttpResponseMessage> UploadRequestMessage(HttpRequestMessage httpRequestMessage, string name)
        {
            HttpResponseMessage response = null;
            // The name replaces whatever URI the request already had, so a request built for one
            // key can be sent under another.
            httpRequestMessage.RequestUri = GetUri(name);
            try
            {
                // The handler is disposed when the method returns, after SendAsync has completed
                // or thrown.
                using var handler = new HttpClientHandler();
                handler.Proxy = MonoMac.CoreFoundation.CFNetwork.GetDefaultProxy();
                handler.UseProxy = true;

                // The retry handler wraps the proxy-aware handler, and the client is requested for
                // the same keyed URI that the request carries.
                response = await new HttpClientProvider(new HttpMessageRetryHandler(handler), _networkDetector).GetHttpClient(GetUri(name)).SendAsync(httpRequestMessage);
            }
            catch (IOException)
            {
            }
            // Null when sending raised an IOException; other exceptions reach the caller.
            return response;
        }

        /// <summary>
        /// Builds the body as a framing header whose Content-Length covers the rest, then a
        /// metadata block ('heart') with device type, version, region and domain, then logData as
        /// given. logData must be non-null, since its length is read without a check.
        /// </summary>
        public HttpRequestMessage GetRequestMessage(byte[] logData, string logFileName)
        {
            HttpRequestMessage request;
            try
            {
                // Build heart
                string deviceType = "";
                string firmwareVersion = "";
                string region = "";
                string country = "";

                if (ClientInfo.DeviceType != null)
                {
                    deviceType = ClientInfo.DeviceType.Value;
                }
                if (ClientInfo.CommitId != null)
                {
                    firmwareVersion = ClientInfo.Version.Value;
                }
                if (Items.HealthMetricsConfiguration.RegionMap != null && UserInfo.Domain != null)
                {
                    // A domain that is not a key of the region map leaves the region empty.
                    Items.HealthMetricsConfiguration.RegionMap.Value.TryGetValue(UserInfo.Domain, out region);
                }
                // Country is the user's domain with every occurrence of a fixed substring removed.
                if (UserInfo.Domain != null)
                {
                    country = UserInfo.Domain.Replace("amazon", "");
                }

                // Sections are split by blank lines, with '\n' as the line break; an empty value
                // leaves its field name with nothing after it.
                string heart =
                    string.Format(
                        "[Metadata]{0}LogType: Metrics{0}DeviceType: {1}{0}{0}[Software Versions]{0}CloudDriveDesktop: {2}{0}{0}[States]{0}Region: {3}{0}Domain: {4}{0}{0}[Events]{0}",
                        '\n', deviceType, firmwareVersion, region, country);

                byte[] heartData = Encoding.UTF8.GetBytes(heart);

                long logSize = 0;
                if (logData != null && heartData != null)
                {
                    logSize = logData.Length + heartData.Length;
                }
                // Content-Length is heart characters plus log bytes: a 150-character heart and a
                // 1000-byte log give 1150. Heart characters match its UTF-8 bytes only while every
                // value is ASCII.
                string line1 = string.Format("MFBS/1.0 1{0}Content-Type: Text/Plain{0}Content-Encoding: UTF8{0}Content-Length: {1}{0}{0}{0}",
                    '\n', heart.Length + logData.Length);

                byte[] line1Data = Encoding.UTF8.GetBytes(line1);

                // Build data to upload
                byte[] data = new byte[line1Data.Length + heartData.Length];
                Buffer.BlockCopy(line1Data, 0, data, 0, line1Data.Length);
                Buffer.BlockCopy(heartData, 0, data, line1Data.Length, heartData.Length);

                byte[] data1 = new byte[data.Length + logData.Length];
                Buffer.BlockCopy(data, 0, data1, 0, data.Length);
                Buffer.BlockCopy(logData, 0, data1, data.Length, logData.Length);

                //Build the http request
                request = new HttpRequestMessage(HttpMethod.Post, GetUri(logFileName))
                {
                    Content = new ByteArrayContent(data1)
                };

                // Each optional header is added only when its client info value is present.
                if (ClientInfo.SerialNumber != null)
                {
                    request.Headers.Add("X-Anonymous-Tag", ClientInfo.SerialNumber.Value);
                }
                if (ClientInfo.DeviceType != null)
                {
                    request.Headers.Add("X-DeviceType", ClientInfo.DeviceType.Value);
                }
                if (ClientInfo.OSVersion != null)
                {
                    request.Headers.Add("X-DeviceFirmwareVersion", firmwareVersion);
                }
                request.Headers.Add("X-Content-Type", "KindleLogFormat-1.0");
                request.Headers.Add("User-Agent", HttpClientProvider.UserAgent);
            }
            catch (IOException)
            {
                request = null;
            }

            return request;
        }

        protected override void Roll()
        {
            HealthMetricLogger.Roll();
        }

        /// <summary>
        /// Adds key=name to the configured address's query. UriBuilder reports a base query such as
        /// '?a=1' with its '?', so that query has length 4 and the result is 'a=1&amp;key=log.txt'.
        /// An empty query or a lone '?' gives just 'key=log.txt'. The '?' is cut off first because
        /// assigning Query adds it back.
        /// </summary>
        private Uri GetUri(string name)
        {
            var uri = new UriBuilder(Items.HealthMetricsConfiguration.BaseAddress.Value);
            string queryString = $"key={name}";
            if (uri.Query != null && uri.Query.Length > 1)
            {
                uri.Query = uri.Query.Substring(1) + "&" + queryString;
            }
            else
            {
                uri.Query = queryString;
            }
            return uri.Uri;
        }
    }
}
