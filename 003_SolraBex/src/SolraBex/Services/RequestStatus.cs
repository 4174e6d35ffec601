/*
 * Lists request outcomes; None is the first member, so it is the default value of an unset
 * RequestStatus.
 */
namespace SolraBex.Services
{
    public enum RequestStatus
    {
        None,
        Duplicate,
        Error,
        Fatal,
        ObjectExists,
        OverQuota,
        RetryLater,
        RetryNow,
        Success,
        ObjectConflict,
        Throttle,
        Unauthorized,
        Unknown
    }
}
