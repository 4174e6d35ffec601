/*
 * Tracks whether the network is reachable. It combines connect, disconnect and address-change
 * events from an injected source, resume events from a power-mode listener, and an HTTP HEAD probe
 * to a configured address. The probe and the connect and disconnect handlers all write
 * IsAvailable. Its setter keeps a TaskCompletionSource latch in step: the latch completes when the
 * value turns true and is swapped for a fresh one when it turns false. WaitForNetworkAsync awaits
 * that latch, starting a probe first if the latch is still pending. Handlers are attached in the
 * constructor and detached only through UnSubscribe.
 */
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using SolraBex.Utility.Threading;
using Platform.Utility;
using ReactiveUI;
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Utility
{
    public class NetworkDetector : ReactiveObject
    {
        /// <summary>
        /// Read through .Value on every probe in SetNetworkStatus.
        /// </summary>
        public static readonly Configurable<string> NetworkCheckerRemoteAddress = new Configurable<string>(() => NetworkCheckerRemoteAddress, "http://network-check.example/");
        private static Logger _log = LogManager.GetLogger(typeof(NetworkDetector));
        private static class LogEvents
        {
            public static readonly LogEventTemplate NetworkAddressChanged = new LogEventTemplate.Builder()
            {
                Level = Level.Warn,
                Name = "NetworkAddressChanged"
            }.Build();
            public static readonly LogEventTemplate NetworkConnected = new LogEventTemplate.Builder()
            {
                Level = Level.Warn,
                Name = "NetworkConnected"
            }.Build();
            public static readonly LogEventTemplate NetworkDisconnected = new LogEventTemplate.Builder()
            {
                Level = Level.Warn,
                Name = "NetworkDisconnected"
            }.Build();
        }

        private HttpClient _httpClient = new HttpClient();

        /// <summary>
        /// Volatile because probe continuations on other threads replace and read it. A completed
        /// latch means the network was last seen up.
        /// </summary>
        private volatile TaskCompletionSource<bool> _availabilityLatch;

        private PowerModeChangeEventListener _powerModeChangeEventListener;
        private INetworkChangeEventSource _networkChangeListener;

        public NetworkDetector()
            : this(new NetworkChangeEventListener())
        {

        }

        public NetworkDetector(INetworkChangeEventSource eventSource)
        {

            // The latch must exist before the first probe, because the probe's continuation sets
            // IsAvailable, which reads the latch.
            Interlocked.Exchange(ref _availabilityLatch, new TaskCompletionSource<bool>());
            SetNetworkStatus();

            _networkChangeListener = eventSource;
            _powerModeChangeEventListener = new PowerModeChangeEventListener();

            _powerModeChangeEventListener.Resuming += PowerModeResumingEvent;

            eventSource.NetworkAddressChanged += NetworkAddressChangedEvent;
            eventSource.NetworkConnected += NetworkConnectedEvent;
            eventSource.NetworkDisconnected += NetworkDisconnectedEvent;
        }

        public void UnSubscribe()
        {
            _networkChangeListener.NetworkAddressChanged -= NetworkAddressChangedEvent;
            _networkChangeListener.NetworkConnected -= NetworkConnectedEvent;
            _networkChangeListener.NetworkDisconnected -= NetworkDisconnectedEvent;
            _powerModeChangeEventListener.Resuming -= PowerModeResumingEvent;
            _networkChangeListener.Unsubscribe();
        }

        public void PowerModeResumingEvent(object sender, EventArgs args)
        {
            // Copying the delegate first keeps a handler that is removed between the null check
            // and the call from causing a NullReferenceException.
            EventHandler copy = this.AddressChanged;
            if (copy != null)
                copy(this, EventArgs.Empty);

            EventHandler availabilityChanged = this.AvailabilityChanged;
            if (availabilityChanged != null)
                availabilityChanged(this, EventArgs.Empty);

            // Both events fire before this new probe settles, so listeners reading IsAvailable at
            // that moment still see the value from before the resume.
            SetNetworkStatus();
        }

        public void NetworkAddressChangedEvent(object sender, EventArgs args)
        {
            _log.Event(LogEvents.NetworkAddressChanged);
            EventHandler copy = this.AddressChanged;
            if (copy != null)
                copy(this, EventArgs.Empty);
        }

        /// <summary>
        /// Fire-and-forget HEAD probe. Any completed response, including an HTTP error status,
        /// counts as available. A faulted or canceled (timed-out) send marks the network down.
        /// </summary>
        public void SetNetworkStatus()
        {
            var requestMessage = new HttpRequestMessage(HttpMethod.Head, new Uri(NetworkCheckerRemoteAddress.Value));
            var taskResponse = _httpClient.SendAsync(requestMessage);
            taskResponse.ContinueWith(response =>
            {
                // ContinueWith without options runs whatever the send outcome, so the request is
                // disposed on success, fault and cancellation alike.
                requestMessage.Dispose();
                if (response.Status != TaskStatus.RanToCompletion)
                    IsAvailable = false;
                else
                    using (response.Result)
                        IsAvailable = true;
            });
        }

        public void NetworkConnectedEvent(object sender, EventArgs args)
        {
            IsAvailable = true;
            EventHandler copy = this.AvailabilityChanged;
            if (copy != null)
                copy(this, EventArgs.Empty);
        }

        public void NetworkDisconnectedEvent(object sender, EventArgs args)
        {
            _log.Event(LogEvents.NetworkDisconnected);
            IsAvailable = false;
            EventHandler copy = this.AvailabilityChanged;
            if (copy != null)
                copy(this, EventArgs.Empty);
        }

        public event EventHandler AddressChanged;
        public event EventHandler AvailabilityChanged;

        /// <summary>
        /// Volatile because probe continuations and event handlers write it while other threads
        /// read it.
        /// </summary>
        private volatile bool _isAvailable;

        public bool IsAvailable {
            get { return _isAvailable; }
            protected set
            {
                // Trace: the latch is pending and a probe succeeds, so true completes it and
                // waiters resume. A later disconnect passes false while the latch is completed, so
                // a fresh pending latch replaces it. False on a still-pending latch changes
                // nothing, so existing waiters keep waiting.
                if (value && _availabilityLatch.Task.Status != TaskStatus.RanToCompletion)
                {
                    // TrySetResult does not throw if another thread completed the latch between
                    // the status check and this call.
                    _availabilityLatch.TrySetResult(true);
                }
                else if (!value && _availabilityLatch.Task.Status == TaskStatus.RanToCompletion)
                {
                    Interlocked.Exchange(ref _availabilityLatch, new TaskCompletionSource<bool>());
                }
                
                // RaiseAndSetIfChanged stores the value and raises a property-changed notification
                // only when it differs from the current one.
                this.RaiseAndSetIfChanged(ref _isAvailable, value);
            }
        }

        public async Task WaitForNetworkAsync(CancellationToken cancellationToken)
        {
            // A pending latch means no success has been seen since the last drop, so a fresh probe
            // is started to try to complete it.
            if (_availabilityLatch.Task.Status != TaskStatus.RanToCompletion)
            {
                SetNetworkStatus();
            }
            await _availabilityLatch.Task.WaitWithCancellation(cancellationToken);
        }
    }
}
