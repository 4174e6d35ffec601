// Stand-in for the sign-in library's Amazon.Auth.Map.Mac.NetworkChangeEventSource: the OS's network events, as the Platform library's listener gets them.
using System.Net.NetworkInformation;
using Platform.Utility;

namespace Amazon.Auth.Map.Mac
{
    /// <summary>
    /// Raises NetworkConnected or NetworkDisconnected for each availability change the OS reports,
    /// and NetworkAddressChanged for each address change, until disposed.
    /// </summary>
    public class NetworkChangeEventSource : NetworkChangeEventListener, Amazon.Auth.Map.INetworkChangeEventSource
    {
        public bool IsNetworkAvailable()
        {
            return NetworkInterface.GetIsNetworkAvailable();
        }

        public void Dispose()
        {
            Unsubscribe();
        }
    }
}
