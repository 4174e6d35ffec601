/*
 * Bridges the framework's static NetworkChange notifications into the per-instance events of
 * INetworkChangeEventSource. The constructor subscribes to the static events, which keeps the
 * instance referenced until Unsubscribe detaches it; each handler forwards with this as sender and
 * empty arguments.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.NetworkInformation;

namespace Platform.Utility
{

    [ExcludeFromCodeCoverage]
    public class NetworkChangeEventListener : INetworkChangeEventSource
    {
        public NetworkChangeEventListener()
        {
            NetworkChange.NetworkAvailabilityChanged += NetworkAvailabilityChangedEvent;
            NetworkChange.NetworkAddressChanged += NetworkAddressChangedEvent;
        }

        public void NetworkAddressChangedEvent(object sender, EventArgs args)
        {
            // Copying the event into a local before the null check means a handler removed between
            // check and call cannot cause a null invocation.
            var eventHandler = NetworkAddressChanged;
            if (eventHandler != null)
            {
                eventHandler(this, EventArgs.Empty);
            }
        }

        public void NetworkAvailabilityChangedEvent(object sender, NetworkAvailabilityEventArgs args)
        {
            var eventHandlerConnected = NetworkConnected;
            var eventHandlerDisconnected = NetworkDisconnected;
            // Availability true raises NetworkConnected, false raises NetworkDisconnected; nothing
            // fires when nobody is subscribed.
            if (args.IsAvailable)
            {
                if (eventHandlerConnected != null)
                {
                    eventHandlerConnected(this, EventArgs.Empty);
                }
            }
            else if (eventHandlerDisconnected != null)
            {
                eventHandlerDisconnected(this, EventArgs.Empty);
            }
        }

        public void Unsubscribe()
        {
            NetworkChange.NetworkAvailabilityChanged -= NetworkAvailabilityChangedEvent;
            NetworkChange.NetworkAddressChanged -= NetworkAddressChangedEvent;
        }

        public event EventHandler NetworkAddressChanged;
        public event EventHandler NetworkDisconnected;
        public event EventHandler NetworkConnected;
    }
}
