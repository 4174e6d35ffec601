/*
 * Holds the kill switch settings and a check that asks a server whether this client build has been
 * switched off.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;

namespace SolraBex.Configuration.Items
{
    public static  class KillSwitchConfiguration
    {
        /// <summary>
        /// Log event templates used only by IsKilled.
        /// </summary>
        private static class LogEvents
        {
            public static readonly LogEventTemplate HeadRequestException = new LogEventTemplate.Builder()
                                                                               {
                                                                                   Level = Level.Warn,
                                                                                   Name = "HeadRequestException",
                                                                                   Message = "Relative Uri = {0}"
                                                                               }.Build();
        }

        [ConfigurableOptions(ConfigurableOption.Remote)]
        public static readonly Configurable<TimeSpan> Interval = new Configurable<TimeSpan>(()=>Interval, System.TimeSpan.Parse("0:05:00"));
        public static readonly Configurable<string> KillAllSwitchRelativeUri = new Configurable<string>(() => KillAllSwitchRelativeUri, "all.kill");
        public static readonly Configurable<Uri> KillSwitchBaseUri = new Configurable<Uri>(() => KillSwitchBaseUri,new Uri("https://updates.example/mac/kill/") );
        /// <summary>
        /// The Lazy default defers reading the commit id until first use; a commit id of abc gives
        /// abc.kill.
        /// </summary>
        public static readonly Configurable<string> KillSwitchRelativeUri = new Configurable<string>(() => KillSwitchRelativeUri, new Lazy<string>(() => ClientInfo.CommitId.Value + ".kill"));

        private static readonly Logger _log = LogManager.GetLogger(typeof(KillSwitchConfiguration));
        /// <summary>
        /// Sends a HEAD request and returns true only on 200 OK, so a 404 or any other status means
        /// not killed. Any exception is logged and also gives false.
        /// </summary>
        public static async Task<bool> IsKilled( ClientProvider transport)
        {
            // Starts null so the log call still works if reading the setting throws before the
            // array is built.
            string[] logArgs = null;
            try
            {
                logArgs = new string[] {KillSwitchRelativeUri.Value};
               // The request URI is relative, which HttpClient resolves against its BaseAddress.
               using (var request = new HttpRequestMessage(HttpMethod.Head, KillSwitchRelativeUri.Value))
               {
                   using (var response = await transport.GetHttpClient(KillSwitchBaseUri).SendAsync(request))
                   {
                       return response.StatusCode == System.Net.HttpStatusCode.OK;
                   }
               }
            }
            catch (Exception ex)
            {
                _log.Event(LogEvents.HeadRequestException, ex, logArgs);
            }
            return false;
        }
    }
}
