// Stand-in for the sign-in library's Amazon.Auth.Map.Mac.NetworkChangeEventSource: the OS's network events through NetworkChange.
using System;
using System.Net.NetworkInformation;

namespace Amazon.Auth.Map.Mac
{
    /// <summary>
    /// Raises NetworkConnected or NetworkDisconnected for each availability change the OS reports,
    /// and NetworkAddressChanged for each address change, until disposed.
    /// </summary>
    public class NetworkChangeEventSource : INetworkChangeEventSource
    {
        public NetworkChangeEventSource()
        {
            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChangedEvent;
            NetworkChange.NetworkAddressChanged += NetworkAddressChangedEvent;
        }

        public event EventHandler NetworkAddressChanged;
        public event EventHandler NetworkConnected;
        public event EventHandler NetworkDisconnected;

        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public void Dispose()
        {
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChangedEvent;
            NetworkChange.NetworkAddressChanged -= NetworkAddressChangedEvent;
        }

        void NetworkAddressChangedEvent(object sender, EventArgs args)
        {
            var handler = NetworkAddressChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        void NetworkAvailabilityChangedEvent(object sender, NetworkAvailabilityEventArgs args)
        {
            var handler = args.IsAvailable ? NetworkConnected : NetworkDisconnected;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
