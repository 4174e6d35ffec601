/*
 * Wraps an issued access token with its absolute expiry, and carries it in a service response
 * whose status is Success only when it is built from a token.
 */
using System;
using Amazon.Auth.Map;

namespace SolraBex.Services.Authentication.Panda.Types
{
    public class AccessToken : IAccessToken
    {
        public AccessToken(string accessToken, DateTimeOffset absoluteExpiryTime)
        {
            Token = accessToken;
            AbsoluteExpiryTime = absoluteExpiryTime;
        }

        public DateTimeOffset AbsoluteExpiryTime { get; private set; }
        public string Token { get; private set; }

        public DateTimeOffset Expiration { get { return AbsoluteExpiryTime; } }
        /// <summary>
        /// DateTimeOffset compares instants, so an expiry of 10:00 at +02:00 equals 08:00 UTC. The
        /// token counts as expired at that exact instant, not only after it.
        /// </summary>
        public bool IsExpired { get { return AbsoluteExpiryTime <= DateTimeOffset.UtcNow; } }
    }

    public class AccessTokenResponse : ServiceResponse
    {
        public AccessTokenResponse(AccessToken accessToken) : base(RequestStatus.Success)
        {
            this.AccessToken = accessToken;
        }
        /// <summary>
        /// Leaves AccessToken null, as does the status-only constructor.
        /// </summary>
        public AccessTokenResponse() : base() { }
        public AccessTokenResponse(RequestStatus requestStatus) : base(requestStatus) { }

        public AccessToken AccessToken { get; private set; }
    }
}
