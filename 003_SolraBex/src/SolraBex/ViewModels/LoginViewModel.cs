/*
 * Backs a sign-in form. Email and Password raise change notifications, and these gate
 * SignInCommand. Running the command calls LoginModel.LoginAsync inside a business-metric timing.
 * Each result, or NetworkFailure when the command throws, is pushed to LoginRequestCompleted,
 * which backs the LoginResult property. The factory supplies the three link commands once, in the
 * constructor.
 */
using System;
using System.Reactive.Linq;
using System.Windows.Input;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Models;
using SolraBex.Services.Authentication;
using SolraBex.Utility;
using Platform.Diagnostics;
using ReactiveUI;
using ReactiveUI.Legacy;
using ReactiveCommand = ReactiveUI.Legacy.ReactiveCommand;

namespace SolraBex.ViewModels
{
	public class LoginViewModel : ReactiveObject
	{
		/// <summary>
		/// Builds the Info-level sign-in exception template once, in the static constructor.
		/// </summary>
		private static class LogEvents
		{
			public static LogEventTemplate SignInException;

			static LogEvents()
			{
				var builder = new LogEventTemplate.Builder
				{
					Level = Level.Info,
					Name = "SignInException",
				};
				SignInException = builder.Build();
			}
		}
		private static Logger _log = LogManager.GetLogger(typeof(LoginViewModel));

		private string _email;
		private readonly LoginModel _loginModel;
		private readonly ObservableAsPropertyHelper<LoginResult> _loginResult;
		private string _password;

		public LoginViewModel(LoginModel loginModel, LinkCommandFactory linkCommandFactory)
		{
			_loginModel = Require.IsNotNull(loginModel, "loginModel");
			// The factory is checked but not kept, because it is needed only here.
			Require.IsNotNull(linkCommandFactory, "linkCommandFactory");

			TermsOfUseLinkCommand = linkCommandFactory.GetCommand(UserLink.TermsOfUseFlagPage);
			CreateAccountLinkCommand = linkCommandFactory.GetCommand(UserLink.NewAccount);
			ForgotPasswordLinkCommand = linkCommandFactory.GetCommand(UserLink.ForgotPassword);
			// CanExecute is true only while both fields are non-empty. initialCondition gives the
			// value used until that stream first yields.
			SignInCommand = new ReactiveCommand(this.WhenAnyValue(vm => vm.Email, vm => vm.Password, (email, pass) => !string.IsNullOrEmpty(email) && !string.IsNullOrEmpty(pass)),
				initialCondition: true);
			// Any exception from the task, whatever its kind, is reported as NetworkFailure.
			// Subscribers therefore see one result per attempt either way.
			LoginRequestCompleted = Observable.Merge(
				SignInCommand.RegisterAsyncTask(async _ =>
				{
					var metricId = BusinessMetrics.Start(name: BusinessMetricEventName.Login);
					var result = await _loginModel.LoginAsync(new LoginCredentials(Email, Password));
					// The metric is Complete only for Success. Every other result is recorded as
					// Error, with the enum name as detail.
					BusinessMetrics.Stop(BusinessMetricEventName.Login, metricId,
						result == LoginResult.Success ? BusinessMetricStatus.Complete : BusinessMetricStatus.Error, result.ToString());
					return result;
				}),
				SignInCommand.ThrownExceptions.Select(_ => LoginResult.NetworkFailure));

			if (loginModel.IsLoggedIn)
			{
				// If the login model is already logged in, then no sign in is needed,
				// so mark it as successful.
				LoginRequestCompleted = Observable.Merge(LoginRequestCompleted, Observable.Return(LoginResult.Success));
			}

			// The initial value Success means LoginResult reads Success before any request has
			// run.
			_loginResult = LoginRequestCompleted.ToProperty(this, vm => vm.LoginResult, LoginResult.Success);

			// A separate subscription logs each thrown exception, while the merge above turns it
			// into a result.
			SignInCommand.ThrownExceptions.Subscribe(e => _log.Event(LogEvents.SignInException, e));
		}

		public ICommand CreateAccountLinkCommand { get; private set; }

		public string Email
		{
			get { return _email; }
			set { this.RaiseAndSetIfChanged(ref _email, value); }
		}

		public ICommand ForgotPasswordLinkCommand { get; private set; }

		/// <summary>
		/// An Observable yielding the login result each time loginRequestCommand is executed.
		/// </summary>
		public IObservable<LoginResult> LoginRequestCompleted { get; private set; }

		/// <summary>
		/// The result from the last login request.
		/// </summary>
		public LoginResult LoginResult { get { return _loginResult.Value; } }

		public string Password
		{
			get { return _password; }
			set { this.RaiseAndSetIfChanged(ref _password, value); }
		}

		public ReactiveCommand SignInCommand { get; private set; }

		public ICommand TermsOfUseLinkCommand { get; private set; }
	}
}
