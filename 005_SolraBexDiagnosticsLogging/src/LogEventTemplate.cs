namespace SolraBex.Diagnostics.Logging
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    /// <summary>
    /// The LogEventTemplate is partof a larger structure that reduces the memory requirements of a LogEvent
    /// by static-izing common elements of a LogEvent.
    /// </summary>
    public class LogEventTemplate
    {
        /// <summary>
        /// The count of occurences of this LogEvent.
        /// </summary>
        private long count;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogEventTemplate"/> class.
        /// </summary>
        /// <param name="builder">The builder containing common information about a type of log event.</param>
        protected LogEventTemplate(Builder builder)
        {
            // Values are copied, so changing the builder after Build does not alter templates
            // already built.
            this.Level = builder.Level;
            this.Name = builder.Name;
            this.Message = builder.Message;
        }

        /// <summary>
        /// Gets the number of times this log event has been triggered.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        public long Count
        {
            get
            {
                return this.count;
            }
        }

        /// <summary>
        /// Gets the level of the log event.
        /// </summary>
        /// <value>
        /// The level.
        /// </value>
        public Level Level { get; private set; }

        /// <summary>
        /// Gets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message { get; private set; }

        /// <summary>
        /// Gets the name of the log event.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name { get; private set; }

        /// <summary>
        /// Increments the count of times this log event has been triggered.
        /// </summary>
        /// <returns>The incremented count.</returns>
        public long IncrementCount()
        {
            // Interlocked keeps the count exact when several loggers on different threads report
            // the same shared template.
            return Interlocked.Increment(ref this.count);
        }

        /// <summary>
        /// Builder class for the LogEventTemplate providing access to helper functions to set required and optional values for the associated log event.
        /// </summary>
        public class Builder
        {
            /// <summary>
            /// Initializes a new instance of the <see cref="Builder"/> class.
            /// </summary>
            public Builder()
            {
            }

            /// <summary>
            /// Gets or sets the level.
            /// </summary>
            /// <value>
            /// The level.
            /// </value>
            public Level Level { get; set; }

            /// <summary>
            /// Gets or sets the formatting string used to format the log event to string.
            /// </summary>
            /// <value>
            /// The message.
            /// </value>
            public string Message { get; set; }

            /// <summary>
            /// Gets or sets the name.  This value is the top-level category of the log event.
            /// </summary>
            /// <value>
            /// The name.
            /// </value>
            public string Name { get; set; }

            /// <summary>
            /// Builds this instance.
            /// </summary>
            /// <returns>A new instance of a LogEventTemplate using the template</returns>
            /// <exception cref="System.ArgumentNullException">Name is a required property</exception>
            [SuppressMessage(
                "Microsoft.Design",
                "CA1062:Validate arguments of public methods",
                MessageId = "0",
                Justification = "Jordan and Casey thought it was a good idea to ignore .Net Framework code guidelines.  This is a Team Decision and will not be changed.")]
            public LogEventTemplate Build()
            {
                // Only the name is checked; level defaults to Debug and the message may be null.
                // The text given becomes the parameter name of the exception, not its message.
                if (string.IsNullOrEmpty(this.Name))
                {
                    throw new ArgumentNullException("Name is a required property");
                }

                // MetricTemplate.Builder hides this method, so calling Build through a base-typed
                // reference returns a plain LogEventTemplate instead.
                return new LogEventTemplate(this);
            }
        }
    }
}
