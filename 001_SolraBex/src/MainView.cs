/*
 * The main window's content view, which accepts files and folders dragged onto it and hands their
 * paths to MainWindowController for upload. It registers for filename drags when loaded and lights
 * the dotted box while an acceptable drag hovers over it. On drop it checks download, network and
 * quota state before extracting file paths from the pasteboard.
 */
using System;
using MonoMac.Foundation;
using MonoMac.AppKit;
using System.Linq;
using System.Reactive.Linq;
using SolraBex.Services;
using System.Reactive;
using CloudDriveCore;
using SolraBex.ViewModels.Transfer;
using Platform.Utility;

namespace SolraBex
{
	
	[Register ("MainView")]
	public class MainView : NSView
	{
		public MainView (IntPtr handle) : base (handle)
		{
		}
		
		[Export ("initWithCoder:")]
		public MainView (NSCoder coder) : base (coder)
		{
		}
        
		public MainWindowController MyMainWindowController{ get; set;}
		
		public override void ResetCursorRects ()
		{
			// Clearing the cursor rects and re-adding one over the whole bounds keeps the arrow
			// cursor everywhere in the view.
			this.DiscardCursorRects ();
			this.AddCursorRect (this.Bounds, NSCursor.ArrowCursor);
		}

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			this.RegisterForDraggedTypes (new string[] { NSPasteboard.NSFilenamesType });
		}

		[Export ("draggingEntered:")]
		public override NSDragOperation DraggingEntered (NSDraggingInfo sender)
		{
			var pboard = sender.DraggingPasteboard;
			var sourceDragMask = NSDragOperation.None;
			// A drag is offered Copy only when it carries filenames, uploading is enabled and the
			// error list window is closed; otherwise None is returned and the box stays
			// unhighlighted.
			if (pboard.Types.Contains (NSPasteboard.NSFilenamesType) && MyMainWindowController.IsUploadFilesButtonEnabled && MyMainWindowController.ErrorListViewController.WindowIsClosed) {
				MyMainWindowController.MyDottedBox.DraggingFiles = true;
				sourceDragMask = NSDragOperation.Copy;
			} 
			return sourceDragMask;
		}

		[Export ("performDragOperation:")]
		public override bool PerformDragOperation (NSDraggingInfo sender)
		{
			// The highlight is cleared first so it goes away even when the drop is refused below.
			MyMainWindowController.MyDottedBox.DraggingFiles = false;
			if (MyMainWindowController.IsCurrentlyDownloading) {
				return false;
			}

			if (!MyMainWindowController.MyMainWindowViewModel.MyUploadViewModel.IsNetworkAvailable) {
				// The alert is queued on the main thread instead of being shown inside the drag
				// callback.
				this.BeginInvokeOnMainThread (() => {
					MyMainWindowController.ShowNetworkAlert ();
				});

				return false;
			}

			if (!MyMainWindowController.MyMainWindowViewModel.MyUploadViewModel.IsUnlimitedEverything &&
				!MyMainWindowController.MyMainWindowViewModel.MyUploadViewModel.IsUnlimitedPhotos &&
				MyMainWindowController.AccountViewModel.QuotaState == AccountQuotaStates.Over){
				MyMainWindowController.MyMainWindowViewModel.MyUploadViewModel.IsUploadOnOverQuotaErrorOccurred = true;
				MyMainWindowController.MyMainWindowViewModel.MyUploadViewModel.IsUploadOnOverQuotaErrorOccurred = false;
				return false;
			} 

			var pboard = sender.DraggingPasteboard;
			bool foundDir = pboard.Types.Contains (NSPasteboard.NSFilenamesType);
			// Each pasteboard item's file URL string becomes a local path; items with no URL or an
			// empty NSUrl are skipped. True is returned even when no path survives.
			if (foundDir) {
				var items = pboard.PasteboardItems;
				var filesUrlList = 
					from i in items
						let filesUrl = i.GetStringForType ("public.file-url")
					where !String.IsNullOrWhiteSpace (filesUrl)
						let filesNSUrl = new NSUrl (filesUrl)
					where filesNSUrl != null && !filesNSUrl.IsNullOrEmpty ()
						select filesNSUrl.Path;
				
				if (filesUrlList.Any ()) {
					MyMainWindowController.DoUploadFoldersFiles (filesUrlList.ToArray ());
				}
				return true;
			}
			return false;
		}
		

		public override void DraggingExited (NSDraggingInfo sender)
		{
			MyMainWindowController.MyDottedBox.DraggingFiles = false;
		}

		public override void DraggingEnded (NSDraggingInfo sender)
		{
			MyMainWindowController.MyDottedBox.DraggingFiles = false;
		}
	}
}
