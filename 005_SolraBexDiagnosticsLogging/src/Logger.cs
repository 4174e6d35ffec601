namespace SolraBex.Diagnostics.Logging
{
    using Metrics;
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// A Logger is obtained via a call to <see cref="LogManager.GetLogger(Type)"/>
    /// </summary>
    public class Logger
    {
        /// <summary>
        /// A reference to the observer (log sink) that will receive all the log events.
        /// </summary>
        private readonly IObserver<LogEvent> _logStream;

        /// <summary>
        /// A reference to the name of the type
        /// </summary>
        private readonly string _typeName;

        /// <summary>
        /// Initializes a new instance of the <see cref="Logger" /> class.
        /// </summary>
        /// <remarks>
        /// Logger instances are not thread safe.
        /// </remarks>
        /// <param name="forType">For type.</param>
        /// <param name="logStream">The log stream.</param>
        internal Logger(Type forType, IObserver<LogEvent> logStream)
        {
            this._logStream = logStream;
            // Only the text after the last dot before any type arguments is kept, so
            // "A.B.Outer+Inner" becomes "Outer+Inner"; a null type throws here.
            this._typeName = forType.ToString().Split('[')[0].Split('.').Last();
        }

        /// <summary>
        /// Counts the business metric / increments the count on the metric template and sends a new BusinessMetric class to the "wire"
        /// </summary>
        /// <typeparam name="T">BusinessMetric Key type</typeparam>
        /// <param name="metricTemplate">The metric template.</param>
        /// <param name="counters">The metric counters.</param>
        /// <param name="parameters">The parameters.</param>
        public void BusinessMetric<T>(MetricTemplate metricTemplate, IDictionary<T, object> counters, params object[] parameters)
        {
            // The count is raised before the event is created so the event's recorded hit count
            // includes this report.
            metricTemplate.IncrementCount();
            var ev = new BusinessMetric<T>(metricTemplate, this._typeName, counters, parameters);
            this._logStream.OnNext(ev);
        }

        /// <summary>
        /// Event logs the specified event template.
        /// </summary>
        /// <param name="eventTemplate">The event template.</param>
        /// <param name="parameters">The parameters.</param>
        public void Event(LogEventTemplate eventTemplate, params object[] parameters)
        {
            // The null selects the overload taking an exception, so parameters are not mistaken
            // for one.
            Event(eventTemplate, null, parameters);
        }

        /// <summary>
        /// Event logs the specified event template.
        /// </summary>
        /// <param name="eventTemplate">The event template.</param>
        /// <param name="ex">The exception (if any).</param>
        /// <param name="parameters">The parameters.</param>
        public void Event(LogEventTemplate eventTemplate, Exception ex, params object[] parameters)
        {
            eventTemplate.IncrementCount();
            var ev = new LogEvent(eventTemplate, this._typeName, ex, parameters);
            // OnNext runs synchronously on the caller's thread, so a slow or throwing sink delays
            // or fails the caller.
            this._logStream.OnNext(ev);        
        }

        /// <summary>
        /// Counts the health metric / increments the count on the HealthMetric template and sends a new HealthMetric class to the "wire"
        /// </summary>
        /// <typeparam name="T">HealthMetric Key type</typeparam>
        /// <param name="metricTemplate">The metric template.</param>
        /// <param name="counters">The metric counters.</param>
        /// <param name="parameters">The parameters.</param>
        public void HealthMetric<T>(MetricTemplate metricTemplate, IDictionary<T, object> counters, params object[] parameters)
        {
            metricTemplate.IncrementCount();
            var ev = new HealthMetric<T>(metricTemplate, this._typeName, counters, parameters);
            this._logStream.OnNext(ev);
        }

        /// <summary>
        /// Build HealthMetric and return string representation
        /// </summary>
        /// <typeparam name="T">HealthMetric Key type</typeparam>
        /// <param name="metricTemplate">The metric template.</param>
        /// <param name="counters">The metric counters.</param>
        /// <param name="parameters">The parameters.</param>
        public string GetHealthMetricFormatted<T>(MetricTemplate metricTemplate, IDictionary<T, object> counters, params object[] parameters)
        {
            // This raises the template count like a report does but never reaches the sink, so
            // counts can run ahead of emitted lines.
            metricTemplate.IncrementCount();
            var ev = new HealthMetric<T>(metricTemplate, this._typeName, counters, parameters);
            // ToString triggers the lazy formatting immediately and caches it on this short-lived
            // event.
            return ev.ToString();
        }
    }
}
