/*
 * Runs the sign-in window. On nib load it wires the field events, fills localized text and styles
 * the controls. SetLoginVM then attaches a LoginViewModel, and it must be called before any
 * sign-in attempt, because LogIn writes to _viewModel. A sign-in goes from LogIn (Return in a
 * field, or the button) to the spinner overlay and SignInCommand. The result comes back through
 * the LoginRequestCompleted subscription to LogInRequestCompleted, which hides the spinner and
 * shows any error. The error label shares state with the layout: _initialTop holds the field
 * group's original position, so showing and hiding errors can shift the group and then restore it.
 */
using System;

using MonoMac.Foundation;
using MonoMac.AppKit;
using MonoMac.ObjCRuntime;
using SolraBex.ViewModels;
using SolraBex.Models;
using System.Drawing;
using SolraBex.Utility;

namespace SolraBex
{
	[Register ("LoginWindowController")]
    public partial class LoginWindowController : NSWindowController
    {
        #region Constructors
        
		// Called when created from unmanaged code
		public LoginWindowController (IntPtr handle) : base (handle)
		{
			Initialize ();
		}
        
		// Called when created directly from a XIB file
		[Export ("initWithCoder:")]
		public LoginWindowController (NSCoder coder) : base (coder)
		{
			Initialize ();
		}
        
		// Call to load from the XIB/NIB file
		public LoginWindowController () : base ("LoginWindow")
		{
			Initialize ();
		}
		
		// Shared initialization code
		void Initialize ()
		{
		}

        #endregion

        //strongly typed window accessor
        public new LoginWindow Window
        {
            get
            {
                // This throws InvalidCastException if the nib's window is not a LoginWindow.
                return (LoginWindow)base.Window;
            }
        }

        /// <summary>
        /// The same constant feeds both the Export attribute on LogIn and the Selector given to the
        /// text fields, so the action name and the exported method always match.
        /// </summary>
        private const string SIGN_IN_SELECTOR = "SignIn";

        /// <summary>
        /// This holds FieldComponents' Y origin as loaded from the nib. It is captured in
        /// FixUiStyles before any error has shifted the group, and HideErrorLabel restores it.
        /// </summary>
        private float _initialTop;
        private LoginViewModel _viewModel = null; 

        public void SetLoginVM(LoginViewModel loginVM)
        {
            _viewModel = loginVM;

            // Results of SignInCommand arrive here and are routed to LogInRequestCompleted.
            _viewModel.LoginRequestCompleted.Subscribe(LogInRequestCompleted);

            // The window is brought to the front and made key only when it is able to become the
            // main window.
            if (this.Window.CanBecomeMainWindow)
            {
                this.Window.MakeKeyAndOrderFront(NSApplication.SharedApplication);
            }
        }

	    public override void AwakeFromNib ()
	    {
	        base.AwakeFromNib();

	        // Order matters here: FixUiStyles records _initialTop, so it must run before any error
	        // label can move the field group.
	        RegisterEvents();
            SetLanguageText();
	        FixUiStyles();
	    }


        public void ShowErrorLabel(string label)
        {
            EmailTextField.Layer.BorderColor = Constants.ValidationErrorRed.CGColor;
            EmailTextField.Layer.BorderWidth = 1;
            PasswordTextField.Layer.BorderColor = Constants.ValidationErrorRed.CGColor;
            PasswordTextField.Layer.BorderWidth = 1;

            // The group is shifted only on the hidden-to-shown transition, so that repeated errors
            // do not push it further. For example, with Top 200 and a label height of 20, the
            // group moves to 180 once, and a second error leaves it at 180.
            if (ErrorLabel.Hidden)
            {
                float newTop = FieldComponents.Frame.Top - ErrorLabel.Frame.Height;
                SetFieldComponentTop(newTop);
            }

            ErrorLabel.StringValue = label;
            ErrorLabel.Hidden = false;
            ErrorIcon.Hidden = false;
        }

        public void HideErrorLabel()
        {
            EmailTextField.Layer.BorderWidth = 0;
            PasswordTextField.Layer.BorderWidth = 0;

            // The saved top is restored only if the label was showing, which is the one case where
            // the group was shifted.
            if (!ErrorLabel.Hidden)
            {
                SetFieldComponentTop(_initialTop);
            }

            ErrorLabel.Hidden = true;
            ErrorIcon.Hidden = true;
        }

        public void ShowLoadingModal()
        {
            EmailTextField.Editable = false;
            PasswordTextField.Editable = false;

            // Removing the overlay and re-adding it with Above and no reference view places it on
            // top of every other subview of LoginView, so it covers the fields.
            SpinnerModal.RemoveFromSuperview();
            LoginView.AddSubview(SpinnerModal, NSWindowOrderingMode.Above, null);
            SpinnerModal.Hidden = false;
            SpinnerIndicator.StartAnimation(this);
        }

        public void HideLoadingModal()
        {
            // Each outlet is null-checked, so this can be called even when some outlets are null.
            if (EmailTextField != null)
            {
                EmailTextField.Editable = true;
            }

            if (PasswordTextField != null)
            {
                PasswordTextField.Editable = true;
            }

            if (SpinnerModal != null)
            {
                SpinnerModal.Hidden = true;
            }

            if (SpinnerIndicator != null)
            {
                SpinnerIndicator.StopAnimation(this);
            }
        }

        public void SetSignInHeaderLabelText(string text)
        {
            // Wrapping is switched on for the current cell before that cell is handed to
            // CenteredTextFieldCell, which then becomes the label's cell.
            SignInHeaderLabel.Cell.Wraps = true;
            SignInHeaderLabel.Cell = new CenteredTextFieldCell(SignInHeaderLabel.Cell);
            SignInHeaderLabel.StringValue = text;
        }

        public void SetEmailPlaceholderText(string placeholder)
        {
            EmailTextField.Cell.PlaceholderString = placeholder;
        }

        public void SetPasswordPlaceholderText(string placeholder)
        {
            PasswordTextField.Cell.PlaceholderString = placeholder;
        }

        public void SetTermsOfUseStatementText(string text)
        {
            // The text is passed through MarkdownExtensions.ConvertToLinkedString before the
            // statement style is added over its whole length.
            var attributedText = MarkdownExtensions.ConvertToLinkedString(new NSAttributedString(text));
            attributedText.BeginEditing();
            attributedText.AddAttributes(Constants.TermsOfUseStatementStyle);
            attributedText.EndEditing();

            // LinkTextAttributes controls how link runs look inside the text view. It is set
            // before the value so the new text renders with it.
            TermsOfUseStatement.LinkTextAttributes = Constants.LoginWindowLinkStyle.Dictionary;
            TermsOfUseStatement.SetAttributedValue(attributedText);
        }

        public void SetSignInButtonText(string text)
        {
            SignInButton.Title = text;
        }

        public void SetCreateAccountButtonText(string text)
        {
            CreateAccountHyperlink.LinkTextAttributes = Constants.LoginWindowLinkStyle.Dictionary;
            CreateAccountHyperlink.SetAttributedValue(generateHyperlink(text));
        }

        public void SetForgotPasswordButtonText(string text)
        {
            ForgotPasswordHyperlink.LinkTextAttributes = Constants.LoginWindowLinkStyle.Dictionary;
            ForgotPasswordHyperlink.SetAttributedValue(generateHyperlink(text));
        }

        private NSMutableAttributedString generateHyperlink(string text)
        {
            // The result gets the link style over its whole range through the AddAttributes
            // extension, which is the one the create-account and forgot-password links use.
            var attributedText = MarkdownExtensions.ConvertToLinkedString(new NSMutableAttributedString(text));
            attributedText.AddAttributes(Constants.LoginWindowLinkStyle);
            return attributedText;
        }

        private void SetLanguageText()
        {
            // Each visible string is looked up by key through I18N.Localized, with a second text
            // argument passed alongside the key.
            Window.Title = I18N.Localized("TitleLW", "Login window title ...");
            SetSignInHeaderLabelText(I18N.Localized("SignInLabelLW", "Sign in header text ..."));
            SetEmailPlaceholderText(I18N.Localized("EmailPlaceholderLW", "Email placeholder ..."));
            SetPasswordPlaceholderText(I18N.Localized("PasswordPlaceholderLW", "Password placeholder ..."));
            SetTermsOfUseStatementText(I18N.Localized("TermsOfUseStatementLW", "Terms of use ..."));
            SetSignInButtonText(I18N.Localized("SignInButtonLW", "Text on the sign in button ..."));
            SetCreateAccountButtonText(I18N.Localized("CreateAccountLinkLW", "Create account link text ..."));
            SetForgotPasswordButtonText(I18N.Localized("ForgotPasswordLinkLW", "Forgot password link text ..."));
        }

        private void FixUiStyles()
        {
            // The frame must be read here, before any error label has moved the group.
            _initialTop = FieldComponents.Frame.Top;

            // Style the SignIn button based on the generic button design
            SignInButton.FontColor = Constants.LoginButtonFontColor;
            SignInButton.DisabledFontColor = Constants.LoginButtonDisabledFontColor;
            SignInButton.NormalColor = Constants.LoginButtonNormal;
            SignInButton.HoverColor = Constants.LoginButtonHover;
            SignInButton.ClickColor = Constants.LoginButtonClick;
            SignInButton.DisabledColor = Constants.LoginButtonDisabled;

            // Style the spinner modal
            SpinnerModal.Color = Constants.LoadingOverlayColor;
            SpinnerIndicator.UseWhiteSpinner();
        }

	    private void RegisterEvents()
	    {
            EmailTextField.Changed += SignInTextField_Changed;
            PasswordTextField.Changed += SignInTextField_Changed;

            // A text field sends its action when Return ends editing, so pressing Return in either
            // field runs LogIn through the exported selector.
            EmailTextField.Action = new Selector(SIGN_IN_SELECTOR);
            PasswordTextField.Action = new Selector(SIGN_IN_SELECTOR);
	    }

        private void SetFieldComponentTop(float top)
        {
            // Only the Y origin changes; X, width and height are carried over from the current
            // frame.
            FieldComponents.Frame = new RectangleF(FieldComponents.Frame.X, top, FieldComponents.Frame.Width,
                                                        FieldComponents.Frame.Height);
        }

        [Export(SIGN_IN_SELECTOR)]
        private void LogIn()
        {
            _viewModel.Email = EmailTextField.StringValue != null ? EmailTextField.StringValue.Trim() : string.Empty;
            _viewModel.Password = PasswordTextField.StringValue != null ? PasswordTextField.StringValue.Trim() : string.Empty;

            // If either field is blank after trimming, the method returns without showing the
            // spinner or running the command, so no completion will arrive.
            if (string.IsNullOrWhiteSpace(_viewModel.Email) || string.IsNullOrWhiteSpace(_viewModel.Password))
            {
                return;
            }
            
            // The spinner is shown before Execute, and LogInRequestCompleted always hides it
            // again.
            ShowLoadingModal();
            _viewModel.SignInCommand.Execute(null);
        }

	    #region Event Handlers

	    private void SignInTextField_Changed(object sender, EventArgs e)
        {
            // The sender is expected to be an NSNotification whose Object is the edited field.
            // Only that field's red border is cleared; the other field keeps its border.
            NSNotification nsNotification = sender as NSNotification;
            if (nsNotification != null)
            {
                NSTextField textField = nsNotification.Object as NSTextField;
                if (textField != null)
                {
                    textField.Layer.BorderWidth = 0;
                }
            }

            // The button is enabled only when both fields contain non-whitespace text.
            SignInButton.Enabled = !String.IsNullOrWhiteSpace(EmailTextField.StringValue) &&
                                    !String.IsNullOrWhiteSpace(PasswordTextField.StringValue);

            // The error is cleared only when both fields are blank. For example, an email of "a"
            // with an empty password disables the button but leaves the error showing, while
            // clearing both fields hides the error and restores _initialTop.
            if (!SignInButton.Enabled &&
                String.IsNullOrWhiteSpace(EmailTextField.StringValue) && String.IsNullOrWhiteSpace(PasswordTextField.StringValue)) {
                HideErrorLabel();
            }
        }

        private void LogInRequestCompleted(LoginResult result)
	    {
            // The spinner is hidden first, for every result, including Success.
            HideLoadingModal();

	        var errorMessage = string.Empty;
	        switch (result)
	        {
                case LoginResult.Success:
                    return; // Successful login, we can safely return.
                case LoginResult.BadCredentials:
	                errorMessage = I18N.Localized("CredentialErrorLW", "Invalid email or password. Try again. ...");
	                break;
                case LoginResult.CannotCreateAccount:
                    errorMessage = I18N.Localized("AccountCreateErrorLW", "Sorry, please try again ...");
                    break;
                case LoginResult.NetworkFailure:
                // Network and server failures share one connection message.
                case LoginResult.ServerFailure:
	                errorMessage = I18N.Localized("ConnectionErrorLW", "Cannot connect to Cloud Drive. ...");
	                break;
	        }

            //Login was not successful, set the error text and select the text in the password field.
            ShowErrorLabel(errorMessage);
	        // After a failure the password is cleared and the field is focused, so the user can
	        // retype it without clicking.
	        PasswordTextField.StringValue = String.Empty;
            PasswordTextField.SelectText(this);
	    }

	    //strongly typed action target
	    [Action("SignInButtonAction:")]
	    void SignInButtonAction(NSObject sender) {
	        // The button and the Return key both go through LogIn, so both get the same
	        // empty-field check.
	        LogIn();
	    }

	    #endregion
	}
}
