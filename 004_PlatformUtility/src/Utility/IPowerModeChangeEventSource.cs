using System;

namespace Platform.Utility
{
    /// <summary>
    /// Both events carry only plain EventArgs through EventHandler.
    /// </summary>
    public interface IPowerModeChangeEventSource
    {
        event EventHandler Suspending;
        event EventHandler Resuming;
    }
}
