/*
 * Contract for receiving network address changes and connect or disconnect notifications, with
 * explicit unsubscription.
 */
using System;

namespace Platform.Utility
{
    public interface INetworkChangeEventSource
    {
        event EventHandler NetworkAddressChanged;
        event EventHandler NetworkDisconnected;
        event EventHandler NetworkConnected;

        void Unsubscribe();
    }
}
