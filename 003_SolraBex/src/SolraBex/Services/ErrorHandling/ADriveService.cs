/*
 * Turns ADrive service failures into log events and retry decisions. ADriveFailure is a Logger
 * extension that reads a JSON error body into ADriveErrorResponse and logs either its request id,
 * code and message, or just the method and status. MapStatusCode tries the body as JSON first and
 * then as XML, through General and the S3 error contract. It picks a RequestStatus from the HTTP
 * status and uses the parsed error code only to split 400 responses.
 */
using SolraBex.Diagnostics.Logging;
using SolraBex.Utility;
using System;
using System.Net;
using System.Net.Http;

namespace SolraBex.Services.ErrorHandling
{
    public static class ADriveService
    {
        private static readonly Logger _log = LogManager.GetLogger(typeof(ADriveService));
        /// <summary>
        /// Error codes are compared exactly, and case matters. ErrorObjectExists is looked for in
        /// the JSON error and ErrorRequestTimeout in the XML one.
        /// </summary>
        public const string ErrorObjectExists = "ObjectAlreadyExistsException";
        public const string ErrorRequestTimeout = "RequestTimeout";
        public const string ErrorStorageLimit = "StorageLimitException";

        /// <summary>
        /// The static constructor builds these templates once, the first time one is read, and
        /// every call shares them.
        /// </summary>
        private static class LogEvents
        {
            public static LogEventTemplate ParsingFailure;
            public static LogEventTemplate ServiceError;
            public static LogEventTemplate UnknownServiceError;

            static LogEvents()
            {
                ParsingFailure = new LogEventTemplate.Builder
                {
                    Level = Level.Warn,
                    Name = "ParsingFailure",
                    Message = "Source: '{0}', Data: '{1}'"
                }.Build();
                ServiceError = new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "ADriveServiceError",
                    Message = "method={0}, statusCode={1}, requestId={2}, code={3}, message={4}"
                }.Build();
                UnknownServiceError = new LogEventTemplate.Builder
                {
                    Level = Level.Warn,
                    Name = "ADriveServiceErrorUnknown",
                    Message = "method={0}, statusCode={1}"
                }.Build();
            }
        }

        /// <summary>
        /// Logs the parsed request id, code and message when the body deserializes to an
        /// ADriveErrorResponse with an error object. For a null or empty body, or one that yields null
        /// or no error object, it logs only the method and status.
        /// </summary>
        public static void ADriveFailure(this Logger log, string methodName, HttpStatusCode statusCode, string responseString = null)
        {
            // Set only when the structured event is written, so each call logs exactly one of the
            // two events.
            bool logged = false;
            if (!String.IsNullOrEmpty(responseString))
            {
                var response = JsonUtil.DeserializeObject<ADriveErrorResponse>(responseString);
                if (response != null && response.Error != null)
                {
                    logged = true;
                    log.Event(LogEvents.ServiceError, methodName, statusCode, response.RequestId, response.Error.Code, response.Error.Message);
                }
            }
            if (!logged)
            {
                log.Event(LogEvents.UnknownServiceError, methodName, statusCode);
            }
        }

        public static RequestStatus MapStatusCode(HttpStatusCode statusCode, string responseData = "")
        {
            ADriveErrorResponse jsonErrorResponse = null;
            S3.PostErrorResponse xmlErrorResponse = null;

            if (!string.IsNullOrEmpty(responseData))
            {
                // An XML body is not JSON, so parsing it throws a JsonException. General catches
                // and logs it and returns null, which lets the XML attempt run. A JSON body with
                // no Error member still parses to a non-null object, so XML is then not tried.
                jsonErrorResponse = General.JsonParseResponseString<ADriveErrorResponse>(responseData, "MapStatusCode");
                if (jsonErrorResponse == null)
                {
                    xmlErrorResponse = General.XmlParseResponseString<S3.PostErrorResponse>(responseData, "MapStatusCode");
                }
            }

            RequestStatus result = RequestStatus.Unknown;
            switch (statusCode)
            {
                // A 400 is split by its body. An XML error with code RequestTimeout is retried at
                // once. A JSON error with code ObjectAlreadyExistsException means the object
                // already exists. Any other body, or one that did not parse, is fatal. At most one
                // of the two parsed objects can be non-null.
                case HttpStatusCode.BadRequest:
                    if (xmlErrorResponse != null && xmlErrorResponse.Code == ErrorRequestTimeout)
                    {
                        result = RequestStatus.RetryNow;
                    }
                    else if (jsonErrorResponse != null && jsonErrorResponse.Error != null && jsonErrorResponse.Error.Code == ErrorObjectExists)
                    {
                        result = RequestStatus.ObjectExists;
                    }
                    else
                    {
                        result = RequestStatus.Fatal;
                    }
                    break;

                // 403 and 408 are retried immediately, 503 is left for a later retry, and 401 is
                // reported as unauthorized.
                case HttpStatusCode.Forbidden:
                    result = RequestStatus.RetryNow;
                    break;

                case HttpStatusCode.RequestTimeout:
                    result = RequestStatus.RetryNow;
                    break;

                case HttpStatusCode.ServiceUnavailable:
                    result = RequestStatus.RetryLater;
                    break;

                case HttpStatusCode.Unauthorized:
                    result = RequestStatus.Unauthorized;
                    break;

                // Any other status, such as 404 or 500, becomes Unknown and is logged through this
                // class's own logger without the body.
                default:
                    result = RequestStatus.Unknown;
                    _log.Event(LogEvents.UnknownServiceError, "MapStatusCode", statusCode);
                    break;
            }

            return result;
        }
    }

    /// <summary>
    /// JSON shape of an ADrive error: a nested Error object beside a top-level RequestId.
    /// </summary>
    public class ADriveErrorResponse
    {
        public ADriveErrorResponse() { }
        public ADriveError Error { get; set; }
        public string RequestId { get; set; }

        public override string ToString()
        {
            return String.Format("requestId: {0}, code: {1}, message: {2}, type: {3}", RequestId, Error.Code, Error.Message, Error.Type);
        }

        public class ADriveError
        {
            public ADriveError() { }
            public string Code { get; set; }
            public string Message { get; set; }
            public string Type { get; set; }
        }
    }
}
