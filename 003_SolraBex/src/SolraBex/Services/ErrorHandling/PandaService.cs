/*
 * Maps Panda service HTTP statuses to a RequestStatus on a fresh response object, and logs Panda
 * error bodies. MapStatusCodeToResponse builds the requested ServiceResponse type and sets only
 * its StatusCode, leaving the rest to the caller. PandaError deserializes the body into the nested
 * PandaErrorResponse shape. It then writes either a structured error event or, when the body lacks
 * that shape, the raw body.
 */
using SolraBex.Diagnostics.Logging;
using SolraBex.Utility;
using System.Net;

namespace SolraBex.Services.ErrorHandling
{
    public static class PandaService
    {
        
        /// <summary>
        /// Expected JSON shape: a top-level requestId beside a request object that holds the error
        /// with its code, message and detail. Being internal, it is visible only inside this
        /// assembly.
        /// </summary>
        internal class PandaErrorResponse
        {
            public PandaErrorResponse() { }
            public Request request { get; set; }
            public string requestId { get; set; }

            public class PandaError
            {
                public PandaError() { }
                public string code { get; set; }
                public string detail { get; set; }
                public string message { get; set; }
            }
            public class Request
            {
                public Request() { }
                public PandaError error { get; set; }
            }
        }

        private static class LogEvents
        {
            public static LogEventTemplate ErrorResponse;
            public static LogEventTemplate UnrecognizedErrorResponse;

            static LogEvents()
            {
                ErrorResponse = new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "ErrorResponse",
                    Message = "Method={0}, Code={1}, Message={2}, Detail={3}, RequestId={4}, HttpStatusCode={5}"
                }.Build();

                UnrecognizedErrorResponse = new LogEventTemplate.Builder
                {
                    Level = Level.Warn,
                    Name = "UnrecognizedErrorResponse",
                    Message = "Method={0}, HttpStatusCode={1}, ResponseData={2}"
                }.Build();
            }
        }

        /// <summary>
        /// The new() constraint lets the method create T itself. Every status outside the listed
        /// cases, for example 404, ends as Fatal rather than Unknown.
        /// </summary>
        public static T MapStatusCodeToResponse<T>(HttpStatusCode statusCode) where T : ServiceResponse, new()
        {
            T result = new T();

            switch (statusCode)
            {
                case HttpStatusCode.Unauthorized: //401
                    result.StatusCode = RequestStatus.Unauthorized;
                    break;

                case HttpStatusCode.BadRequest: //400
                    result.StatusCode = RequestStatus.Unauthorized;
                    break;

                case HttpStatusCode.NotImplemented: //501
                    result.StatusCode = RequestStatus.Fatal;
                    break;

                case HttpStatusCode.InternalServerError: //500
                // The server-side 500 and 503 are both retried later, while 408 below is retried
                // at once.
                case HttpStatusCode.ServiceUnavailable: //503
                    result.StatusCode = RequestStatus.RetryLater;
                    break;

                case HttpStatusCode.RequestTimeout: //408
                    result.StatusCode = RequestStatus.RetryNow;
                    break;

                default:
                    result.StatusCode = RequestStatus.Fatal;
                    break;
            }

            return result;
        }

        /// <summary>
        /// The structured event is written only when the body parses and contains a request object
        /// with its error.
        /// Otherwise the raw responseData is logged as-is under the Warn-level event.
        /// </summary>
        public static void PandaError(this Logger log, string method, HttpStatusCode statusCode, string responseData)
        {
            // Three null checks are needed because request and error are separate nested objects.
            // A body such as {"requestId":"x"} parses but has no request, so it takes the Warn
            // branch with the raw text.
            PandaErrorResponse pandaErrorResponse = JsonUtil.DeserializeObject<PandaErrorResponse>(responseData);

            if (pandaErrorResponse != null && pandaErrorResponse.request != null && pandaErrorResponse.request.error != null)
            {
                // Arguments follow the template order: code, message, detail and requestId, with
                // the status last.
                log.Event(LogEvents.ErrorResponse, method, pandaErrorResponse.request.error.code, pandaErrorResponse.request.error.message, pandaErrorResponse.request.error.detail, pandaErrorResponse.requestId, statusCode);
            }
            else
            {
                log.Event(LogEvents.UnrecognizedErrorResponse, method, statusCode, responseData);
            }
        }
    }
}
