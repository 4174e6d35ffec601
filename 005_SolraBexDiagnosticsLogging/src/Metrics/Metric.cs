namespace SolraBex.Diagnostics.Logging.Metrics
{
    using System.Collections.Generic;

    /// <summary>
    /// Metric is a log event that contains an additional dictionary of key/value pairs that provide measurement information.
    /// </summary>
    /// <typeparam name="T">The enumerable type of the key value in the counter</typeparam>
    public class Metric<T> : LogEvent
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Metric{T}"/> class.
        /// </summary>
        /// <param name="template">The LogEvent template.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="counters">The counters.</param>
        /// <param name="parameters">The parameters.</param>
        protected Metric(MetricTemplate template, string typeName, IDictionary<T, object> counters, params object[] parameters)
            : base(template, typeName, null, parameters)
        {
            // The dictionary reference is kept, not copied, and formatting is lazy, so changes
            // made by the caller before the first ToString show up in the output.
            this.Counters = counters;
        }

        /// <summary>
        /// Gets the counters.
        /// </summary>
        /// <value>
        /// The counters.
        /// </value>
        public IDictionary<T, object> Counters { get; private set; }
    }
}
