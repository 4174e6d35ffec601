namespace SolraBex.Diagnostics.Logging.Metrics
{
    using System.Collections.Generic;
    using System.Text;

    /// <summary>
    /// HealthMetric is used to collect infrequent metrics that are used to determine the health of the service
    /// and customer perception of that health.
    /// 
    /// All values are converted to string representation using the ToString on the value of the counters dictionary.
    /// </summary>
    /// <typeparam name="T">The key type of the counters dictionary</typeparam>
    public class HealthMetric<T> : Metric<T>, HealthMetric
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="HealthMetric{T}"/> class.
        /// </summary>
        /// <param name="template">The template, a description of the metric.</param>
        /// <param name="typeName">Name of the type from where the metric was created</param>
        /// <param name="counters">The counters holds the actual data of the metric.</param>
        /// <param name="parameters">The parameters passed into a format string.</param>
        public HealthMetric(MetricTemplate template, string typeName, IDictionary<T, object> counters, params object[] parameters)
            : base(template, typeName, counters, parameters)
        {
        }

        /// <summary>
        /// The actual format method.  Serializes the "counters" using a simple string conversion on the values of the dictionary.
        /// </summary>
        /// <returns>
        /// A formatted log message string
        /// </returns>
        protected override string Format()
        {
            // The level is cut to its first letter, so Debug becomes "D" and Warn "W"; the
            // timestamp is shifted to UTC first, so 14:05:09 at +02:00 prints as 12:05:09.
            return string.Format(
                "{0} CloudDrive: {1} CloudDriveMac:{2}:{3}:{4} - {5}", 
                this.Timestamp.ToUniversalTime().ToString("yyMMdd:HHmmss"), 
                this.Level.ToString().Substring(0, 1), 
                this.Name, 
                this.FormatDictionary(this.Counters), 
                this.TypeName,
                this.Message
            );
        }

        /// <summary>
        /// Formats the dictionary.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <returns>A string containing comma delimited value of the dictionary's key=value</returns>
        private string FormatDictionary(IDictionary<T, object> dictionary)
        {
            // The separator goes before every entry but the first, so no trailing comma is
            // written; an empty dictionary yields an empty string.
            bool doOnce = true;
            StringBuilder builder = new StringBuilder();
            // Entries come out in the dictionary's own enumeration order, which need not be
            // insertion order.
            foreach (var item in dictionary)
            {
                if (doOnce)
                {
                    doOnce = false;
                }
                else
                {
                    builder.Append(", ");
                }

                // Keys and values go through StringBuilder.Append, so a null value adds nothing
                // and {A=1, B=null} renders as "A=1, B=".
                builder.Append(item.Key);
                builder.Append("=");
                builder.Append(item.Value);
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Marks every health metric, whatever its key type, so a log stream can be filtered on it.
    /// </summary>
    public interface HealthMetric
    {
    }
}
