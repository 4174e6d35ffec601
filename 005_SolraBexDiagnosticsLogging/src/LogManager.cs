namespace SolraBex.Diagnostics.Logging
{
    using System;

    /// <summary>
    /// The LogManager class is a static access class to obtain instances of Loggers that have been setup for a given log stream.
    /// </summary>
    public static class LogManager
    {
        /// <summary>
        /// The LogEvent observer (also known as an Rx "Reactive Extensions" IObserver)
        /// </summary>
        private static IObserver<LogEvent> _sink;

        /// <summary>
        /// Attaches an observer of all LogEvents instances emitted by provided loggers.
        /// </summary>
        /// <param name="sink">The LogEvent target.</param>
        public static void Attach(IObserver<LogEvent> sink)
        {
            // Attaching replaces the sink only for loggers obtained afterwards; existing loggers
            // keep the observer they captured. Attaching null makes later GetLogger calls fail.
            LogManager._sink = sink;
        }

        /// <summary>
        /// Gets a logger for the specified type that allows for the generation of LogEvent instances.
        /// </summary>
        /// <param name="forType">The type that has requested a logger.  This type will be the logged type associated with any log events provided.</param>
        /// <returns>A Logger instance.</returns>
        public static Logger GetLogger(Type forType)
        {
            // Loggers capture the sink at creation, so GetLogger must follow Attach; calling it
            // earlier throws instead of yielding a logger that writes nowhere.
            if (LogManager._sink == null)
            {
                throw new InvalidOperationException("LogManager uninitialized - sink cannot be null");
            }

            return new Logger(forType, LogManager._sink);
        }
    }
}
