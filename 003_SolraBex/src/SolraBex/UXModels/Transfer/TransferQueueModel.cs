/*
 * Base model for a transfer queue that raises change notifications through ReactiveUI. It holds a
 * network detector, which is set only in the constructor, and a count of completed transfers that
 * Reset returns to zero. Subclasses supply the maximum number of transfers as a configurable value
 * and can extend Reset.
 */
using SolraBex.Configuration;
using Amazon.Auth.Map;
using SolraBex.Diagnostics.Logging;
using Platform.Diagnostics;
using ReactiveUI;

namespace SolraBex.UXModels.Transfer
{
    public abstract class TransferQueueModel : ReactiveObject
    {
        #region Instance Variables

        private long _totalCompleted;

        #endregion

        #region Properties

        protected abstract Configurable<int> MaxTransfers { get; }

        #endregion

        #region Constructors

        protected TransferQueueModel(INetworkDetector detector)
        {
            NetworkDetector = Require.IsNotNull(detector);
        }

        #endregion

        #region Methods

        public virtual void Reset()
        {
            TotalCompleted = 0;
        }

        public long TotalCompleted
        {
            get { return _totalCompleted; }
            // RaiseAndSetIfChanged writes and notifies only when the new count differs from the
            // stored one, so assigning the same value raises no change event.
            set { this.RaiseAndSetIfChanged(ref _totalCompleted, value); }
        }

        public INetworkDetector NetworkDetector { get; private set; }

        #endregion

        #region Subclasses

        private static class LogEvents
        {
            public static LogEventTemplate TransferQueueModelError;

            static LogEvents()
            {
                TransferQueueModelError = new LogEventTemplate.Builder
                {
                    Name = "TransferQueueModelError",
                    Level = Level.Warn
                }.Build();
            }
        }

        #endregion

        private static Logger _log = LogManager.GetLogger(typeof(TransferQueueModel));
    }
}
