/*
 * A window delegate that decides whether the main window may close. It first asks the user to
 * confirm cancelling any running upload or download, and once closing is allowed it closes the
 * error list window.
 */
using MonoMac.Foundation;
using MonoMac.AppKit;
using System.Reactive.Linq;
using System.Reactive;
using SolraBex.UXModels.Main;
using SolraBex.Services;
using SolraBex.ViewModels.Transfer;
using CloudDriveCore;

namespace SolraBex
{
	public class MainWindowDelegate : NSWindowDelegate
	{

		private MainWindowController _myMainWindowController;
		private MainWindowViewModel _mainWindowViewModel;

		public MainWindowDelegate ()
		{
		}

		public MainWindowController MyMainWindowController {
			get {
				return _myMainWindowController;
			}
			set {
				_myMainWindowController = value;
			}
		}

		public MainWindowViewModel MyMainWindowViewModel { 
			get { 
				return _mainWindowViewModel; 
			} 
			set { 
				_mainWindowViewModel = value; 
			} 
		}
     
		
		public override bool WindowShouldClose (NSObject sender)
		{
			if (_myMainWindowController.IsCurrentlyUploading || _myMainWindowController.IsCurrentlyDownloading) {
				// IsClosing is set once the user agrees, so a second close attempt during the same
				// shutdown skips the confirmation.
				if (!_myMainWindowController.IsClosing) {
					var shouldCancel = MessageBoxHelpers.CancelUploadDownloads (_mainWindowViewModel.MyDownloadViewModel.State,
						_mainWindowViewModel.MyUploadViewModel.State,
						CancelUploadDownloadsMsgTypes.Closing);
					if (!shouldCancel) {
						return false;
					} else {
						_myMainWindowController.IsClosing = true;	
					}
				}
			}
			// Reached whenever the close goes ahead, including when no transfer was running.
			if (_myMainWindowController.ErrorListViewController != null) {
				_myMainWindowController.ErrorListViewController.Close ();
			}
			return true;
		}
	}
}
