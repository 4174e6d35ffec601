/*
 * Tracks whether the user is signed in: it restores a session from a keychain refresh-token record
 * at construction, and offers login and logout calls. All service calls share _token, which comes
 * from a source linked to both the application's token source and a per-network source. Losing the
 * network cancels the network source. Regaining it replaces the network source and the linked
 * source, so later calls get a fresh token. A successful login stores the session in the keychain
 * and sets IsLoggedIn. A Deauthorized event, a logout or a failed restore clears IsLoggedIn, and
 * PersistentLoginCompleted reports these changes to subscribers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive.Linq;
using ReactiveUI;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services;
using SolraBex.Services.Authentication;
using SolraBex.Services.Authentication.Responses;
using SolraBex.Services.CDS;
using SolraBex.Utility;
using SolraBex.Configuration;
using Platform.Diagnostics;
using Platform.Utility;
using Common;
using MonoMac.Security;
using SolraBex.Diagnostics.Metrics;

namespace SolraBex.Models
{
	public class LoginModel : ReactiveObject, IDisposable
	{
        #region Builder

        /// <summary>
        /// Collects the services and the application cancellation source. The constructor passes
        /// every property except nothing through Require.IsNotNull before using it.
        /// </summary>
        public class Builder
        {
            public AuthenticationService LoginService { get; set; }
            public CDSService AccountService { get; set; }
            public NetworkDetector Detector { get; set; }
            public CancellationTokenSource TokenSource { get; set; }

            public LoginModel Build()
            {
                return new LoginModel(this);
            }
        }

        #endregion

        #region Construction & Finalization

		public LoginModel(Builder builder)
		{
			_loginService = Require.IsNotNull(builder.LoginService, () => builder.LoginService);
            _accountService = Require.IsNotNull(builder.AccountService, () => builder.AccountService);

			// Cancelling either the application source or the network source cancels _token, and
			// so cancels every pending login or logout call.
			_networkTokenSource = new CancellationTokenSource();
            var appTokenSource = Require.IsNotNull(builder.TokenSource, () => builder.TokenSource);
            _combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(appTokenSource.Token, _networkTokenSource.Token);
			_token = _combinedTokenSource.Token;

			var detector = Require.IsNotNull(builder.Detector, () => builder.Detector);
            _detector = detector;

            // If the network is down at construction, it gets a three-second grace period. Only if
            // it is still down then is the network source cancelled and the detector asked to
            // refresh its status.
            if (!builder.Detector.IsAvailable)
            {
                Task.Delay(3000).ContinueWith(a =>
                {
                    if (!detector.IsAvailable)
                    {
                        _networkTokenSource.Cancel();
                        detector.SetNetworkStatus();
                    }
                });

            }
            // Skip(1) drops the value WhenAnyValue emits on subscription, so only later changes
            // act. A cancelled source cannot be reused, so regaining the network builds new
            // sources; losing it cancels the current one. ObjectDisposedException, for example
            // after Dispose has run, is only logged as a warning.
            detector.WhenAnyValue(model => model.IsAvailable).Skip(1).Subscribe(isAvailable =>
            {
                if (isAvailable)
                {
                    if (_networkTokenSource != null)
                        _networkTokenSource.Dispose();
                    _networkTokenSource = new CancellationTokenSource();
                    _combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(appTokenSource.Token,
                        _networkTokenSource.Token);
                    _token = _combinedTokenSource.Token;
                }
                else
                {
                    try
                    {
                        _networkTokenSource.Cancel();
                    }
                    catch (ObjectDisposedException ex)
                    {
                        _log.Event(LogEvents.ObjectDisposedException, ex);
                    }
                }
            });

            // The record's Service field is split on '|'. For example "a|b" gives domain "a" and
            // serial number "b". A value with no '|' signs out and deletes the key, but
            // CheckLoginAsync still runs afterwards.
            var tryCreds = KeyChainUtility.GetRecord(SecKind.GenericPassword, KeyChainUtility.RefreshTokenKey);
			if (tryCreds != null)
			{
                // Sets the backing field directly, so no change notification is raised. The state
                // stays optimistic until CheckLoginAsync settles it.
                _isLoggedIn = true;

                if (!string.IsNullOrWhiteSpace(tryCreds.Service))
                {
                    var tokens = tryCreds.Service.Split('|');

                    if (tokens.Length > 1)
                    {
                        UserInfo.Domain = tokens[0];
                        // A second Configurable under the same key is refused while keys are
                        // verified, so one is made only for a serial number that differs.
                        if (ClientInfo.SerialNumber.Value != tokens[1])
                            ClientInfo.SerialNumber = new Configurable<string>(() => ClientInfo.SerialNumber, tokens[1]);
                    }
                    else
                    {
                        ForcedSignOut();
                    }
                }

				// This async void call is not awaited, so the constructor returns before the check
				// finishes. The check handles its own exceptions.
				CheckLoginAsync(tryCreds);
			}
			else
			{
				IsLoggedIn = false;
			}
			
            // This subscription is removed in Dispose.
            _loginService.Deauthorized += DeauthorizedEvent;

            // With skipInitial set to true, this emits only after IsLoggedIn actually changes, not
            // its value at subscription.
            PersistentLoginCompleted = Observable.Merge(
                this.ObservableForProperty(model => model.IsLoggedIn, false, true));
		}

		void DeauthorizedEvent(object sender, EventArgs args)
		{
			ForcedSignOut();
		}

		/// <summary>
		/// Passing false keeps the stored refresh token, so a later start can try to restore the
		/// session again.
		/// </summary>
		void ForcedSignOut(bool deleteKeyChain = true)
		{
            if (deleteKeyChain)
                KeyChainUtility.DeleteKey(KeyChainUtility.RefreshTokenKey);
			IsLoggedIn = false;
		}

		/// <summary>
		/// Dispose(false) does not check the flag, so the finalizer still disposes the token
		/// sources and unsubscribes from Deauthorized.
		/// </summary>
		~LoginModel()
		{
			Dispose(false);

			GC.SuppressFinalize(this);
		}

		#endregion

		#region Data members
        static SolraBex.Diagnostics.Logging.Logger _log = LogManager.GetLogger(typeof(LoginModel));

        string _email;
        public string Email 
        { 
            get { return _email; } 
            private set { this.RaiseAndSetIfChanged(ref _email, value); } 
        }
        
		bool _isLoggedIn;
		public bool IsLoggedIn
		{
            get { return _isLoggedIn; }
            private set { this.RaiseAndSetIfChanged(ref _isLoggedIn, value); }
		}

		public IObservable<IObservedChange<LoginModel, bool>> PersistentLoginCompleted { get; private set; }

		readonly AuthenticationService _loginService;
		readonly CDSService _accountService;
		CancellationTokenSource _networkTokenSource;
		CancellationTokenSource _combinedTokenSource;
		readonly NetworkDetector _detector;

		CancellationToken _token;

		#endregion

        #region LoginAsync API

		/// <summary>
		/// Returns Success without a call if already logged in. Success leads to domain validation,
		/// and an empty domain gives CannotCreateAccount without storing anything. Unauthorized
		/// maps to BadCredentials and Fatal to ServerFailure. Any other status refreshes the
		/// network status and gives NetworkFailure. Any exception, including cancellation, is
		/// logged and also gives NetworkFailure.
		/// </summary>
		public async Task<LoginResult> LoginAsync(LoginCredentials loginCreds)
		{
			if (IsLoggedIn)
				return LoginResult.Success;

			try
			{
				var response = await _loginService.LoginAsync(loginCreds, _token);
				var requestStatus = response.StatusCode;
				if (requestStatus == RequestStatus.Success)
				{
                    _accountService.Reset();

					var domain = await _accountService.ValidateCustomerDomain(_token);

					if (!string.IsNullOrEmpty(domain))
					{
                        // The keychain record is written before IsLoggedIn changes. The same
                        // record is read back in the constructor on the next start.
                        KeyChainUtility.SetValue(KeyChainUtility.RefreshTokenKey, response.Context, loginCreds.Email, UserInfo.AuthCountry, domain, ClientInfo.SerialNumber.Value);

                        UserInfo.Domain = domain;
						IsLoggedIn = true;

                        Email = loginCreds.Email;

						return LoginResult.Success;
					}
					else
					{
						return LoginResult.CannotCreateAccount;
					}
				}
				else if (requestStatus == RequestStatus.Unauthorized)
					return LoginResult.BadCredentials;
				else if (requestStatus == RequestStatus.Fatal)
                    return LoginResult.ServerFailure;

                _detector.SetNetworkStatus();
				return LoginResult.NetworkFailure;
				
			}
            catch (Exception ex)
            {
                _log.Event(LogEvents.NetworkFailure, ex);
                return LoginResult.NetworkFailure;
            }
		}

        #endregion

        #region LogoutAsync API

        public async Task LogoutAsync()
        {
            // The device is deregistered while the access token is still held; the saved session
            // is removed whatever the service answers, also when the call fails (offline).
            try
            {
                await _loginService.LogoutAsync(_token);
            }
            catch (Exception ex)
            {
                _log.Event(LogEvents.NetworkFailure, ex);
            }
            BusinessMetrics.Fire(BusinessMetricEventName.Logout, string.Empty);
            ForcedSignOut();
        }

        #endregion

        #region Dispose API

        /// <summary>
        /// Makes repeated Dispose calls do nothing after the first.
        /// </summary>
        protected bool Disposed { get; private set; }

        public void Dispose()
        {
            Dispose(true);
        }

		protected virtual void Dispose(bool disposing)
		{
			if (!Disposed)
			{
				if (_networkTokenSource != null)
					_networkTokenSource.Dispose();

				if (_combinedTokenSource != null)
					_combinedTokenSource.Dispose();

				if (_loginService != null)
					_loginService.Deauthorized -= DeauthorizedEvent;
				
				Disposed = true;
			}
		}

        #endregion

        #region CheckLoginAsync

		/// <summary>
		/// Treats the record's value data as the login context and its Comment as the auth region.
		/// An empty context returns at once, leaving the state the constructor set.
		/// </summary>
		async void CheckLoginAsync(SecRecord secRecord)
		{
			try
			{
				string context =  secRecord.ValueData.ToString();
				if (string.IsNullOrEmpty(context))
					return;

                var loginResponse = await _loginService.TryLoginAsync(context, secRecord.Comment, _token);

				// Email is taken from the keychain account before the status is checked, so it is
				// set even when the restore fails.
				Email = secRecord.Account;

				if (loginResponse.StatusCode != RequestStatus.Success)
				{
                    // Only a refusal (Unauthorized) deletes the stored session; any other answer,
                    // such as a server error or a cancelled call, keeps it for the next try.
                    ForcedSignOut(loginResponse.StatusCode == RequestStatus.Unauthorized);
					return;
				}

				// An empty domain signs out. The key is kept only when _token was cancelled (for
				// example by a network loss), because that means validation was cut short rather
				// than refused.
				var domain = await _accountService.ValidateCustomerDomain(_token);

				if (!string.IsNullOrEmpty(domain))
                {
                    UserInfo.Domain = domain;
                    BusinessMetrics.Fire(BusinessMetricEventName.ExistingLogin, string.Empty);
					// The constructor already set the field to true, so this raises no change
					// notification unless a sign-out happened in between.
					IsLoggedIn = true;
                }
				else
				{
				    bool deleteCreds = true;
				    if (_token.IsCancellationRequested)
				        deleteCreds = false;
				    ForcedSignOut(deleteCreds);
				}
			}
			catch (Exception ex)
			{
			    _log.Event(LogEvents.NetworkFailure, ex);
                // Any exception signs out; only one other than cancellation deletes the stored key.
                ForcedSignOut(!(ex is OperationCanceledException));
			}
		}

        #endregion
        
        #region LogEvents

        /// <summary>
        /// Log templates are built once in the static constructor: NetworkFailure logs at Error
        /// level and ObjectDisposedException at Warn.
        /// </summary>
        static class LogEvents
        {
            public static LogEventTemplate NetworkFailure;
            public static LogEventTemplate ObjectDisposedException;

            static LogEvents()
            {
                NetworkFailure = new LogEventTemplate.Builder
                {
                    Level = Level.Error,
                    Name = "NetworkFailure",
                }.Build();

                ObjectDisposedException = new LogEventTemplate.Builder
                {
                    Level = Level.Warn,
                    Name = "ObjectDisposedException"
                }.Build();
            }
        }

        #endregion
	}

    /// <summary>
    /// The outcome returned by LoginModel.LoginAsync. CannotCreateAccount means the credentials
    /// were accepted but domain validation returned an empty domain.
    /// </summary>
    public enum LoginResult
    {
        Success,
        BadCredentials,
        ServerFailure,
        NetworkFailure,
        CannotCreateAccount,
    }
}
