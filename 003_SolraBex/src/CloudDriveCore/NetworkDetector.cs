/*
 * Tracks whether the internet is reachable by combining network and power events with an HTTP
 * probe. Each network event, the resume event and every read of IsAvailable queue
 * CheckAvailabilityAsync on the thread pool. The probe counts as online only when the configured
 * address answers with a success status and a body exactly equal to CaptiveNetworkCheck. A change
 * to IsAvailable raises a ReactiveUI property notification and AvailabilityChanged, and drives a
 * TaskCompletionSource latch awaited by WaitForInternetAvailabilityAsync: the latch completes on
 * coming online and is replaced with a fresh one on going offline.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using Amazon.Auth.Map.Mac;
using SolraBex.Configuration;
using SolraBex.Diagnostics.Logging;
using ReactiveUI;

namespace CloudDriveCore
{
    public class NetworkDetector : ReactiveObject, INetworkDetector
    {
        /// <summary>
        /// Probe address; its Value is read again on every check.
        /// </summary>
        public static readonly Configurable<string> NetworkCheckerRemoteAddress = new Configurable<string>(() => NetworkCheckerRemoteAddress, "https://connectivity-check.example/is_the_internet_accessible", null);

        /// <summary>
        /// Expected probe body; any other body counts as offline.
        /// </summary>
        public const string CaptiveNetworkCheck = "6d656c69-6e64-6126-6e69-636b05132004";
        private readonly INetworkChangeEventSource _networkChangeListener;
        private readonly Platform.Utility.IPowerModeChangeEventSource _powerModeChangeListener;
        /// <summary>
        /// Read and swapped from event handlers, thread-pool probes and waiters, hence volatile and
        /// Interlocked.Exchange.
        /// </summary>
        private volatile TaskCompletionSource<bool> _availabilityLatch;
        private volatile bool _isAvailable;

        private static readonly Logger Log = LogManager.GetLogger(typeof (NetworkDetector));

        public NetworkDetector() : this(new NetworkChangeEventSource(), new Platform.Utility.PowerModeChangeEventListener())
        {
        }

        public event EventHandler<NetworkChangedEventArgs> AvailabilityChanged;

        private readonly HttpClient _httpClient = new HttpClient();

        public NetworkDetector(INetworkChangeEventSource networkSource, Platform.Utility.IPowerModeChangeEventSource powerModeSource)
        {
            _httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(ClientInfo.AgentName.Value, ClientInfo.Version.Value));
            _networkChangeListener = networkSource;
            _networkChangeListener.NetworkAddressChanged += NetworkAddressChangedEvent;
            _networkChangeListener.NetworkConnected += NetworkConnectedEvent;
            _networkChangeListener.NetworkDisconnected += NetworkDisconnectedEvent;
            _powerModeChangeListener = powerModeSource;
            _powerModeChangeListener.Resuming += PowerModeResumingEvent;
            _powerModeChangeListener.Suspending += PowerModeSuspendingEvent;
            // The latch starts incomplete, so waiters block until a check first finds the network
            // online; that first check runs off the constructor's thread.
            Interlocked.Exchange(ref _availabilityLatch, new TaskCompletionSource<bool>());
            System.Threading.Tasks.Task.Run(() => CheckAvailabilityAsync());
        }

        /// <summary>
        /// Called only from the IsAvailable setter, after the value has really changed.
        /// </summary>
        private void OnAvailabilityChanged(bool isAvailable)
        {
            if (isAvailable)
            {
                _availabilityLatch.TrySetResult(true);   
            }
            else
            {
                // Waiters arriving later block on the new latch; tasks already handed out keep
                // their state.
                Interlocked.Exchange(ref _availabilityLatch, new TaskCompletionSource<bool>());   
            }

            var handler = AvailabilityChanged;
            if (handler != null)
            {
                handler(this, new NetworkChangedEventArgs(isAvailable));
            }
        }

        private static class LogEvents
        {
            public static readonly LogEventTemplate NetworkAddressChanged = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "NetworkAddressChanged",
            }.Build();

            public static readonly LogEventTemplate NetworkConnected = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "NetworkConnected",
            }.Build();

            public static readonly LogEventTemplate PowerModeResuming = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "PowerModeResuming",
            }.Build();

            public static readonly LogEventTemplate PowerModeSuspending = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "PowerModeSuspending",
            }.Build();

            public static readonly LogEventTemplate NetworkDisconnected = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name = "NetworkDisconnected",
            }.Build();
        }

        public bool IsAvailable
        {
            get
            {
                // Each read queues a fresh probe but returns the last known value at once, so the
                // answer can trail the probe's result.
                System.Threading.Tasks.Task.Run(() => CheckAvailabilityAsync());
                return _isAvailable;
            }
            private set
            {
                // Unchanged values raise neither the property notification nor
                // AvailabilityChanged, so repeated checks with the same outcome stay silent.
                if (_isAvailable == value)
                {
                    return;
                }
                this.RaiseAndSetIfChanged(ref _isAvailable, value);
                OnAvailabilityChanged(value);
            }
        }

        public void Dispose()
        {
            if (_networkChangeListener != null)
            {
                _networkChangeListener.NetworkAddressChanged -= NetworkAddressChangedEvent;
                _networkChangeListener.NetworkConnected -= NetworkConnectedEvent;
                _networkChangeListener.NetworkDisconnected -= NetworkDisconnectedEvent;
                _networkChangeListener.Dispose();
            }
        }

        public async Task<bool> CheckAvailabilityAsync()
        {
            bool result;
            // Without an OS-level network the probe is skipped and the state set to offline.
            if (!_networkChangeListener.IsNetworkAvailable())
            {
                result = false;
                IsAvailable = result;
                return result;
            }
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Get, NetworkCheckerRemoteAddress.Value);
                request.Headers.UserAgent.Add(new ProductInfoHeaderValue("CloudDriveMac", ClientInfo.Version.Value));
                // ResponseHeadersRead returns once headers arrive; the body is read only for a
                // success status.
                using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                if (response.IsSuccessStatusCode && response.Content != null)
                {
                    var content = await response.Content.ReadAsStringAsync();
                    // Exact, case-sensitive comparison with the expected body.
                    result = content == CaptiveNetworkCheck;
                    IsAvailable = result;
                    return result;
                }
                result = false;
                IsAvailable = result;
                return result;
            }
            catch (InvalidOperationException)
            {
                // This and the TaskCanceledException case (for example an HttpClient timeout)
                // leave the state untouched and return the last known value.
                return _isAvailable;
            }
            catch (TaskCanceledException)
            {
                return _isAvailable;
            }
            catch (Exception)
            {
                // Any other failure, such as an HttpRequestException from a refused connection,
                // marks the network offline.
                result = false;
                IsAvailable = result;
                return result;
            }
        }

        private void NetworkAddressChangedEvent(object sender, EventArgs args)
        {
            Log.Event(LogEvents.NetworkAddressChanged);
            System.Threading.Tasks.Task.Run(() => CheckAvailabilityAsync());
        }

        private void NetworkConnectedEvent(object sender, EventArgs args)
        {
            Log.Event(LogEvents.NetworkConnected);
            System.Threading.Tasks.Task.Run(() => CheckAvailabilityAsync());
        }

        private void NetworkDisconnectedEvent(object sender, EventArgs args)
        {
            Log.Event(LogEvents.NetworkDisconnected);
            System.Threading.Tasks.Task.Run(() => CheckAvailabilityAsync());
            // Set offline immediately; the probe queued just above may set it back to true if it
            // reaches the address.
            IsAvailable = false;
        }

        private void PowerModeResumingEvent(object sender, EventArgs args)
        {
            Log.Event(LogEvents.PowerModeResuming);
            System.Threading.Tasks.Task.Run(() => CheckAvailabilityAsync());
        }

        private void PowerModeSuspendingEvent(object sender, EventArgs args)
        {
            Log.Event(LogEvents.PowerModeSuspending);
            // No probe is queued here; the resume handler queues the one that can bring the state
            // back online.
            IsAvailable = false;
        }

        /// <summary>
        /// Returns once the current latch completes. An incomplete TaskCompletionSource task
        /// reports WaitingForActivation, so the first branch completes it when IsAvailable reads
        /// true; the second branch replaces a latch in any other state short of RanToCompletion
        /// with a completed one when online. Reading IsAvailable also queues a probe whose result
        /// can complete the latch later through the setter.
        /// </summary>
        public async Task WaitForInternetAvailabilityAsync()
        {
            if (_availabilityLatch != null && _availabilityLatch.Task != null && _availabilityLatch.Task.Status == TaskStatus.WaitingForActivation)
            {
                if (IsAvailable)
                {
                    _availabilityLatch.TrySetResult(true);
                }
            }
            else if (_availabilityLatch != null && _availabilityLatch.Task != null && _availabilityLatch.Task.Status != TaskStatus.RanToCompletion)
            {
                if (IsAvailable)
                {
                    Interlocked.Exchange(ref _availabilityLatch, new TaskCompletionSource<bool>());
                    _availabilityLatch.TrySetResult(true);
                }
            }
            // The field is read again here, so a latch swapped by another thread after the checks
            // above is the one awaited.
            await _availabilityLatch.Task;
        }
    }
}
