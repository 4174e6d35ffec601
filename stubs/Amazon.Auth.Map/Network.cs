// Stand-in for the sign-in library's network interfaces (Amazon.Auth.Map.INetworkDetector, INetworkChangeEventSource).
using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Amazon.Auth.Map
{
    /// <summary>
    /// Whether the internet is reachable; IsAvailable raises PropertyChanged as well as
    /// AvailabilityChanged.
    /// </summary>
    public interface INetworkDetector : INotifyPropertyChanged, IDisposable
    {
        bool IsAvailable { get; }

        event EventHandler<NetworkChangedEventArgs> AvailabilityChanged;

        Task<bool> CheckAvailabilityAsync();

        Task WaitForInternetAvailabilityAsync();
    }

    public class NetworkChangedEventArgs : EventArgs
    {
        public NetworkChangedEventArgs(bool isAvailable)
        {
            IsAvailable = isAvailable;
        }

        public bool IsAvailable { get; private set; }
    }

    /// <summary>
    /// The operating system's network events.
    /// </summary>
    public interface INetworkChangeEventSource : IDisposable
    {
        event EventHandler NetworkAddressChanged;
        event EventHandler NetworkConnected;
        event EventHandler NetworkDisconnected;

        bool IsNetworkAvailable();
    }
}
