/*
 * Names the crash and unhandled-exception counters; members take implicit values 0 to 8 in
 * declared order, so inserting one renumbers every member after it.
 */
namespace SolraBex.Diagnostics
{
    // Keep this file in sync with ChartsMetricCounters
    public enum CrashMetricCounters
    {
        BackgroundCrash,
        Crashed,
        ForegroundCrash,
        RxAppException,
        UnhandledDispatcherException,
        UnhandledGlobalException,
        UnhandledWinformsException,
        UnhandledWpfException,
        UnobservedTaskException
    }
}
