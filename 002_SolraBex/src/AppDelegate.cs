/*
 * Runs the updater's lifetime. On launch it sets the menu titles, opens a MainWindowController
 * with a fresh UpdateDownloaderVM and subscribes to that view model's UpdaterDownloadingState
 * before starting the download. Only two states are handled here. CloseApplication cancels the
 * updater, uploads health metrics, waits, launches the main app if the install succeeded, and then
 * closes the window. Retry tears down the window and the subscription and calls DownloadUpdate
 * again to rebuild both.
 */
using System;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using MonoMac.AppKit;
using MonoMac.Foundation;
using ReactiveUI;

namespace SolraBex
{
	[Register ("AppDelegate")]
	public class AppDelegate : NSApplicationDelegate
	{
		/// <summary>
		/// Replaced on every Retry, where it is closed, disposed and nulled before DownloadUpdate
		/// creates the next one.
		/// </summary>
		private MainWindowController mainWindowController;
		/// <summary>
		/// HaltApp cancels this once and then nulls it, so a second HaltApp call skips the cancel.
		/// </summary>
		private CancellationTokenSource _cancellationTokenSource;
		/// <summary>
		/// Holds the subscription to the current view model's state so that Retry can end it before
		/// the recursive call subscribes again.
		/// </summary>
		private IDisposable _stateSubscription;

		public AppDelegate ()
		{
		}

		/// <summary>
		/// Menu titles are set first; DownloadUpdate then opens the window and starts the download.
		/// </summary>
		public override void FinishedLaunching (NSObject notification)
		{
			InitializeMainMenuItems ();
			DownloadUpdate ();
		}

		public void DownloadUpdate ()
		{
			// Each call builds a new window; on Retry the previous one has already been closed and
			// disposed.
			mainWindowController = new MainWindowController ();
			mainWindowController.Window.ReleasedWhenClosed = true;
			mainWindowController.Window.MakeKeyAndOrderFront (this);

			//Start download stuff
			var downloader = new UpdateDownloader ();
			// A new token source is created for every call, so each attempt, including each retry,
			// hands its own token to its own view model.
			var syncCancellationTokenSource = new CancellationTokenSource ();
			var myUpdateDownloaderVM = new UpdateDownloaderVM (downloader, syncCancellationTokenSource);

			mainWindowController.MyUpdateDownloaderVM = myUpdateDownloaderVM;


			// ObservableForProperty reports only changes made after subscribing. That is why this
			// subscription is set up before StartDownload, which can set CloseApplication at once
			// if starting fails.
			_stateSubscription = mainWindowController.MyUpdateDownloaderVM
				.ObservableForProperty (x => x.UpdaterDownloadingState)
				.Subscribe (currentDownloadingState => {
				if (currentDownloadingState.Value == UpdateDownloaderVM.DownloadingState.CloseApplication) {
					mainWindowController.MyUpdateDownloaderVM.CancelUpdater ();
					mainWindowController.MyUpdateDownloaderVM.UploadHealthMetrics ();
					// The wait runs on a thread-pool thread so the main thread stays responsive;
					// the continuation moves back to the main thread before touching AppKit.
					Task.Run (() => { 
						Thread.Sleep (10000);    //Waiting around for Metrics to Upload
					}).ContinueWith ((_) => {
						InvokeOnMainThread (delegate {
							// This flag is set by the controller's InstallationComplete case, so
							// the main app is started only after that path has run.
							if (mainWindowController.MyUpdateDownloaderVM.IsUpdateInstalledSuccessfully) {
								System.Diagnostics.Process.Start (Common.AutoUpdateConfiguration.MainAppLocationLocal.ValueAsPath);
							}
							HaltApp ();
						});
					});
				} else if (currentDownloadingState.Value == UpdateDownloaderVM.DownloadingState.Retry) {
					//Close current Updater and spawn a new one
					if (mainWindowController != null) {
						// Close and Dispose come before the null, so the recursive DownloadUpdate
						// starts from an empty slot.
						mainWindowController.Close ();
						mainWindowController.Dispose ();
						mainWindowController = null;
					}
					// The old view model's subscription ends here; the recursive call sets up a new
					// one on the new view model.
					_stateSubscription.Dispose ();
					DownloadUpdate ();
				}
			});

			mainWindowController.StartDownload ();
		}

		/// <summary>
		/// Returning true lets AppKit quit once HaltApp has closed the only window.
		/// </summary>
		public override bool ApplicationShouldTerminateAfterLastWindowClosed (NSApplication sender)
		{
			return true;
		}

		private void HaltApp ()
		{
			InvokeOnMainThread (delegate {
				//Close current Updater
				if (mainWindowController != null) {
					mainWindowController.Close ();
					mainWindowController.Dispose ();
				}

				//Stop the thread
				if (_cancellationTokenSource != null) {
					_cancellationTokenSource.Cancel ();
					_cancellationTokenSource = null;
				}
			});
		}

		private void InitializeMainMenuItems ()
		{
			// The "Title" key supplies the application menu, the main menu and its item, so all
			// three show the same text.
			MainMenu.Title = I18N.Localized ("Title", "SolraBex ...");
			MainMenuItem.Title = I18N.Localized ("Title", "SolraBex ...");
			QuitMenuItem.Title = I18N.Localized ("Quit", "Quit SolraBex ...");
			AboutMenuItem.Title = I18N.Localized ("About", "About SolraBex ...");

			HideMenuItem.Title = I18N.Localized ("Hide", "Hide SolraBex ...");
			HideOthersMenuItem.Title = I18N.Localized ("HideOthers", "Hide Others ...");
			ShowAllMenuItem.Title = I18N.Localized ("ShowAll", "Show All");
			ApplicationMenu.Title = I18N.Localized ("Title", "SolraBex ...");
		}

		//strongly typed view accessor
		#region
		[Outlet]
		NSMenu ApplicationMenu { get; set; }

		[Outlet]
		NSMenuItem AboutMenuItem { get; set; }

		[Outlet]
		NSMenuItem HideMenuItem { get; set; }

		[Outlet]
		NSMenuItem HideOthersMenuItem { get; set; }

		[Outlet]
		NSMenu MainMenu { get; set; }

		[Outlet]
		NSMenuItem MainMenuItem { get; set; }

		[Outlet]
		NSMenuItem QuitMenuItem { get; set; }

		[Outlet]
		NSMenuItem ShowAllMenuItem { get; set; }
		#endregion

		/// <summary>
		/// Each outlet is disposed and nulled only if set, so calling this twice does no harm.
		/// </summary>
		private void ReleaseDesignerOutlets ()
		{
			if (ApplicationMenu != null) {
				ApplicationMenu.Dispose ();
				ApplicationMenu = null;
			}

			if (AboutMenuItem != null) {
				AboutMenuItem.Dispose ();
				AboutMenuItem = null;
			}

			if (HideMenuItem != null) {
				HideMenuItem.Dispose ();
				HideMenuItem = null;
			}

			if (HideOthersMenuItem != null) {
				HideOthersMenuItem.Dispose ();
				HideOthersMenuItem = null;
			}

			if (MainMenu != null) {
				MainMenu.Dispose ();
				MainMenu = null;
			}

			if (MainMenuItem != null) {
				MainMenuItem.Dispose ();
				MainMenuItem = null;
			}

			if (QuitMenuItem != null) {
				QuitMenuItem.Dispose ();
				QuitMenuItem = null;
			}

			if (ShowAllMenuItem != null) {
				ShowAllMenuItem.Dispose ();
				ShowAllMenuItem = null;
			}
		}
	}
}
