using Common;
using MonoMac.AppKit;
using MonoMac.Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using SolraBex.Utility;
using System.Reactive.Linq;
using SolraBex.Configuration;
using Amazon.Auth.Map;

namespace SolraBex
{
	public partial class AboutWindowController : NSWindowController
	{
		#region Constructors

		// Called when created from unmanaged code
		public AboutWindowController (IntPtr handle) : base(handle)
		{
			Initialize ();
		}
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public AboutWindowController (NSCoder coder) : base(coder)
		{
			Initialize ();
		}
		// Call to load from the XIB/NIB file
		public AboutWindowController () : base("AboutWindow")
		{
			Initialize ();
		}

		#endregion

		void Initialize()
		{
			// The factory must exist before Window is read on the next line. Reading Window loads
			// the nib, and AwakeFromNib runs during that load and asks the factory for URLs.
			_linkCommandFactory = new LinkCommandFactory(UserLinks.LinkFormats, link => {}, link => {});
			this.Window.WillClose += (object sender, EventArgs e) => {
				NSApplication.SharedApplication.StopModal();
			};
		}

		// Shared initialization code
		public override void AwakeFromNib ()
		{
			base.AwakeFromNib ();

			this.Window.Title = I18N.Localized ("AboutMenuItemMM", "About SolraBex ...");
			this.Window.BackgroundColor = NSColor.White;

			FixNSTextViewHyperLink(this.TermsOfUseTextView, I18N.Localized ("TermsAW", "Terms  ..."),
				NSTextAlignment.Center, UserLink.TermsOfUse);
			FixNSTextViewHyperLink(this.PrivacyNoticeTextView, I18N.Localized ("PrivacyNoticeAW", "Privacy Notice  ..."),
				NSTextAlignment.Center, UserLink.PrivacyNotice);
			FixNSTextViewHyperLink(this.ThirdPartyLicensesTextView, I18N.Localized ("ThirdPartyLicensesAW", "Third Party Licenses  ..."),
				NSTextAlignment.Center, UserLink.ThirdPartyLicenses);

            string commitId = Platform.Environment.CommitId;
            // {0} receives the assembly version and {1} the commit id.
            this.VersionLabel.StringValue = string.Format(I18N.Localized ("VersionAW", "Version {0} ({1})  ..."),
                Platform.Environment.AssemblyVersion,
                commitId);

			// The year is read each time the nib loads, so {0} is the current year of the
			// machine's clock.
			this.CopyrightNoticeLabel.StringValue = string.Format(I18N.Localized ("CopyrightAW", "Copyright notice  ..."), DateTime.Now.Year);

			this.CloseButton.Title = I18N.Localized ("CloseAW", "Close  ...");
		}

		#region Window events

		partial void OnCloseAction (NSObject sender)
		{
			this.Window.Close ();
		}

		#endregion

		//strongly typed window accessor
		public new AboutWindow Window {
			get {
				// The cast throws InvalidCastException if the nib's window is not registered as
				// AboutWindow.
				return (AboutWindow)base.Window;
			}
		}


		/// <summary>
		/// Replaces the view's whole contents with displayText as a single link run. The run takes
		/// its URL from the factory and uses the primary font color, a single underline, the About
		/// window text size and the given alignment.
		/// </summary>
		private void FixNSTextViewHyperLink(NSTextView view, string displayText, NSTextAlignment alignment, UserLink userLink)
		{
			var textStorage = view.TextStorage;

			var attrStr = new NSMutableAttributedString(displayText);
			var attrs = new NSStringAttributes()
				.Link(_linkCommandFactory.GetUrl(userLink))
				.ForegroundColor(Constants.PrimaryFontColor)
				.Underline(NSUnderlineStyle.Single)
				.Font(NSFont.SystemFontOfSize(Constants.StandardTxtSizeAboutWindow));
			var paragraphStyle = new NSMutableParagraphStyle();
			paragraphStyle.Alignment = alignment;
			textStorage.SetString(attrStr.AddAttributes(attrs.ParagraphStyle(paragraphStyle)));

			// These attributes are applied over link text when it is drawn. Setting them keeps the
			// link in the primary color instead of the view's default link color and shows a
			// pointing hand over it.
			view.LinkTextAttributes = new NSStringAttributes()
				.ForegroundColor(Constants.PrimaryFontColor)
				.Cursor(NSCursor.PointingHandCursor)
				.Dictionary;
		}
		LinkCommandFactory _linkCommandFactory;
	}
}
