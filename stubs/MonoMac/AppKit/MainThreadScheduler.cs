// Stand-in for ReactiveUI's Cocoa platform: when an app starts, RxApp.MainThreadScheduler becomes the main run loop,
// a scheduler whose work runs on the main-thread queue (BeginInvokeOnMainThread).
using System.Reactive.Concurrency;
using System.Threading;
using ReactiveUI;

namespace MonoMac.AppKit
{
    static class MainThreadScheduler
    {
        internal static void Register()
        {
            RxApp.MainThreadScheduler = new SynchronizationContextScheduler(new MainQueue());
        }

        class MainQueue : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                NSApplication.SharedApplication.BeginInvokeOnMainThread(() => d(state));
            }
        }
    }
}
