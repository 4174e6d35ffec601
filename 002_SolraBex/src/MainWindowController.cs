/*
 * Window controller for the updater, driving a state machine held in
 * UpdateDownloaderVM.UpdaterDownloadingState. StartDownload subscribes to state changes on the
 * main thread, starts the download and copies ProgressPercentage into the bar and label. Most
 * state handlers update the UI and write the next state back, which re-enters the same
 * subscription. DownloadCompleted moves to Installing, and the install task later sets
 * InstallationComplete or InsufficientPermissions. Those states, like Fatal, Canceled and a
 * declined retry, end in CloseApplication, which AppDelegate handles. The cancel button sets
 * Canceled after a confirming alert.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using MonoMac.AppKit;
using MonoMac.Foundation;
using ReactiveUI;

namespace SolraBex
{
	[Register ("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		/// <summary>
		/// Holds the open cancel confirmation so that DownloadCompleted can dismiss it; it is null
		/// when no alert is showing.
		/// </summary>
		private NSAlert oAlert;

		public MainWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}

		[Export ("initWithCoder:")]
		public MainWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}

		/// <summary>
		/// Loads the nib named MainWindow.
		/// </summary>
		public MainWindowController () : base ("MainWindow")
		{
			Initialize ();
		}

		/// <summary>
		/// Must be set before StartDownload, since StartDownload and HookUpEvents dereference it
		/// without checking.
		/// </summary>
		public UpdateDownloaderVM MyUpdateDownloaderVM { get; set; }

		void Initialize ()
		{
		}

		/// <summary>
		/// Hides the base property with a typed cast, which throws InvalidCastException if the
		/// nib's window is not a MainWindow.
		/// </summary>
		new public MainWindow Window {
			get { 
				return (MainWindow)base.Window;
			}
		}

		/// <summary>
		/// Styles are applied here because outlets are connected only once the nib has loaded.
		/// </summary>
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			FixUIStyles ();
		}

		private void FixUIStyles ()
		{
			Window.Title = I18N.Localized ("Title", "SolraBex ...");
			DownloadCancelBtn.Title = I18N.Localized ("Cancel", "Cancel..");

			DownloadProgressText.StringValue = I18N.Localized ("Installing1", "Cloud Drive is installing a new version....") 
				+ " " 
				+ I18N.Localized ("Installing2", "You can use the app when the install is complete.");

			// Formats 0 as a whole percentage in the user's culture, such as 0 %.
			DownloadProgressPercentage.StringValue = 0f.ToString ("P0", CultureInfo.CurrentCulture);
			InstallingProgress.Hidden = true;
		}

		[Action ("DownloadCancelClicked:")]
		private void DownloadCancelClicked (NSObject sender)
		{
			InvokeOnMainThread (delegate {
				oAlert = new NSAlert ();
				oAlert.AddButton (I18N.Localized ("Yes", "Yes.."));
				oAlert.AddButton (I18N.Localized ("No", "Cancel.."));

				oAlert.MessageText = I18N.Localized ("CancelUpdate", "Are you sure you want to cancel the update?..");
				oAlert.AlertStyle = NSAlertStyle.Informational;

				// RunModal blocks until the user chooses. The first button added, Yes, returns
				// First, and only that answer sets Canceled.
				int answer = oAlert.RunModal ();
				if (answer == (int)NSAlertButtonReturn.First) {
					MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.Canceled;
				}
				// Cleared so that DownloadCompleted does not act on an alert that has already
				// closed.
				oAlert = null;
			});
		}

		private void HookUpEvents ()
		{
			// Download Progress
			MyUpdateDownloaderVM
				.ObservableForProperty (x => x.UpdaterDownloadingState)
				.ObserveOn (RxApp.MainThreadScheduler)
				.Subscribe (currentDownloadingState => {
				switch (currentDownloadingState.Value) {
				case UpdateDownloaderVM.DownloadingState.Downloading:
					DownloadProgressBar.MinValue = Constants.ProgressMinPercentage;
					DownloadProgressBar.MaxValue = Constants.ProgressMaxPercentage;
					DownloadProgressText.StringValue = I18N.Localized ("Progress1", "Cloud Drive is downloading a new Version...") 
						+ " " 
						+ I18N.Localized ("Progress2", "You can use the app when the install is complete.");
					InstallingProgress.Hidden = true;
					DownloadProgressBar.Hidden = false;
					break;
				case UpdateDownloaderVM.DownloadingState.DownloadCompleted:
					// If the cancel confirmation is still open when the download finishes, the
					// suppression button and then the second button, No, are clicked to close it
					// without setting Canceled.
					if (oAlert != null) {
						var Buttons = oAlert.Buttons;
						oAlert.SuppressionButton.PerformClick (this);
						if (Buttons != null && Buttons.Count () > 1) {
							NSButton noButtonOnWindow = Buttons [1];
							noButtonOnWindow.PerformClick (oAlert.Window);
						}
					}
					DownloadCancelBtn.Hidden = true;

					//Time to install the downloaded update
					MyUpdateDownloaderVM.StartInstalling ().ContinueWith ((permissionsAvailable) => {
						InvokeOnMainThread (delegate {
							if (permissionsAvailable == null || !permissionsAvailable.Result) {
								MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.InsufficientPermissions;
							} else {
								MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.InstallationComplete;
							}
						});
					});
					// Set at once, before the install task finishes, so the UI switches to the
					// installing view; the continuation's state replaces it later.
					MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.Installing;
					break;
				case UpdateDownloaderVM.DownloadingState.Installing:
					DownloadProgressBar.Hidden = true;
					InstallingProgress.Hidden = false;
					DownloadProgressPercentage.Hidden = true;
					InstallingProgress.StartAnimation (this);
					DownloadProgressText.StringValue = I18N.Localized ("Installing1", "Cloud Drive is installing a new version....")
						+ " "
						+ I18N.Localized ("Installing2", "You can use the app when the install is complete.");
					break;
				case UpdateDownloaderVM.DownloadingState.InstallationComplete:
					// AppDelegate reads this flag after CloseApplication to decide whether to
					// launch the main app.
					MyUpdateDownloaderVM.IsUpdateInstalledSuccessfully = true;
					MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.CloseApplication;
					break;
				case UpdateDownloaderVM.DownloadingState.InsufficientPermissions:
					// Shows a blocking warning; CloseApplication follows only after the user
					// dismisses it.
					MessageResource.GenerateBlankDialogBox (string.Empty, 
						I18N.Localized ("NoPermission", "You do not have permission..."), 
						NSAlertStyle.Warning, NSImageName.Caution,
						new string[] { I18N.Localized ("OK", "ok...") }).RunModal ();

					MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.CloseApplication;
					break;
				case UpdateDownloaderVM.DownloadingState.DownloadingErrored:
					var error = I18N.Localized ("DownloadError1", "There was a problem downloading ....") + I18N.Localized ("DownloadError2", "Make sure your network connection is active....");
					var isRetry = MessageResource.Confirm (string.Empty, error);
					// Any answer other than true, including a declined retry, goes to
					// CloseApplication.
					if (isRetry == true) {
						MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.Retry;
					} else {
						MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.CloseApplication;
					}
					break;
				case UpdateDownloaderVM.DownloadingState.Fatal:
					MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.CloseApplication;
					break;
				case UpdateDownloaderVM.DownloadingState.Canceled:
					MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.CloseApplication;
					break;
				}
			});
		}

		public bool StartDownload ()
		{
			// Events are hooked before the download starts, so state changes made while starting
			// reach the handlers above.
			HookUpEvents ();

			//Start the Download
			if (!MyUpdateDownloaderVM.StartDownloading ()) {
				MyUpdateDownloaderVM.UpdaterDownloadingState = UpdateDownloaderVM.DownloadingState.CloseApplication;
				return false;
			}

			// WhenAnyValue emits the current value first and then every change. For example, 37
			// sets the bar to 37 and the label to 37/100 = 0.37, shown as 37 %.
			MyUpdateDownloaderVM.WhenAnyValue (x => x.ProgressPercentage)
				.ObserveOn (RxApp.MainThreadScheduler)
				.Subscribe ((progressPercentage) => {
				DownloadProgressBar.DoubleValue = progressPercentage;
				DownloadProgressPercentage.StringValue = ((float)progressPercentage / Constants.ProgressMaxPercentage).ToString ("P0", CultureInfo.CurrentCulture);
			}, (exception) => {
			}, () => {
			});
			return true;
		}

		#region Properties
		[Outlet]
		private NSImageView CloudDriveImgView { get; set; }

		[Outlet]
		private NSButton DownloadCancelBtn { get; set; }

		[Outlet]
		private NSBox DownloadingBox { get; set; }

		[Outlet]
		private NSProgressIndicator DownloadProgressBar { get; set; }

		[Outlet]
		private NSTextField DownloadProgressPercentage { get; set; }

		[Outlet]
		private NSTextField DownloadProgressText { get; set; }

		[Outlet]
		private NSProgressIndicator InstallingProgress { get; set; }
		#endregion

		/// <summary>
		/// Disposes each outlet and nulls it, skipping any that are already null.
		/// </summary>
		private void ReleaseDesignerOutlets ()
		{
			if (CloudDriveImgView != null) {
				CloudDriveImgView.Dispose ();
				CloudDriveImgView = null;
			}

			if (DownloadCancelBtn != null) {
				DownloadCancelBtn.Dispose ();
				DownloadCancelBtn = null;
			}

			if (DownloadProgressBar != null) {
				DownloadProgressBar.Dispose ();
				DownloadProgressBar = null;
			}

			if (DownloadProgressPercentage != null) {
				DownloadProgressPercentage.Dispose ();
				DownloadProgressPercentage = null;
			}

			if (DownloadProgressText != null) {
				DownloadProgressText.Dispose ();
				DownloadProgressText = null;
			}

			if (InstallingProgress != null) {
				InstallingProgress.Dispose ();
				InstallingProgress = null;
			}

			if (DownloadingBox != null) {
				DownloadingBox.Dispose ();
				DownloadingBox = null;
			}
		}
	}
}
