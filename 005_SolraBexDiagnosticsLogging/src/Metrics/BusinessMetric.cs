namespace SolraBex.Diagnostics.Logging.Metrics
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;
    using System.Collections.Generic;

    /// <summary>
    /// BusinessMetrics are post processing metrics created by Business Intelligence or Data Engineering, designed to
    /// help determine the health of the service.
    /// 
    /// All values are converted to string representation using Json.
    /// </summary>
    /// <typeparam name="T">The enumeration type of the keys of the "counters" dictionary"</typeparam>
    public class BusinessMetric<T> : Metric<T>, BusinessMetric
    {
        /// <summary>
        /// The converters to use for the JSON serializer.
        /// </summary>
        private static JsonConverter[] _converters;

        /// <summary>
        /// Initializes a new instance of the <see cref="BusinessMetric{T}"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="counters">The counters.</param>
        /// <param name="parameters">The parameters.</param>
        public BusinessMetric(MetricTemplate template, string typeName, IDictionary<T, object> counters, params object[] parameters)
            : base(template, typeName, counters, parameters)
        {
        }

        /// <summary>
        /// The actual format method.  Serializes the "counters" using Json.
        /// </summary>
        /// <returns>
        /// A formatted log message string
        /// </returns>
        protected override string Format()
        {
            // Only the counters are serialized, so the message, parameters, level, name and type
            // name never appear in a business metric line. A null counters dictionary serializes
            // as the JSON literal null.
            return JsonConvert.SerializeObject(Counters, Formatting.None, _converters);
        }

        /// <summary>
        /// Initializes the <see cref="BusinessMetric"/> class.
        /// </summary>
        static BusinessMetric()
        {
            // StringEnumConverter writes enum keys and values by name rather than number, so a
            // counter keyed by an enum member appears as its member name; the array is shared by
            // every closed type of BusinessMetric.
            _converters = new JsonConverter[]{new StringEnumConverter() };
        }
    }

    /// <summary>
    /// Marks every business metric, whatever its key type, so a log stream can be filtered on it.
    /// </summary>
    public interface BusinessMetric
    {
    }
}
