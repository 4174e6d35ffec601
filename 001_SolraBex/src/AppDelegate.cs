using System;
using System.IO;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using Autofac;
using Amazon.Auth.Map;
using CloudDriveCore;
using MonoMac.AppKit;
using MonoMac.Foundation;
using SolraBex.Configuration;
using SolraBex.Configuration.Items;
using SolraBex.Configuration.Sources;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Models;
using SolraBex.Services;
using SolraBex.Services.Authentication;
using SolraBex.Utility;
using SolraBex.UXModels.Main;
using SolraBex.UXModels.Transfer;
using SolraBex.ViewModels;
using SolraBex.ViewModels.Transfer;

namespace SolraBex
{
	/// <summary>
	/// Starts the settings, the metric uploads and the services, then shows the login window and,
	/// once signed in, the main window; signing out, by the user or by the service, goes back to
	/// the login window. It also owns the menu actions.
	/// </summary>
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Written by MainClass after a crash's files; the next launch reports it and removes it.
		/// </summary>
		public static readonly ConfigurablePath CrashOccuredFile = new ConfigurablePath (() => CrashOccuredFile, Path.Combine (Platform.Environment.CrashLogPath, "crash.occurred"));

		private IDisposable _settings;
		private CancellationTokenSource _cancellationTokenSource;
		private AppDelegateModel _model;
		private IDisposable _metricUploads;
		private LinkCommandFactory _linkCommandFactory;
		private LoginModel _loginModel;
		private LoginWindowController _loginWindowController;
		private Subject<Unit> _halt;
		private MainWindowController _mainWindowController;
		private PromotionWindowController _promotionWindowController;

		public override void FinishedLaunching (NSObject notification)
		{
			InitializeMainMenuItems ();

			string crashMarker = CrashOccuredFile.ValueAsPath;
			if (File.Exists (crashMarker)) {
				BusinessMetrics.Fire (BusinessMetricEventName.LaunchAfterCrash, string.Empty);
				File.Delete (crashMarker);
			} else {
				BusinessMetrics.Fire (BusinessMetricEventName.LaunchClean, string.Empty);
			}

			// The remote settings come first, so every service below reads the addresses they give.
			_settings = ConfigurableManager.Initialize ();
			ConfigurableManager.AddSource (new S3ConfigurationSource ("S3ConfigurationSource", new HttpClientProvider (null)));

			_cancellationTokenSource = new CancellationTokenSource ();
			_model = new AppDelegateModel (_cancellationTokenSource);

			var healthUploader = new DETMetricUploader (_model.ClientProvider, _model.NetworkDetector);
			var businessUploader = new ForesterUploader (_model.ClientProvider);
			_metricUploads = new CompositeDisposable (
				Observable.Interval (HealthMetricsConfiguration.UploadInterval.Value).Subscribe (_ => healthUploader.UploadLogs ()),
				Observable.Interval (BusinessMetricsConfiguration.Interval.Value).Subscribe (_ => businessUploader.UploadLogs ()));

			_linkCommandFactory = new LinkCommandFactory (UserLinks.LinkFormats,
				link => NSWorkspace.SharedWorkspace.OpenUrl (new NSUrl (link)),
				link => NSWorkspace.SharedWorkspace.OpenUrl (new NSUrl (link)));

			// The login window and the requests share the one session that MapContainer holds.
			_loginModel = new LoginModel.Builder {
				LoginService = MapContainer.Instance.Container.Resolve<AuthenticationService> (),
				AccountService = _model.CDSStorageService.Service,
				Detector = new SolraBex.Utility.NetworkDetector (),
				TokenSource = _cancellationTokenSource
			}.Build ();
			_loginModel.PersistentLoginCompleted
				.Where (change => !change.Value)
				.Subscribe (_ => BeginInvokeOnMainThread (() => {
					CloseMainWindow ();
					ShowLogin ();
				}));

			ShowLogin ();
		}

		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return true;
		}

		public override void WillTerminate (NSNotification notification)
		{
			if (_mainWindowController != null) {
				CancelTransfers ();
				_halt.OnNext (Unit.Default);
			}
			_metricUploads.Dispose ();
			_cancellationTokenSource.Cancel ();
			_model.Dispose ();
			_settings.Dispose ();
		}

		/// <summary>
		/// A session restored from the keychain skips the login window.
		/// </summary>
		private void ShowLogin ()
		{
			if (_loginModel.IsLoggedIn) {
				ShowMainWindow ();
				return;
			}

			var loginViewModel = new LoginViewModel (_loginModel, _linkCommandFactory);
			_loginWindowController = new LoginWindowController ();
			_loginWindowController.SetLoginVM (loginViewModel);
			loginViewModel.LoginRequestCompleted
				.Where (result => result == LoginResult.Success)
				.Take (1)
				.Subscribe (_ => BeginInvokeOnMainThread (() => {
					_loginWindowController.Close ();
					_loginWindowController = null;
					ShowMainWindow ();
				}));
		}

		/// <summary>
		/// The view models come first, then the controller gets them in the order its nib load
		/// needs: the main view model before the window loads, the account after.
		/// </summary>
		private void ShowMainWindow ()
		{
			_halt = new Subject<Unit> ();
			var storage = _model.CDSStorageService;
			var detector = _model.NetworkDetector;
			var account = new AccountViewModel (storage, _halt, new QuotaHandler ());
			account.StartFetchAccountMetrics ();
			var download = new DownloadViewModel (new DownloadQueueModel (storage, detector), storage, _halt, detector,
				_model.NetworkChangeEventListener, _model.PowerModeChangeEventListener, account, ConfirmLowDiskSpace);
			var upload = new UploadViewModel (new UploadQueueModel (detector), storage, _halt, detector,
				_model.NetworkChangeEventListener, _model.PowerModeChangeEventListener, account);
			var mainWindowViewModel = new MainWindowViewModel (download, upload, _linkCommandFactory, _halt);

			_mainWindowController = new MainWindowController (detector);
			_mainWindowController.SetViewModel (mainWindowViewModel);
			_mainWindowController.AccountViewModel = account;
			_mainWindowController.ShowWindow (this);

			ShowPromotion ();
		}

		private void CloseMainWindow ()
		{
			if (_mainWindowController == null) {
				return;
			}
			CancelTransfers ();
			_halt.OnNext (Unit.Default);
			_mainWindowController.Close ();
			_mainWindowController = null;
		}

		/// <summary>
		/// Without a prompt: the caller has asked already. The main window shows no more results.
		/// </summary>
		private void CancelTransfers ()
		{
			var mainWindowViewModel = _mainWindowController.MyMainWindowViewModel;
			bool downloading = _mainWindowController.IsCurrentlyDownloading;
			bool uploading = _mainWindowController.IsCurrentlyUploading;
			_mainWindowController.IsClosing = true;
			if (downloading) {
				mainWindowViewModel.MyDownloadViewModel.Cancel.Execute (null);
			}
			if (uploading) {
				mainWindowViewModel.MyUploadViewModel.Cancel.Execute (null);
			}
		}

		/// <summary>
		/// The FTUE campaign window shows only when the server's campaign names a page.
		/// </summary>
		private async void ShowPromotion ()
		{
			var request = _model.CDSStorageService.Service.GetCampaign (_cancellationTokenSource.Token);
			try {
				await request;
			} catch (OperationCanceledException) {
				// The app is quitting: cancellation is the one failure that the CDS calls throw.
				return;
			}
			var campaign = request.Result;
			if (campaign.Status != RequestStatus.Success || string.IsNullOrEmpty (campaign.Content.url)) {
				return;
			}
			InvokeOnMainThread (() => {
				// The window loads before ShowPromotion, which uses its web view at once.
				_promotionWindowController = new PromotionWindowController ();
				_promotionWindowController.ShowWindow (this);
				_promotionWindowController.ShowPromotion (campaign.Content.url, MapContainer.Instance.Container.Resolve<IAuthService> (), _model.PandaService,
					UserInfo.AuthCountry, null, () => _promotionWindowController = null, _cancellationTokenSource.Token);
			});
		}

		private bool ConfirmLowDiskSpace ()
		{
			bool confirmed = false;
			InvokeOnMainThread (() => confirmed = MessageBoxHelpers.Confirm (I18N.Localized ("LowDiskSpaceHeaderMW", "Low Disk Space ..."),
				I18N.Localized ("LowDiskSpaceMessageMW", "Download anyway? ...")));
			return confirmed;
		}

		private void InitializeMainMenuItems ()
		{
			AboutMenuItem.Title = I18N.Localized ("AboutMenuItemMM", "About SolraBex ...");
			ManageStorageMenuItem.Title = I18N.Localized ("ManageStorageMenuItemMM", "Manage Storage ...");
			CancelMenuItem.Title = I18N.Localized ("CancelMenuItemMM", "Cancel ...");
			SignOutMenuItem.Title = I18N.Localized ("SignOutMenuItemMM", "Sign Out ...");
			QuitMenuItem.Title = I18N.Localized ("QuitMenuItemMM", "Quit SolraBex ...");
		}

		#region Menu actions

		/// <summary>
		/// Modal: the window's WillClose stops the modal session.
		/// </summary>
		[Action ("AboutAction:")]
		void AboutAction (NSObject sender)
		{
			using (var aboutWindowController = new AboutWindowController ()) {
				NSApplication.SharedApplication.RunModalForWindow (aboutWindowController.Window);
			}
		}

		[Action ("ManageStorageAction:")]
		void ManageStorageAction (NSObject sender)
		{
			_linkCommandFactory.GetCommand (UserLink.ManageStorage).Execute (null);
		}

		[Action ("CancelAction:")]
		void CancelAction (NSObject sender)
		{
			if (_mainWindowController != null) {
				_mainWindowController.UploadDownloadCancel ();
			}
		}

		/// <summary>
		/// Signing out ends the session; its change of IsLoggedIn swaps the main window for the
		/// login window.
		/// </summary>
		[Action ("SignOutAction:")]
		async void SignOutAction (NSObject sender)
		{
			if (_mainWindowController == null) {
				return;
			}
			var mainWindowViewModel = _mainWindowController.MyMainWindowViewModel;
			if (!MessageBoxHelpers.CancelUploadDownloads (mainWindowViewModel.MyDownloadViewModel.State, mainWindowViewModel.MyUploadViewModel.State,
				    CancelUploadDownloadsMsgTypes.SignOut)) {
				return;
			}
			CancelTransfers ();
			await _loginModel.LogoutAsync ();
		}

		/// <summary>
		/// Running transfers are confirmed as closing the main window confirms them.
		/// </summary>
		[Action ("QuitAction:")]
		void QuitAction (NSObject sender)
		{
			if (_mainWindowController != null && !_mainWindowController.Window.Delegate.WindowShouldClose (this)) {
				return;
			}
			NSApplication.SharedApplication.Terminate (this);
		}

		#endregion

		#region Outlets

		[Outlet]
		NSMenuItem AboutMenuItem { get; set; }

		[Outlet]
		NSMenuItem ManageStorageMenuItem { get; set; }

		[Outlet]
		NSMenuItem CancelMenuItem { get; set; }

		[Outlet]
		NSMenuItem SignOutMenuItem { get; set; }

		[Outlet]
		NSMenuItem QuitMenuItem { get; set; }

		#endregion
	}
}
