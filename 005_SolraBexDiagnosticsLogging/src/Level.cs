namespace SolraBex.Diagnostics.Logging
{
    /// <summary>
    /// Level describes the output level of a log event
    /// </summary>
    public enum Level
    {
        /// <summary>
        /// Debug is used for verbose output, not normally piped out to a target that is not a file
        /// </summary>
        Debug = 0,

        /// <summary>
        /// Info is used for general information
        /// </summary>
        Info = 1,

        /// <summary>
        /// Warn is used to portray a situation in which not all requirements could be accomplished, a C# exception may be associated with a warning.
        /// </summary>
        Warn = 2,

        /// <summary>
        /// Error indicates that a exceptional situation has occurred and a C# exception should be associated with the circumstance.
        /// </summary>
        Error = 3,

        /// <summary>
        /// Trace is used for the finest grained output, such as single requests
        /// </summary>
        Trace = 4,

        /// <summary>
        /// Verbose is used for detailed output that is more than general information
        /// </summary>
        Verbose = 5,

        /// <summary>
        /// Fatal indicates an error after which the application cannot go on
        /// </summary>
        Fatal = 6,

        /// <summary>
        /// HealthMetric is used for events that report the health of the service
        /// </summary>
        HealthMetric = 7
    }
}
