// Stand-in for Cocoa/CoreFoundation: the system's proxy settings.
using System.Net;
using System.Net.Http;

namespace MonoMac.CoreFoundation
{
    public static class CFNetwork
    {
        public static IWebProxy GetDefaultProxy() => HttpClient.DefaultProxy;
    }
}
