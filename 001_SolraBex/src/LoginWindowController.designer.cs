using MonoMac.Foundation;
using MonoMac.AppKit;

namespace SolraBex
{
	partial class LoginWindowController
	{
		[Outlet]
		NSTextView CreateAccountHyperlink { get; set; }

		[Outlet]
		NSTextField EmailTextField { get; set; }

		[Outlet]
		NSImageView ErrorIcon { get; set; }

		[Outlet]
		NSTextField ErrorLabel { get; set; }

		[Outlet]
		NSView FieldComponents { get; set; }

		[Outlet]
		NSTextView ForgotPasswordHyperlink { get; set; }

		[Outlet]
		NSView LoginView { get; set; }

		[Outlet]
		NSTextField PasswordTextField { get; set; }

		[Outlet]
		SolidButton SignInButton { get; set; }

		[Outlet]
		NSTextField SignInHeaderLabel { get; set; }

		[Outlet]
		NSProgressIndicator SpinnerIndicator { get; set; }

		[Outlet]
		OverlayView SpinnerModal { get; set; }

		[Outlet]
		NSButton SpinnerOverlay { get; set; }

		[Outlet]
		NSTextView TermsOfUseStatement { get; set; }

		void ReleaseDesignerOutlets ()
		{
			if (CreateAccountHyperlink != null) {
				CreateAccountHyperlink.Dispose ();
				CreateAccountHyperlink = null;
			}

			if (EmailTextField != null) {
				EmailTextField.Dispose ();
				EmailTextField = null;
			}

			if (ErrorIcon != null) {
				ErrorIcon.Dispose ();
				ErrorIcon = null;
			}

			if (ErrorLabel != null) {
				ErrorLabel.Dispose ();
				ErrorLabel = null;
			}

			if (FieldComponents != null) {
				FieldComponents.Dispose ();
				FieldComponents = null;
			}

			if (ForgotPasswordHyperlink != null) {
				ForgotPasswordHyperlink.Dispose ();
				ForgotPasswordHyperlink = null;
			}

			if (LoginView != null) {
				LoginView.Dispose ();
				LoginView = null;
			}

			if (PasswordTextField != null) {
				PasswordTextField.Dispose ();
				PasswordTextField = null;
			}

			if (SignInButton != null) {
				SignInButton.Dispose ();
				SignInButton = null;
			}

			if (SignInHeaderLabel != null) {
				SignInHeaderLabel.Dispose ();
				SignInHeaderLabel = null;
			}

			if (SpinnerIndicator != null) {
				SpinnerIndicator.Dispose ();
				SpinnerIndicator = null;
			}

			if (SpinnerModal != null) {
				SpinnerModal.Dispose ();
				SpinnerModal = null;
			}

			if (SpinnerOverlay != null) {
				SpinnerOverlay.Dispose ();
				SpinnerOverlay = null;
			}

			if (TermsOfUseStatement != null) {
				TermsOfUseStatement.Dispose ();
				TermsOfUseStatement = null;
			}
		}
	}
}
