using System;
using System.Linq;
using MonoMac.AppKit;
using MonoMac.Foundation;
using SolraBex.Diagnostics.Metrics;
using SolraBex.ViewModels.Transfer;

namespace SolraBex
{
	/// <summary>
	/// Window listing the files the given transfer could not move, one line each with its error.
	/// It is reused: each Open fills it again from the transfer's current errors.
	/// </summary>
	[Register ("ErrorListViewController")]
	public class ErrorListViewController : NSWindowController
	{
		// Called when created from unmanaged code
		public ErrorListViewController (IntPtr handle) : base (handle)
		{
		}

		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public ErrorListViewController (NSCoder coder) : base (coder)
		{
		}

		// Call to load from the XIB/NIB file
		public ErrorListViewController () : base ("ErrorListWindow")
		{
		}

		[Outlet]
		NSTextField HeaderLabel { get; set; }

		[Outlet]
		NSTextView ErrorListTextView { get; set; }

		/// <summary>
		/// True until the window is first shown, and again once it closes.
		/// </summary>
		public bool WindowIsClosed { get; private set; } = true;

		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();
			Window.Title = I18N.Localized ("TitleMW", "SolraBex ...");
			Window.BackgroundColor = NSColor.White;
			Window.WillClose += (sender, e) => WindowIsClosed = true;
		}

		/// <summary>
		/// With no transfer there is nothing to list, and the window stays as it is.
		/// </summary>
		public void Open (TransferViewModel transferViewModel)
		{
			if (transferViewModel == null) {
				return;
			}
			BusinessMetrics.Fire (BusinessMetricEventName.ViewedErrors, string.Empty, transferViewModel.ErrorCount);
			// Showing the window loads it, and with it the outlets filled below.
			Window.MakeKeyAndOrderFront (this);
			WindowIsClosed = false;

			HeaderLabel.StringValue = I18N.Localized ("ErrorListHeaderMW", "There was a problem with the following files ...");
			var lines = transferViewModel.GetErrors ()
				.Select (error => string.Format (I18N.Localized ("ErrorListItemMW", "{0}: {1}"), error.ErrorPath, error.ErrorState));
			ErrorListTextView.TextStorage.SetString (new NSAttributedString (string.Join (System.Environment.NewLine, lines),
				new NSStringAttributes { Font = NSFont.SystemFontOfSize (Constants.TransferErrorModalMessageFontSize), ForegroundColor = Constants.PrimaryFontColor }));
		}
	}
}
