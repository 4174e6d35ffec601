/*
 * Parses service response bodies into typed objects, from JSON with Json.NET or from XML with
 * DataContractSerializer. Both methods return default(T) for a null or empty string and for a body
 * that fails to parse. Instead of throwing, they log the failure with the caller's name and the
 * raw body, so callers test the result against null.
 */
using SolraBex.Diagnostics.Logging;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml;

namespace SolraBex.Services.ErrorHandling
{
    public class General
    {
        public General() { }

        private static class LogEvents
        {
            public static LogEventTemplate JsonParsingFailure;
            public static LogEventTemplate XmlParsingError;

            static LogEvents()
            {
                JsonParsingFailure = new LogEventTemplate.Builder
                {
                    Level = Level.Warn,
                    Name = "ParsingFailure",
                    Message = "Caller: {0}, Data: {1}"
                }.Build();

                XmlParsingError = new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "XmlParsingError",
                    Message = "Caller: {0}, Data: {1}"
                }.Build();
            }
        }

        private static Logger _log = LogManager.GetLogger(typeof(General));

        /// <summary>
        /// When caller is omitted, the compiler fills in the calling member's name; for example, a
        /// call from S3Failure logs Caller: S3Failure. Only JsonException is caught, and any other
        /// exception reaches the caller.
        /// </summary>
        public static T JsonParseResponseString<T>(string responseString, [CallerMemberName] string caller = "")
        {
            T resultObject = default(T);

            if (!string.IsNullOrEmpty(responseString))
            {
                try
                {
                    resultObject = JsonConvert.DeserializeObject<T>(responseString);
                }
                catch (JsonException jEx)
                {
                    _log.Event(LogEvents.JsonParsingFailure, jEx, caller, responseString);
                }
            }

            // For a reference type T, this is null whenever nothing was parsed.
            return resultObject;
        }

        /// <summary>
        /// Converts an xml string to a strongly type object. The member of the passed in type should be decorated with DataContract, and DataMember attributes.
        /// </summary>
        /// <typeparam name="T">The strongly type object</typeparam>
        /// <param name="responseString">Xml string representing the strongly type.</param>
        /// <param name="caller">The function or method caller, supplied by the compiler</param>
        /// <returns></returns>
        public static T XmlParseResponseString<T>(string responseString, [CallerMemberName] string caller = "")
        {
            T resultObject = default(T);

            if (!string.IsNullOrEmpty(responseString))
            {
                try
                {
                    // ReadObject needs the root element to match the contract's name and
                    // namespace. A mismatch throws, is caught below like any other exception, and
                    // yields default(T).
                    DataContractSerializer dataContractSerializer = new DataContractSerializer(typeof(T));
                    using (XmlReader xmlReader = XmlReader.Create(new StringReader(responseString)))
                    {
                        resultObject = (T)dataContractSerializer.ReadObject(xmlReader);
                    }
                }
                catch (Exception ex)
                {
                    // Logged at Error level, while the JSON failure above is logged at Warn.
                    _log.Event(LogEvents.XmlParsingError, ex, caller, responseString);
                }
            }

            return resultObject;
        }
    }
}
