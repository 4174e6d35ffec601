/*
 * Creates a new sign-in window on the main thread for each request and returns a task that
 * completes with the token that window's ShowAuthPortal yields.
 */
using System;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace CloudDriveCore
{
    public class CloudDriveAuthPortalWindowFactory : NSObject, IAuthPortalWindow
    {
        private readonly IAppInfo _appInfo;
        private readonly IAuthPortalUrl _authPortalUrl;
        private readonly IFraudMetadata _fraudMetadata;
        private readonly INetworkDetector _networkDetector;

        public CloudDriveAuthPortalWindowFactory(IAppInfo appInfo, IAuthPortalUrl authPortalUrl, IFraudMetadata fraudMetadata, INetworkDetector networkDetector)
        {
            _appInfo = appInfo;
            _authPortalUrl = authPortalUrl;
            _fraudMetadata = fraudMetadata;
            _networkDetector = networkDetector;
        }


        #region IAuthPortalWindow implementation

        /// <summary>
        /// The window is built inside BeginInvokeOnMainThread because AppKit objects are used from
        /// the main thread. The caller gets tcs.Task at once, from any thread, and it completes
        /// only after sign-in.
        /// </summary>
        public Task<string> ShowAuthPortal()
        {
            var tcs = new TaskCompletionSource<string>();
            BeginInvokeOnMainThread(async () =>
                {
                    var authPortalWindow = new CloudDriveAuthPortalWindow(_appInfo, _authPortalUrl, _fraudMetadata, _networkDetector);
                    tcs.SetResult(await authPortalWindow.ShowAuthPortal());
                });

            return tcs.Task;
        }

        #endregion
    }
}
