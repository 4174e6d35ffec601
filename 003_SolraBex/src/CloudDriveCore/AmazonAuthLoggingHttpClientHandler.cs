/*
 * Times each outgoing HTTP request and, after the base handler returns a response, writes a
 * Trace-level "Request" event with the status code and request URL. MapContainer builds its shared
 * HttpClient on this handler.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics;

using SolraBex.Diagnostics.Logging;

namespace CloudDriveCore
{
	public class AmazonAuthLoggingHttpClientHandler : HttpClientHandler {
		protected static readonly Logger Log = LogManager.GetLogger(typeof(AmazonAuthLoggingHttpClientHandler));
		private static readonly LogEventTemplate RequestEvent = new LogEventTemplate.Builder {
			Name = "Request", Message = "Response: {0}, Url={1}", Level = Level.Trace }.Build();

		public AmazonAuthLoggingHttpClientHandler()
		{
			UseProxy = true;
		}

		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			var timer = Stopwatch.StartNew();
			// If this call throws or is cancelled, the exception propagates and no event is
			// logged.
			var response = await base.SendAsync(request, cancellationToken);
			timer.Stop();
			Log.Event(RequestEvent, response.StatusCode, request.RequestUri.ToString());
			return response;
		}
	}
}
