/*
 * Writes health metrics from a shared message bus to rolling log files and lets callers ask for a
 * roll. Start opens or creates the configured folder, builds a rolling writer with the bus as its
 * command stream, and keeps its roll command. Roll sends that command to the sink given to Start.
 * Each HealthMetric is written and flushed on a new thread, and completion flushes and then
 * disposes the writer.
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
    public static class HealthMetricLogger
    {
        private static IObserver<object> _commandSink;
        /// <summary>
        /// Null until Start stores the writer's RollLogCommand.
        /// </summary>
        private static object _rollCommand;

        /// <summary>
        /// Does nothing before Start runs, or when Start got no sink.
        /// </summary>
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

            var cf = FileSystem.Current.LocalStorage.CreateFolderAsync(HealthMetricsConfiguration.LogRoot.ValueAsPath, CreationCollisionOption.OpenIfExists);
            var writer = new RollingFileWriter.Builder
            {
                LogDir = cf.Result,
                FileNamePattern = HealthMetricsConfiguration.LogName,
                MaxPerFileBytes = HealthMetricsConfiguration.MaxPerFileBytes,
                MaxFileCount = HealthMetricsConfiguration.MaxLogFiles,
                CommandStream = bus
            }.Build();
            _rollCommand = writer.RollLogCommand;
            
            // Only HealthMetric objects are written.
            bus.OfType<HealthMetric>().ObserveOn(NewThreadScheduler.Default).Subscribe(ev =>
            {
                try
                {
                    writer.WriteLine(ev.ToString());
                    writer.Flush();
                }
                catch (Exception)
                {
                    // A failed write drops that entry and the stream keeps running.
                    ;
                }
            }, () =>
            {
                if (writer != null)
                {
                    writer.FlushAsync().ContinueWith(_ => writer.Dispose());
                }
            });
        }
    }
}
