using System;
using SolraBex.Diagnostics;
using System.Timers;
using SolraBex.Diagnostics.Logging;

namespace SolraBex.Utility
{
    /// <summary>
    /// A wrapper around the .NET Timer to address issues we are seeing with time not exactly
    /// where it should be due to timer pauses etc.
    /// </summary>
    public class SchedulerTimer : IDisposable
    {
        private static Logger _log = LogManager.GetLogger(typeof(SchedulerTimer));
        DateTime _lastReset;
        Timer _timer;

        public SchedulerTimer()
        {
            // Interval is one millisecond over ten seconds. The timer only polls; the real idle
            // length is the Interval property.
            _timer = new Timer();
            _timer.Enabled = false;
            _timer.AutoReset = false;

            _timer.Elapsed += HandleElapsed;
            _timer.Interval = TimeSpan.FromSeconds(10).TotalMilliseconds + 1;

            // Overwrites the earlier false, so the timer fires every poll until stopped.
            _timer.AutoReset = true;
            _lastReset = DateTime.Now;
        }

        public event EventHandler IntervalElapsed;

        /// <summary>
        /// Defaults to zero, which makes every poll raise IntervalElapsed.
        /// </summary>
        public TimeSpan Interval
        {
            get;
            set;
        }

        /// <summary>
        /// Pushes the time to 0, so the interval elapsed must occur
        /// Call this when another operation has occured, to prevent the time from being.
        /// </summary>
        public void Reset()
        {
            // Only moves the reference time; the underlying timer keeps polling, so a pause in the
            // timer cannot stretch the idle period.
            _lastReset = DateTime.Now;
        }

        public void Start()
        {
            if (_timer != null)
            {
                _lastReset = DateTime.Now;
                _timer.Start();
            }
        }

        public void Stop()
        {
            if (_timer != null)
            {
                _timer.Stop();
            }
        }

        void HandleElapsed(object sender, ElapsedEventArgs e)
        {
            // Compares wall-clock time of the tick against the last reset, so it can be up to one
            // poll period late.
            if (e.SignalTime - _lastReset > Interval)
            {
                if (IntervalElapsed != null)
                {
                    // Raised on a thread-pool thread with the inner timer as sender.
                    IntervalElapsed(sender, e);
                }
            }
        }

        static class LogEvents
        {
            public static LogEventTemplate TimerError;

            static LogEvents()
            {
                LogEvents.TimerError = new LogEventTemplate.Builder()
                {
                    Level = Level.Error,
                    Name = "TimerError"
                }
                .Build();
            }
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Dispose();
            }
        }
    }
}
