using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using Newtonsoft.Json;
using SolraBex.Services.ErrorHandling;

namespace SolraBex.Services
{
    /// <summary>
    /// The JSON the services send and read. Null members are left out of what is sent, so a
    /// cleared member stays unchanged on the server.
    /// </summary>
    public static class JsonUtil
    {
        private static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore
        };

        public static HttpContent AsJsonHttpContent(object value)
        {
            return new StringContent(GetJsonString(value), Encoding.UTF8, "application/json");
        }

        /// <summary>
        /// Returns default(T) for an empty body or one that does not parse, after logging it.
        /// </summary>
        public static T DeserializeObject<T>(string json, [CallerMemberName] string caller = "")
        {
            return General.JsonParseResponseString<T>(json, caller);
        }

        public static byte[] GetJsonData(string json)
        {
            return Encoding.UTF8.GetBytes(json);
        }

        public static string GetJsonString(object value)
        {
            return JsonConvert.SerializeObject(value, Settings);
        }
    }
}
