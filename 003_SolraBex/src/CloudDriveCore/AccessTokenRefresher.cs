/*
 * Keeps an access token fresh by renewing it through the auth service on a timer: the first
 * renewal comes 45 minutes after construction, and each renewal then schedules the next at 80% of
 * the new token's remaining lifetime.
 */
using System;
using System.Timers;
using Amazon.Auth.Map;

namespace CloudDriveCore
{
    public class AccessTokenRefresher : IAccessTokenRefresher
    {
        private readonly IAuthService _authService;
        private readonly Timer _timer;

        public AccessTokenRefresher(IAuthService authService)
        {
            _authService = authService;
            // Enabled = true starts the timer here, so renewals begin even if StartRefreshInterval
            // is never called.
            _timer = new Timer
                     {
                         Enabled = true,
                         AutoReset = true,
                         Interval = TimeSpan.FromMinutes(45).TotalMilliseconds
                     };
            _timer.Elapsed += Elapsed;
        }

        public void Dispose()
        {
            if (_timer != null)
            {
                _timer.Elapsed -= Elapsed;
                _timer.Dispose();
            }
        }

        public void StartRefreshInterval(DateTimeOffset accessTokenExpiration)
        {
            // Example: a token expiring in 60 minutes gives 2,880,000 ms (48 minutes); a past
            // expiration gives zero or less and falls to 5 seconds.
            double expiresInMilliseconds = (accessTokenExpiration - DateTimeOffset.Now).TotalMilliseconds*0.8; // 80 % of time to expiration
            if (expiresInMilliseconds <= 0)
            {
                expiresInMilliseconds = 5000;
            }
            _timer.Interval = expiresInMilliseconds;
            _timer.Start();
        }

        public async void Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped first so no second tick starts while the renewal awaits;
            // StartRefreshInterval restarts it.
            _timer.Stop();

            try
            {
                var accessToken = await _authService.RenewAccessTokenAsync();
                // Only one retry; its token is used even if it is also expired.
                if (accessToken.IsExpired)
                {
                    accessToken = await _authService.RenewAccessTokenAsync();
                }

                StartRefreshInterval(accessToken.Expiration);
            }
            catch (Exception)
            {
                // Nothing may escape this async void handler. A renewal that throws, or a refused
                // one (a null token), leaves the timer stopped.
            }
        }
    }
}
