namespace SolraBex.Diagnostics.Logging.Metrics
{
    /// <summary>
    /// MetricTemplate is a simple log event template for Metrics
    /// </summary>
    public class MetricTemplate : LogEventTemplate
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetricTemplate"/> class.
        /// </summary>
        /// <param name="builder">The builder.</param>
        public MetricTemplate(Builder builder)
            : base(builder)
        {
        }

        /// <summary>
        /// Builds the template - still using the base class builder.
        /// </summary>
        public new class Builder : LogEventTemplate.Builder
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Builder"/> class.
            /// </summary>
            public Builder()
            {
            }

            /// <summary>
            /// Builds the MetricTemplate
            /// </summary>
            /// <returns>A new MetricTemplate</returns>
            public MetricTemplate Build()
            {
                // No name check runs here, unlike the base Build, so a metric template can be
                // built with a null or empty name.
                return new MetricTemplate(this);
            }
        }
    }
}
