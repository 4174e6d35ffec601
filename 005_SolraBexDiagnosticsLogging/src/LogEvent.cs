namespace SolraBex.Diagnostics.Logging
{
    using System;
    using System.Globalization;

    /// <summary>
    /// A LogEvent is a standard informational log that occurred at some point.  It may or may not have an associated <see cref="Exception"/>.
    /// </summary>
    public class LogEvent
    {
        /// <summary>
        /// A reference to the value to be returned by ToString.
        /// </summary>
        private Lazy<string> _stringValue;

        /// <summary>
        /// A pointer to a template that holds additional information about the log.
        ///     -- While this log event may be one in a set of many, the template contains information about the message that should be pre-formatted.
        /// </summary>
        private LogEventTemplate _template;

        /// <summary>
        /// Initializes a new instance of the <see cref="LogEvent"/> class.
        /// </summary>
        /// <param name="template">The template.</param>
        /// <param name="typeName">Name of the type.</param>
        /// <param name="exception">The exception.</param>
        /// <param name="parameters">The parameters.</param>
        public LogEvent(LogEventTemplate template, string typeName, Exception exception = null, params object[] parameters)
        {
            this._template = template;
            this.TypeName = typeName;
            this.ExceptionToLog = exception;
            this.Params = parameters;

            // The count is copied at construction, so it reflects the template count after the
            // Logger increments it; events built concurrently on one template can copy the same or
            // an out-of-order count.
            this.HitCount = template.Count;
            // The time is taken when the event is built, not when it is formatted or written, so
            // lazy formatting does not shift it.
            this.Timestamp = DateTimeOffset.Now;
            this.ThreadId = Environment.CurrentManagedThreadId;

            // Formatting is deferred until ToString is first called and then cached, so a sink
            // that never reads the text pays no formatting cost and later calls return the same
            // string.
            this._stringValue = new Lazy<string>(() => { return this.Format(); });
        }

        /// <summary>
        /// Gets the exception to log - if any were reported.
        /// </summary>
        /// <value>
        /// The exception to log.
        /// </value>
        public Exception ExceptionToLog { get; private set; }

        /// <summary>
        /// Gets the number of times this log event has been logged.
        /// </summary>
        /// <value>
        /// The hit count.
        /// </value>
        public long HitCount { get; private set; }

        /// <summary>
        /// Gets the level of the associated <see cref="LogEventTemplate"/>.
        /// </summary>
        /// <value>
        /// The level.
        /// </value>
        public Level Level
        {
            get { return this._template.Level; }
        }

        /// <summary>
        /// Gets the message of the associated <see cref="LogEventTemplate"/>.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public string Message
        {
            get { return this._template.Message; }
        }

        /// <summary>
        /// Gets the name of the associated <see cref="LogEventTemplate"/>.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        public string Name
        {
            get { return this._template.Name; }
        }

        /// <summary>
        /// Gets the parameters of the LogEvent - intended to be passed through the formatter.
        /// </summary>
        /// <value>
        /// The parameters.
        /// </value>
        public object[] Params { get; private set; }

        /// <summary>
        /// Gets the thread identifier that received this log event.
        /// </summary>
        /// <value>
        /// The thread identifier.
        /// </value>
        public int ThreadId { get; private set; }

        /// <summary>
        /// Gets the timestamp of the log event.
        /// </summary>
        /// <value>
        /// The timestamp.
        /// </value>
        public DateTimeOffset Timestamp { get; private set; }

        /// <summary>
        /// Gets the typename - the type to which this LogEvent is assoicated.
        /// </summary>
        /// <value>
        /// Name of the type.
        /// </value>
        public string TypeName { get; private set; }

        /// <summary>
        /// Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        /// A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return this._stringValue.Value;
        }

        /// <summary>
        /// Formats this instance into: LEVEL [THREAD ID] TIMESTAMP TYPENAME NAME MESSAGE EXCEPTION STACKTRACE
        /// Override this to change how the string is formatted.
        /// </summary>
        /// <returns>A formatted log message string</returns>
        protected virtual string Format()
        {
            string formattedString = this.Message;

            // If there are parameters - format this message with them.
            if (this.Params != null && this.Params.Length > 0)
            {
                // Format runs once under the Lazy, so clearing the parameters afterwards does not
                // change the cached text; a message whose placeholders exceed the parameter count
                // throws FormatException from ToString.
                formattedString = string.Format(CultureInfo.InvariantCulture, this.Message, this.Params);
                this.Params = new object[0];
            }

            // A template built without a message still formats, with an empty message segment.
            if (formattedString == null)
            {
                formattedString = string.Empty;
            }

            string exceptionStr;
            try
            {
                // Exception.ToString can itself throw, for example from an overridden Message, so
                // a failure here must not break the whole log line.
                exceptionStr = this.ExceptionToLog != null ?
                            this.ExceptionToLog.ToString() : "[No Exception Available]";
            }
            catch (Exception)
            {
                exceptionStr = "Failed to gather exception message";
            }

            // Join uses the current culture for the timestamp, unlike the invariant culture used
            // for the message; a thread id of 7 prints as "[07]".
            return string.Join(
                " ",
                this.Level.ToString().ToUpperInvariant(),
                "[" + string.Format("{0:D2}", this.ThreadId) + "]",
                this.Timestamp,
                this.TypeName,
                this.Name,
                formattedString,
                exceptionStr);
        }
    }
}
