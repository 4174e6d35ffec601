/*
 * Uploads business-metric logs by filling in a MetricUploader subclass with the business-metrics
 * base address, log root and name format, and Roll rolls the business metric log. Each request
 * streams one log file as its POST body. The URL is built from configured path segments and the
 * current UTC hour. Files written before a customer is bound carry the default customer id. When
 * the bound id has changed since it was last seen and is not the default, the listed files are
 * rewritten in place to carry it.
 */
using System;
using System.Linq;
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
using PCLStorage;

namespace SolraBex.Diagnostics.Metrics
{
    public class ForesterUploader : MetricUploader
    {
        private static Logger _log = LogManager.GetLogger(typeof(ForesterUploader));

        static class LogEvents
        {
            // a 'RewriteFailed' event gets written if the ForesterUploader can't
            // fix up metric files that were generated with a bad customerId.
            public static LogEventTemplate RewriteFailed = new LogEventTemplate.Builder()
            {
                Level = Level.Warn,
                Name = "RewriteFailed",
            }.Build();
        }

        // this value tracks the customerId that was used to generate
        // the metric files we are currently uploading. Metric files generated
        // before the customer is known use a default customer id. This value
        // keeps track of when we need to rewrite the default customerId to the
        // bound one before uploading.
        string _lastCustomerId;

        public ForesterUploader(ClientProvider transport)
            : base(transport)
        {
            // Starting from the current id means only a change after construction triggers a
            // rewrite. If the uploader is built under the default id and a real id is bound later,
            // the next listing sees the difference and rewrites the files once.
            _lastCustomerId = UserInfo.CustomerID;
        }

        protected override Configurable<Uri> BaseAddress
        {
            get { return Items.BusinessMetricsConfiguration.BaseAddress; }
        }

        protected override Logger Log
        {
            get { return _log; }
        }

        protected override ConfigurablePath LogFilesRoot
        {
            get { return Items.BusinessMetricsConfiguration.LogRoot; }
        }

        protected override Configurable<string> LogNameFormat
        {
            get { return Items.BusinessMetricsConfiguration.LogName; }
        }
        protected async override Task<HttpRequestMessage> CreateRequestAsync(IFile logFile)
        {
            //Build the http request
            var request = new HttpRequestMessage(HttpMethod.Post, GetUrl());

            // StreamContent owns the opened stream and reads it when the request is sent.
            Stream logStream = await logFile.OpenAsync(PCLStorage.FileAccess.Read);

            int uploadBufferSize = Items.ADriveConfiguration.UploadBufferSizeBytes.Value;

            request.Content = new StreamContent(logStream, uploadBufferSize);

            return request;
        }

        protected override IObservable<IFile> GetLogFileList()
        {
            // The rewrite branch runs only when the id has changed and the new one is a real,
            // non-default id; otherwise files are listed unchanged.
            if (_lastCustomerId != UserInfo.CustomerID && UserInfo.CustomerID != UserInfo.DefaultCustomerID)
            {
                // The assignment runs when GetLogFileList is called, not on subscription, so a
                // single call marks the id as handled. Files are rewritten concurrently and
                // emitted as each finishes, so their order may differ from the base listing.
                return Observable
                    .Return(_lastCustomerId = UserInfo.CustomerID) // note the side effect of updating the _lastCustomerId value
                    .SelectMany(_ => base.GetLogFileList())
                    .SelectMany(async file =>
                    {
                        try
                        {
                            // Reads the whole file, replaces every default-id occurrence and
                            // writes it back.
                            string text = await file.ReadAllTextAsync();

                            text = text.Replace(Configuration.UserInfo.DefaultCustomerID, Configuration.UserInfo.CustomerID);

                            await file.WriteAllTextAsync(text);
                        }
                        catch (Exception e)
                        {
                            // A failed rewrite is logged and the file is still emitted for upload.
                            _log.Event(LogEvents.RewriteFailed, e);
                        }
                        return file;
                    });
            }
            else
            {
                return base.GetLogFileList();
            }
        }

        protected override void Roll()
        {
            BusinessMetricLogger.Roll();
        }

        private string GetUrl()
        {
            DateTime currentHour = DateTime.Now.ToUniversalTime();

            // Truncates to the hour with the minute fixed at 1, so 14:37:52 UTC becomes 14:01:00
            // and every upload within one hour shares a URL.
            currentHour = new DateTime(currentHour.Year, currentHour.Month, currentHour.Day, currentHour.Hour, 1, 0, DateTimeKind.Utc);

            StringBuilder uploadUri = new StringBuilder();
            // Segments are joined in this order: base address, API version, channel id, channel
            // version, action, timestamp.
            uploadUri.Append(Items.BusinessMetricsConfiguration.BaseAddress.Value);
            uploadUri.Append(@"/");
            uploadUri.Append(Items.BusinessMetricsConfiguration.ForesterApiVersion.Value);
            uploadUri.Append(@"/");
            uploadUri.Append(Items.BusinessMetricsConfiguration.ChannelId.Value);
            uploadUri.Append(@"/");
            uploadUri.Append(Items.BusinessMetricsConfiguration.ChannelVersion.Value);
            uploadUri.Append(@"/");
            uploadUri.Append(Items.BusinessMetricsConfiguration.ForesterAction.Value);
            uploadUri.Append(@"/");
            // Quoted separators keep '-' and ':' literal in every culture; the hour above ends the
            // path with T14:01Z.
            uploadUri.Append(currentHour.ToString(@"yyyy'-'MM'-'dd'T'HH':'mm'Z'"));

            return uploadUri.ToString();
        }
    }
}
