/*
 * Writes business metrics from a shared message bus to rolling log files and lets callers ask for
 * a roll. Start opens or creates the configured folder, builds a rolling writer with the bus as
 * its command stream, and keeps the writer's roll command. Roll sends that command to the sink
 * given to Start. It does nothing before Start runs or if no sink was passed.
 */
using System;
using System.Linq;
using System.Reactive.Concurrency;
using System.Reactive.Linq;

using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging.Metrics;

using PCLStorage;

namespace SolraBex.Diagnostics.Logging.Backends
{
    public class BusinessMetricLogger
    {
        private static IObserver<object> _commandSink;
        /// <summary>
        /// Null until Start copies the writer's RollLogCommand into it.
        /// </summary>
        private static object _rollCommand;

        public BusinessMetricLogger()
        {
        }

        public static void Roll()
        {
            if (_commandSink != null)
            {
                _commandSink.OnNext(_rollCommand);
            }
        }

        public static void Start(IObservable<object> bus, IObserver<object> commandSink = null)
        {
            _commandSink = commandSink;

            // Reading Result below blocks Start until the folder exists.
            var cf = FileSystem.Current.LocalStorage.CreateFolderAsync(BusinessMetricsConfiguration.LogRoot.ValueAsPath, CreationCollisionOption.OpenIfExists);
            var writer = new RollingFileWriter.Builder
                             {
                                 LogDir = cf.Result,
                                 FileNamePattern = BusinessMetricsConfiguration.LogName,
                                 MaxPerFileBytes = BusinessMetricsConfiguration.MaxPerFileBytes,
                                 MaxFileCount = BusinessMetricsConfiguration.MaxLogFiles,
                                 CommandStream = bus
                             }.Build();
            _rollCommand = writer.RollLogCommand;
            
            // Only BusinessMetric objects pass, and they are written off the publishing thread.
            bus.OfType<BusinessMetric>().ObserveOn(NewThreadScheduler.Default).Subscribe(ev =>
            {
                // A failed write drops only that entry and leaves the subscription running.
                try
                {
                    writer.WriteLine(ev.ToString());
                    writer.Flush();
                }
                catch (Exception)
                {
                    ;
                }
            }, () =>
            {
                if (writer != null)
                {
                    // When the bus completes, the writer is disposed only after the pending flush
                    // finishes.
                    writer.FlushAsync().ContinueWith(_ => writer.Dispose());
                }
            });
        }
    }
}
