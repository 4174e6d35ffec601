/*
 * Handles S3 XML errors. PostErrorResponse is the data contract for an Error document, and
 * MapStatusCode turns an HTTP status into a RequestStatus. The S3Failure Logger extension parses
 * the body through General.XmlParseResponseString and logs either the parsed error or the raw
 * body. ADriveService reuses PostErrorResponse for its XML fallback.
 */
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.ErrorHandling;
using System;
using System.Net;
using System.Runtime.Serialization;

namespace SolraBex.Services.ErrorHandling
{
    public static class S3
    {
        private static class LogEvents
        {
            public static LogEventTemplate ServiceError;
            public static LogEventTemplate UnknownServiceError;

            static LogEvents()
            {
                ServiceError = new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "S3Error",
                    Message = "method: {0}, statusCode: {1}, {2}"
                }.Build();
                UnknownServiceError = new LogEventTemplate.Builder
                {
                    Level = Level.Warn,
                    Name = "S3ErrorUnknown",
                    Message = "method: {0}, statusCode: {1}, responseBody: {2}"
                }.Build();
            }
        }

        private static Logger _log = LogManager.GetLogger(typeof(S3));

        /// <summary>
        /// The contract name makes the serializer expect a root element named Error. The members
        /// are declared in alphabetical order, which is the order the serializer reads them in by
        /// default.
        /// </summary>
        [DataContract(Name = "Error")]
        public class PostErrorResponse
        {
            [DataMember]
            public string Code { get; set; }

            [DataMember]
            public string HostId { get; set; }

            [DataMember]
            public string Message { get; set; }

            [DataMember]
            public string RequestId { get; set; }

            /// <summary>
            /// Produces the single value that S3Failure passes to the third placeholder of the
            /// error event.
            /// </summary>
            public override string ToString()
            {
                return String.Format("requestId: {0}, code: {1}, message: {2}, hostId: {3}", RequestId, Code, Message, HostId);
            }
        }

        public static RequestStatus MapStatusCode(HttpStatusCode statusCode)
        {
            RequestStatus result = RequestStatus.Unknown;

            switch (statusCode)
            {
                // 401 and 403 are retried later and 408 at once; every other status, including 400
                // and 500, is treated as fatal.
                case HttpStatusCode.Unauthorized:  //401
                case HttpStatusCode.Forbidden:  //403
                    result = RequestStatus.RetryLater;
                    break;

                case HttpStatusCode.RequestTimeout: //408
                    result = RequestStatus.RetryNow;
                    break;

                case HttpStatusCode.ServiceUnavailable: //503
                    result = RequestStatus.RetryLater;
                    break;

                default:
                    result = RequestStatus.Fatal;
                    break;
            }

            return result;
        }
        public static void S3Failure(this Logger log, string methodName, HttpStatusCode statusCode, string responseString = null)
        {
            bool logged = false;
            if (!String.IsNullOrEmpty(responseString))
            {
                // No caller argument is passed, so the compiler supplies S3Failure as the name in
                // any parse-error log. Any non-null result counts, even one whose fields are all
                // empty.
                var response = General.XmlParseResponseString<PostErrorResponse>(responseString);
                if (response != null)
                {
                    logged = true;
                    log.Event(LogEvents.ServiceError, methodName, statusCode, response);
                }
            }
            // Reached for a null or empty body and for XML that failed to parse. responseString is
            // logged as it is and may be null.
            if (!logged)
            {
                log.Event(LogEvents.UnknownServiceError, methodName, statusCode, responseString);
            }
        }
    }
}
