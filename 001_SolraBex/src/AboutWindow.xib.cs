using System;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;
using MonoMac.Foundation;

namespace SolraBex
{
	[Register ("AboutWindowController")]
	public partial class AboutWindowController
	{
		#region Designer outlets and actions

		[Outlet]
		MonoMac.AppKit.NSButton CloseButton { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextFieldCell CopyrightNoticeLabel { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextView PrivacyNoticeTextView { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextView TermsOfUseTextView { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextView ThirdPartyLicensesTextView { get; set; }

		[Outlet]
		MonoMac.AppKit.NSTextField VersionLabel { get; set; }

		/// <summary>
		/// The body is in the controller's other partial half, where it closes the window.
		/// </summary>
		[Action ("OnCloseAction:")]
		partial void OnCloseAction (MonoMac.Foundation.NSObject sender);

		void ReleaseDesignerOutlets ()
		{
			// Because of each null check, a second call skips outlets already released instead of
			// disposing them again.
			if (CloseButton != null) {
				CloseButton.Dispose ();
				CloseButton = null;
			}

			if (CopyrightNoticeLabel != null) {
				CopyrightNoticeLabel.Dispose ();
				CopyrightNoticeLabel = null;
			}

			if (PrivacyNoticeTextView != null) {
				PrivacyNoticeTextView.Dispose ();
				PrivacyNoticeTextView = null;
			}

			if (TermsOfUseTextView != null) {
				TermsOfUseTextView.Dispose ();
				TermsOfUseTextView = null;
			}

			if (ThirdPartyLicensesTextView != null) {
				ThirdPartyLicensesTextView.Dispose ();
				ThirdPartyLicensesTextView = null;
			}

			if (VersionLabel != null) {
				VersionLabel.Dispose ();
				VersionLabel = null;
			}
		}

		#endregion
	}

	[Register ("AboutWindow")]
	public partial class AboutWindow : NSWindow
	{
		#region Constructors

		// Called when created from unmanaged code
		public AboutWindow (IntPtr handle) : base(handle)
		{
			Initialize ();
		}
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AboutWindow (NSCoder coder) : base(coder)
		{
			Initialize ();
		}

		/// <summary>
		/// Both constructors call this, so setup added here runs for nib loading and native
		/// creation alike.
		/// </summary>
		void Initialize ()
		{
		}
		#endregion

		void ReleaseDesignerOutlets ()
		{
		}
	}
}
