using System;

namespace CloudDriveCore
{
    /// <summary>
    /// Defines a way to obtain new AccessTokens when the current AccessToken
    /// expires.
    /// </summary>
    public interface IAccessTokenRefresher
    {
        void StartRefreshInterval(DateTimeOffset accessTokenExpiration);
    }
}
