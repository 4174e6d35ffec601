/*
 * Keeps a login session with the Panda service and uses it to sign outgoing HTTP requests with an
 * access token header. Login comes from registering the device or from a stored refresh token, and
 * the public methods hand the resulting tokens to the nested TokenHandler. TokenHandler applies
 * most state changes through Dispatch, holds the current access and refresh tokens, and publishes
 * them through a TaskCompletionSource latch. Signing and token requests await that latch, so they
 * wait until a login succeeds. Two timers keep the token current: a refresh timer at a scaled part
 * of the token lifetime, and a watchdog at its expiry that renews or deauthorizes and raises
 * Deauthorized.
 */
using System.Net.Http;
using System;
using System.Collections.Generic;
using SolraBex.Configuration.Items;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Services.Authentication.Panda.Types;
using SolraBex.Services.Authentication.Responses;
using SolraBex.Utility;
using Platform;
using Platform.Diagnostics;
using SolraBex.Utility.Threading;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using Items = SolraBex.Configuration.Items.PandaConfiguration;

namespace SolraBex.Services.Authentication.Panda
{
    public class PandaAuthenticationService : AuthenticationService, IAuthService
    {
        private static class LogEvents
        {
            public static readonly LogEventTemplate CheckAccessToken             = new LogEventTemplate.Builder
            {
                Level   = Level.Debug,
                Name    = "CheckAccessToken",
                Message = "status=" + SignResult.Timeout
            }.Build();

            public static readonly LogEventTemplate ClearAccessToken             = new LogEventTemplate.Builder
            {
                Level   = Level.Debug,
                Name    = "ClearAccessToken",
                Message = "status={0}"
            }.Build();

            public static readonly LogEventTemplate ClearAccessTokenException    = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name  = "ClearAccessTokenException"
            }.Build();

            public static readonly LogEventTemplate Deauthorized                 = new LogEventTemplate.Builder
            {
                Level = Level.Debug,
                Name  = "Deauthorized"
            }.Build();

            public static readonly LogEventTemplate ExceptionDuringUpdateAccessToken = new LogEventTemplate.Builder
            {
                Level   = Level.Warn,
                Name    = "ExceptionDuringUpdateAccessToken",
            }.Build();

            public static readonly LogEventTemplate LoginAsync     = new LogEventTemplate.Builder
            {
                Level   = Level.Info,
                Name    = "LoginAsync",
                Message = "status={0}"
            }.Build();

            public static readonly LogEventTemplate LogoutAsync    = new LogEventTemplate.Builder
            {
                Level = Level.Info,
                Name  = "LogoutAsync"
            }.Build();

            public static readonly LogEventTemplate SetAccessToken = new LogEventTemplate.Builder
            {
                Level   = Level.Info,
                Name    = "SetAccessToken",
                Message = "nullToken={0}"
            }.Build();

            public static readonly LogEventTemplate TryLoginAsync  = new LogEventTemplate.Builder
            {
                Level   = Level.Info,
                Name    = "TryLoginAsync",
                Message = "status={0}"
            }.Build();

            public static readonly LogEventTemplate UpdateAccessTokenAsync = new LogEventTemplate.Builder
            {
                Level   = Level.Info,
                Name    = "UpdateAccessTokenAsync",
                Message = "status={0}"
            }.Build();
        }

        private static class PandaHealth
        {
            /// <summary>
            /// Builds the metric template on each call and reports a one-entry map from the counter
            /// to 1, so each call counts a single occurrence of that event.
            /// </summary>
            public static void RecordHealthMetric(PandaHealthMetric metricCounter)
            {
                switch (metricCounter)
                {
                    case PandaHealthMetric.Deauthorize:
                    case PandaHealthMetric.LogInFailure:
                    case PandaHealthMetric.LogInSuccess:
                    case PandaHealthMetric.LogOut:
                    case PandaHealthMetric.TimeOut:
                        var metricTemplate = new MetricTemplate.Builder
                        {
                            Level = Level.Warn,
                            Name  = "PandaHealth"
                        }.Build();
                        var metricMap = new Dictionary<PandaHealthMetric, object> { { metricCounter, 1 } };

                        _log.HealthMetric(metricTemplate, metricMap);
                        break;
                    // A value outside the five listed counters is not reported; it throws
                    // ArgumentException with a message formatted in the invariant culture.
                    default:
                        var errorMessage = string.Format(CultureInfo.InvariantCulture,
                                                         "Panda health metric counter type unknown or not supported: '{0}'",
                                                         metricCounter);
                        throw new ArgumentException(errorMessage);
                }
            }
        }

        private static Logger _log = LogManager.GetLogger( typeof( PandaAuthenticationService ) );

        private readonly PandaService _service;
        private readonly TokenHandler _tokenHandler;

        public PandaAuthenticationService( PandaService pandaService )
        {
            _service = Require.IsNotNull( pandaService, "pandaService" );
            // The handler gets this instance so it can reach the service and raise Deauthorized
            // through DeauthorizeInternal.
            _tokenHandler = new TokenHandler( this );
        }

        public event EventHandler Deauthorized;

        public async Task DeregisterDeviceAsync( CancellationToken cancellationToken )
        {
            // The metric is recorded before the service call, so it is counted even if the
            // deregistration fails or throws.
            PandaHealth.RecordHealthMetric( PandaHealthMetric.Deauthorize );
            // Reads the current token without waiting; it is null when no session is held, and
            // that null is passed to the service as is. Handler state is left alone, so the
            // session stays logged in locally.
            var accessToken = _tokenHandler.TryGetAccessToken();
            await _service.DeregisterDeviceAsync( accessToken, cancellationToken );

            _log.Event( LogEvents.Deauthorized );
        }

        /// <summary>
        /// Waits, as SignRequestAsync does, while no token is held; a caller still waiting when
        /// the session ends gets null.
        /// </summary>
        public async Task<IAccessToken> GetAccessTokenAsync()
        {
            // Passes CancellationToken.None, so the wait ends only when a token is set or the
            // latch is completed by a clear. The SignResult half of the result is dropped.
            var result = await _tokenHandler.GetAccessTokenAsync( CancellationToken.None );
            return result.Item1;
        }

        /// <summary>
        /// Renewal waits for the service, so it runs on the thread pool. A refused renewal raises
        /// Deauthorized and answers null.
        /// </summary>
        public Task<IAccessToken> RenewAccessTokenAsync()
        {
            // The token is read after the renewal stores it. The renewal blocks on the service
            // call, and a refused renewal clears the token before null is returned.
            return Task.Run<IAccessToken>( () => _tokenHandler.RenewAccessTokenOrDeauthorizeInternal()
                                                     ? _tokenHandler.TryGetAccessToken()
                                                     : null );
        }

        public async Task<WebSiteCookieResponse[]> GetWebSiteCookiesAsync( string country,
                                                                           CancellationToken cancellationToken )
        {
            // Does not wait for a token; with no session the service receives a null token.
            var accessToken = _tokenHandler.TryGetAccessToken();
            return await _service.GetWebSiteCookiesAsync( accessToken, country, cancellationToken );
        }

        public async Task<LoginResponse> LoginAsync( LoginCredentials credentials, CancellationToken cancellationToken )
        {
            var response = await _service.RegisterDeviceAsync( credentials, cancellationToken );
            // Starts as a status-only response. On success it is replaced by one carrying the
            // refresh token string, the email and the customer name, which drops the status code.
            var loginResponse = new LoginResponse( response.StatusCode );
            if( response.StatusCode == RequestStatus.Success )
            {
                var refreshToken = response.RefreshToken;
                // Hands both tokens to the handler, which stores them and starts the refresh and
                // watchdog timers.
                _tokenHandler.Login( refreshToken, response.AccessToken );
                loginResponse = new LoginResponse( refreshToken.Token, credentials.Email, response.CustomerName );

                PandaHealth.RecordHealthMetric( PandaHealthMetric.LogInSuccess );
            }
            else
            {
                PandaHealth.RecordHealthMetric( PandaHealthMetric.LogInFailure );
            }

            _log.Event( LogEvents.LoginAsync, response.StatusCode );
            return loginResponse;
        }

        public async Task<ServiceResponse> LogoutAsync( CancellationToken cancellationToken )
        {
            PandaHealth.RecordHealthMetric( PandaHealthMetric.LogOut );
            _log.Event( LogEvents.LogoutAsync );

            // The token is read before Logout clears it, so the deregistration below can still
            // authenticate with it.
            var accessToken = _tokenHandler.TryGetAccessToken();
            // Clears the refresh token, cancels any in-flight refresh and completes waiting
            // signers with SignResult.Logout.
            _tokenHandler.Logout();

            // With no token, no service call is made and Unauthorized is reported locally.
            return (accessToken != null)
                       ? await _service.DeregisterDeviceAsync( accessToken, cancellationToken )
                       : new ServiceResponse( RequestStatus.Unauthorized );
        }

        /// <summary>
        /// Blocks the calling thread on the service call; the renewal outcome is dropped, and a
        /// failure shows only through the Deauthorized event.
        /// </summary>
        public void RenewAccessTokenOrDeauthorize()
        {
            _tokenHandler.RenewAccessTokenOrDeauthorizeInternal();
        }

        public async Task<SignResult> SignRequestAsync( HttpRequestMessage request, CancellationToken cancellationToken )
        {
            // Waits until a token is set or the latch is completed by a clear. Cancelling the
            // token stops the wait.
            var result = await _tokenHandler.GetAccessTokenAsync( cancellationToken );

            // A Timeout result is counted in the health metrics before being returned to the
            // caller.
            if (result.Item2 == SignResult.Timeout)
            {
                PandaHealth.RecordHealthMetric( PandaHealthMetric.TimeOut );
            }

            // Other failure reasons, such as Logout or Deauthorized from a clear, are returned
            // unchanged, and the request is left unsigned.
            if (result.Item2 != SignResult.Success)
            {
                return result.Item2;
            }

            // A Success result without a token is reported as Deauthorized rather than signing
            // with nothing.
            if (result.Item1 == null)
            {
                return SignResult.Deauthorized;
            }

            var accessToken = result.Item1;
            // An existing access token header is kept, so signing a request twice does not add a
            // second value. TryAddWithoutValidation skips the header format check.
            if (!request.Headers.Contains( "x-amz-access-token" ))
            {
                request.Headers.TryAddWithoutValidation( "x-amz-access-token", accessToken.Token );
            }

            return SignResult.Success;
        }

        [SuppressMessage( "Microsoft.Design",
                          "CA1062:Validate arguments of public methods",
                          MessageId = "context",
                          Justification = "Constants.RefreshTokenNamespace perform null check on context" )]
        public async Task<ServiceResponse> TryLoginAsync( string context,
                                                          string authRegion,
                                                          CancellationToken cancellationToken )
        {
            // The context string is used directly as the refresh token, and the service exchanges
            // it for an access token.
            var refreshToken = new RefreshToken( context );
            var accessTokenResponse = await _service.GetAccessTokenAsync( refreshToken, cancellationToken );

            var response = new ServiceResponse( accessTokenResponse.StatusCode );
            if (accessTokenResponse.StatusCode == RequestStatus.Success)
            {
                // On success the refresh token from the context is stored, so later timed
                // refreshes use it.
                _tokenHandler.Login( refreshToken, accessTokenResponse.AccessToken );
                PandaHealth.RecordHealthMetric( PandaHealthMetric.LogInSuccess );
            }
            else
            {
                PandaHealth.RecordHealthMetric( PandaHealthMetric.LogInFailure );
            }

            _log.Event( LogEvents.TryLoginAsync, accessTokenResponse.StatusCode );
            return response;
        }

        private void DeauthorizeInternal()
        {
            PandaHealth.RecordHealthMetric( PandaHealthMetric.Deauthorize );

            _log.Event( LogEvents.Deauthorized );

            // Copying the delegate to a local before the null check means an unsubscribe between
            // the check and the call cannot leave a null delegate to invoke.
            var handler = Deauthorized;
            if (handler != null)
            {
                handler( this, EventArgs.Empty );
            }
        }

        internal class TokenHandler : BackgroundThread
        {
            private readonly PandaAuthenticationService _outer;
            private AccessToken _accessToken;
            /// <summary>
            /// Completed with the token and Success while a token is held. When the token is
            /// cleared, the old latch is completed with null and the reason, and a new uncompleted
            /// latch is put in its place. Volatile because readers call GetAccessTokenAsync from
            /// any thread.
            /// </summary>
            private volatile TaskCompletionSource<Tuple<AccessToken, SignResult>> _accessTokenLatch;
            /// <summary>
            /// Cancelled on logout or deauthorization so an in-flight refresh can detect it and
            /// ignore its result. It is replaced only once cancelled.
            /// </summary>
            private CancellationTokenSource _refreshCanceller;
            private SchedulerTimer _refreshTimer;
            private RefreshToken _refreshToken;
            /// <summary>
            /// Non-null while an asynchronous refresh runs. Other callers await its task, which
            /// carries the status code of that refresh.
            /// </summary>
            private TaskCompletionSource<RequestStatus> _updateAccessTokenLock;
            private SchedulerTimer _watchdogTimer;

            public TokenHandler( PandaAuthenticationService outer )
            {
                _outer = Require.IsNotNull( outer, "Containing PandaAuthenticationService" );

                // The first latch starts uncompleted, so token requests made before any login
                // wait.
                _accessTokenLatch = new TaskCompletionSource<Tuple<AccessToken, SignResult>>();
                RefreshCancellerUpdate();

                // The timers are created and wired inside Dispatch. Login and clear also go
                // through Dispatch, so they find the timers already built.
                Dispatch( () =>
                          {
                              // Timer for refreshing the access token, override interval after login
                              _refreshTimer = new SchedulerTimer();
                              _refreshTimer.IntervalElapsed += async ( o, a ) =>
                              {
                                  try
                                  {
                                      // The refresh timer is stopped for the duration of the
                                      // update, so a slow request cannot overlap the next tick. A
                                      // clear during the update leaves it stopped.
                                      _refreshTimer.Stop();
                                      await UpdateAccessTokenAsync();
                                      if (_accessToken != null)
                                      {
                                          _refreshTimer.Start();
                                      }
                                  }
                                  catch( Exception e )
                                  {
                                      _log.Event( LogEvents.ExceptionDuringUpdateAccessToken, e );
                                  }
                              };

                              // Timer for watching the expiry time of the access token
                              _watchdogTimer = new SchedulerTimer();
                              // The watchdog fires at the token's expiry and forces a synchronous
                              // renewal, deauthorizing on failure.
                              _watchdogTimer.IntervalElapsed += ( o, a ) =>
                              {
                                  CheckAccessToken();
                              };
                          } );
            }

            public void ClearAccessToken( SignResult reason )
            {
                // Logging happens on the calling thread; the clear itself is queued through
                // Dispatch.
                _log.Event( LogEvents.ClearAccessToken, reason );

                Dispatch( () => { ClearAccessTokenSync( reason ); } );
            }

            public Task<Tuple<AccessToken, SignResult>> GetAccessTokenAsync( CancellationToken cancellationToken )
            {
                // This isn't a bug. _accessTokenLatch is biased to complete the latch immediately if
                // an access token is available. ClearAccessTokenSync and SetAccessTokenSync are the
                // only functions replacing the latch within the dispatch queue, and atomically check
                // for a valid token before doing so. A cancelled caller stops waiting.
                return _accessTokenLatch.Task.WaitAsync( cancellationToken );
            }

            /// <summary>
            /// The refresh token is stored before the access token, because SetAccessTokenSync
            /// requires it. A canceller cancelled by an earlier logout is replaced.
            /// </summary>
            public void Login( RefreshToken refreshToken, AccessToken accessToken )
            {
                Dispatch( () =>
                          {
                              _refreshToken = Require.IsNotNull( refreshToken, "RefreshToken" );
                              RefreshCancellerUpdate();
                              SetAccessTokenSync( Require.IsNotNull( accessToken, "AccessToken" ) );
                          } );
            }

            public void Logout()
            {
                // The refresh token is dropped first, so a refresh that starts after the clear has
                // no refresh token to send.
                Dispatch( () =>
                          {
                              _refreshToken = null;
                              ClearAccessTokenSync( SignResult.Logout );
                          } );
            }

            /// <summary>
            /// Runs on the calling thread, not through Dispatch. On failure the clear is queued and
            /// the Deauthorized event is raised at once, so handlers can run before the token is
            /// actually cleared.
            /// </summary>
            public bool RenewAccessTokenOrDeauthorizeInternal()
            {
                var response = UpdateAccessTokenSync();
                if (!response)
                {
                    // _outer._tokenHandler is this same instance.
                    _outer._tokenHandler.ClearAccessToken( SignResult.Deauthorized );
                    _outer.DeauthorizeInternal();
                    return false;
                }
                return true;
            }

            public bool UpdateAccessTokenSync()
            {
                // Blocks on .Result until the service answers. Every status other than Success,
                // including the retry statuses, returns false, and the caller treats false as a
                // deauthorization.
                var response = _outer._service.GetAccessTokenAsync( _refreshToken, _refreshCanceller.Token ).Result;
                if (response.StatusCode != RequestStatus.Success)
                {
                    return false;
                }
                // Stores the new token and restarts both timers from its expiry time.
                SetAccessTokenSync( response.AccessToken );
                return true;
            }

            internal AccessToken TryGetAccessToken()
            {
                // Returns the current token without waiting, or null when none is held.
                return _accessToken;
            }

            private void CheckAccessToken()
            {
                // The watchdog is stopped during the renewal. It is restarted only if the renewal
                // succeeds, so after a failure it stays stopped until the next login sets a token.
                _watchdogTimer.Stop();
                _log.Event( LogEvents.CheckAccessToken );
                var response = RenewAccessTokenOrDeauthorizeInternal();
                if (response)
                {
                    _watchdogTimer.Start();
                }
            }

            private void ClearAccessTokenSync( SignResult reason )
            {
                // The old latch is swapped out before the token is cleared, so callers arriving
                // after this point wait on the new, uncompleted latch.
                var oldAccessTokenLatch = ResetLatch();
                // Passing null stops the watchdog and clears the token. The null path of
                // SetAccessTokenSync does not touch the latch.
                SetAccessTokenSync( null );
                // The exception is only logged, never thrown or set on a task.
                Exception e = new OperationCanceledException();
                // Only Deauthorized and Logout stop the refresh timer and cancel in-flight
                // refreshes. Any other reason, Timeout for example, leaves the refresh timer
                // running, so a later tick can fetch a new token and complete the new latch.
                switch (reason)
                {
                    case SignResult.Deauthorized:
                    case SignResult.Logout:
                        // Note that the access token refresh and login are mutually destructive
                        _refreshTimer.Stop();
                        if (_refreshCanceller != null)
                        {
                            _refreshCanceller.Cancel();
                        }
                        break;
                }

                _log.Event( LogEvents.ClearAccessTokenException, e );
                // TrySetResult is used because the old latch may already be completed with an
                // earlier token. In that case, callers who awaited it earlier keep their Success
                // result.
                oldAccessTokenLatch.TrySetResult( new Tuple<AccessToken, SignResult>( null, reason ) );
            }

            private void RefreshCancellerUpdate()
            {
                // A live source is reused. A new one is made only when there is none or the last
                // one was cancelled by a logout or deauthorization.
                if (_refreshCanceller == null || _refreshCanceller.IsCancellationRequested)
                {
                    _refreshCanceller = new CancellationTokenSource();
                }
            }

            /// <summary>
            /// Returns the latch it replaced, so the caller can complete it after putting a fresh
            /// one in place.
            /// </summary>
            private TaskCompletionSource<Tuple<AccessToken, SignResult>> ResetLatch()
            {
                var oldLatch = _accessTokenLatch;
                Interlocked.Exchange( ref _accessTokenLatch, new TaskCompletionSource<Tuple<AccessToken, SignResult>>() );
                return oldLatch;
            }

            private void SetAccessTokenSync( AccessToken accessToken )
            {
                _log.Event( LogEvents.SetAccessToken, accessToken == null );
                // The watchdog is stopped first, so a clear leaves no watchdog pending for a token
                // that is gone.
                _watchdogTimer.Stop();
                _accessToken = accessToken;

                // If new access token != null
                if (_accessToken != null)
                {
                    // A token without a refresh token is rejected, since the timers set below
                    // would later refresh with a null refresh token.
                    Require.IsNotNull( _refreshToken, "RefreshToken" );

                    // Complete any in-progress latch in the singular location it is defined
                    var oldAccessTokenLatch = ResetLatch();

                    var latchValue = new Tuple<AccessToken, SignResult>( accessToken, SignResult.Success );
                    // The new latch is completed at once, so later calls to GetAccessTokenAsync
                    // return this token without waiting. The old latch uses TrySetResult because
                    // it may already hold a previous token.
                    _accessTokenLatch.SetResult( latchValue );
                    oldAccessTokenLatch.TrySetResult( latchValue );

                    // Reset access token refresh timer
                    var accessTokenLifetime = _accessToken.AbsoluteExpiryTime - DateTimeOffset.UtcNow;

                    // Watchdog timer is highest priority
                    _watchdogTimer.Interval = accessTokenLifetime;
                    _watchdogTimer.Start();

                    // Refresh timer is lowest priority
                    var time = new TimeSpan( 0, 0, 0, 0, (int)(accessTokenLifetime.TotalMilliseconds
                                                               * Items.AccessTokenRefreshScaling.Value) );
                    _refreshTimer.Interval = time;
                    _refreshTimer.Start();
                }
            }

            private bool UpdateAccessTokenAllowFirstCallerThrough()
            {
                // Installs a new lock only when none is held. Only the caller whose exchange saw
                // null gets true and runs the update; the others wait on the lock that is already
                // in place.
                var result = Interlocked.CompareExchange( ref _updateAccessTokenLock,
                                                          new TaskCompletionSource<RequestStatus>(),
                                                          null ) == null;
                return result;
            }

            private async Task UpdateAccessTokenAsync()
            {
                if (UpdateAccessTokenAllowFirstCallerThrough())
                {
                    // Replaces the canceller if an earlier logout cancelled it, so the request
                    // below is not cancelled before it starts.
                    RefreshCancellerUpdate();
                    var oldLatch = _updateAccessTokenLock;
                    // Stays Unknown if the service call throws, and that is the status waiting
                    // callers receive.
                    var statusCode = RequestStatus.Unknown;
                    try
                    {
                        AccessTokenResponse response = await _outer._service.GetAccessTokenAsync( _refreshToken,
                                                                                                  _refreshCanceller.Token );
                        statusCode = response.StatusCode;
                        // The canceller can be null if Logout() was called during an update
                        if (_refreshCanceller != null && !_refreshCanceller.IsCancellationRequested)
                        {
                            _log.Event( LogEvents.UpdateAccessTokenAsync, response.StatusCode );
                            switch (statusCode)
                            {
                                // If the call succeeds, use the access token
                                case RequestStatus.Success:
                                    SetAccessTokenSync( response.AccessToken );
                                    break;

                                // 401/403 are fatal errors irrecoverable without outside support
                                case RequestStatus.Unauthorized:
                                    // Clearing with Deauthorized stops the refresh timer. Because
                                    // the token is now null, the tick handler does not restart the
                                    // timer either.
                                    ClearAccessTokenSync( SignResult.Deauthorized );
                                    _outer.DeauthorizeInternal();
                                    break;
                                // Errors we have a chance at recovering from
                                case RequestStatus.RetryLater:
                                case RequestStatus.RetryNow:
                                    // RetryLater waits the normal retry interval, while RetryNow
                                    // uses the shorter minimum interval. The token is not cleared
                                    // in either case, so the tick handler restarts the timer if a
                                    // token is still held.
                                    var retryInterval = Items.AccessTokenRetryInterval.Value;
                                    if (response.StatusCode == RequestStatus.RetryNow)
                                    {
                                        retryInterval = Items.AccessTokenRetryMinInterval.Value;
                                    }
                                    _refreshTimer.Interval = retryInterval;
                                    _refreshTimer.Reset();
                                    break;

                                default:
                                    // The lock is cleared here before the throw. The finally
                                    // block's compare then finds null and leaves it, and the lock
                                    // returned here is completed with the status.
                                    oldLatch = UpdateAccessTokenReset();
                                    var e = new InvalidOperationException( "TokenHandler in unknown state" );
                                    throw e;
                            }
                        }
                    }
                    finally
                    {
                        // This runs in finally so the lock is always released and its waiters
                        // always resume, even when the service call or the switch throws. Without
                        // it, later updates would wait on the old lock forever.
                        Interlocked.CompareExchange( ref _updateAccessTokenLock, null, oldLatch );
                        oldLatch.SetResult( statusCode );
                    }
                }
                else
                {
                    // The status from the running update is awaited and then dropped; this caller
                    // only waits for that update to finish.
                    var statusCode = await UpdateAccessTokenWaitUntilOperationCompletesAsync();
                }
            }

            private TaskCompletionSource<RequestStatus> UpdateAccessTokenReset()
            {
                // Atomically removes the lock, whatever it is, and returns it so the caller can
                // complete it.
                var latch = Interlocked.Exchange( ref _updateAccessTokenLock, null );
                return latch;
            }

            private async Task<RequestStatus> UpdateAccessTokenWaitUntilOperationCompletesAsync()
            {
                // Reads the lock at the time of the call and resumes when the running update
                // completes it with its status code.
                var statusCode = await _updateAccessTokenLock.Task;
                return statusCode;
            }
        }
    }
}
