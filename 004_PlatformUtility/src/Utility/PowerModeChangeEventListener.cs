using System;
using System.Diagnostics;
using System.Threading;

namespace Platform.Utility
{
    /// <summary>
    /// Tells when the machine has slept. The wall clock runs on while the machine sleeps but the
    /// monotonic clock does not, so a check that finds the wall clock ahead by more than
    /// SleepThreshold raises Suspending and then Resuming, both after the wake.
    /// </summary>
    public class PowerModeChangeEventListener : IPowerModeChangeEventSource
    {
        private static readonly TimeSpan CheckInterval = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan SleepThreshold = TimeSpan.FromSeconds(30);

        private readonly Stopwatch _awakeTime = Stopwatch.StartNew();
        private DateTime _lastCheck = DateTime.UtcNow;
        private readonly Timer _timer;

        public PowerModeChangeEventListener()
        {
            // The timer holds a reference to this instance, so it stays alive for the process.
            _timer = new Timer(Check, null, CheckInterval, CheckInterval);
        }

        private void Check(object state)
        {
            var now = DateTime.UtcNow;
            var slept = (now - _lastCheck) - _awakeTime.Elapsed;
            _lastCheck = now;
            _awakeTime.Restart();
            if (slept < SleepThreshold) return;

            var suspending = Suspending;
            if (suspending != null) suspending(this, EventArgs.Empty);
            var resuming = Resuming;
            if (resuming != null) resuming(this, EventArgs.Empty);
        }

        public event EventHandler Suspending;
        public event EventHandler Resuming;
    }
}
