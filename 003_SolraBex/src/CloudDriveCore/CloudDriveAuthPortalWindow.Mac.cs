/*
 * Shows a sign-in web page in a native window and hands back the access token it produces. Init
 * builds a layered container at construction: web view, loading spinner, no-network panel and
 * back-link panel. ShowAuthPortal then loads the portal URL with a cookie taken from the fraud
 * metadata, shows the window and awaits a task. The nested policy delegate completes that task
 * when a submitted form's URL carries an access token. Network availability events swap the web
 * view for the no-network panel and reload the page when the network returns, and each finished
 * page load decides whether the back link shows. Closing the window by hand quits the application,
 * while after a token arrives ShowAuthPortal detaches its observers before closing the window
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using Amazon.Auth.Map;
using Amazon.Auth.Map.Mac;
using Amazon.Auth.Map.Services.Panda;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.WebKit;

namespace CloudDriveCore
{
    public class CloudDriveAuthPortalWindow : NSWindow, IAuthPortalWindow
    {
        private readonly IAppInfo _appInfo;
        private readonly IAuthPortalUrl _authPortalUrl;
        private readonly IFraudMetadata _fraudMetadata;

        private readonly INetworkDetector _networkDetector;
        /// <summary>
        /// Completed by AuthPortalWebDelegate via TrySetResult, so only the first token counts.
        /// ShowAuthPortal awaits its Task, so the window stays open until a form submission
        /// carrying a token is seen.
        /// </summary>
        private readonly TaskCompletionSource<string> _authTokenReceived = new TaskCompletionSource<string>();
        private WebView _webView;

        private NSView _noNetworkView;
        private NSView _loadingView;
        private NSView _authPortalWindowContainer;
        private NSView _authPortalWelcomeView;
        private NSView _backButtonContainerView;
        private NSTextView _backButton;
        private NSImageView _backButtonImageContainerView;
        /// <summary>
        /// Token returned by AddObserver for WillCloseNotification, kept so ShowAuthPortal can
        /// remove the observer before its own Close call.
        /// </summary>
        private NSObject _windowCloseObserver;

        public CloudDriveAuthPortalWindow(IAppInfo appInfo, IAuthPortalUrl authPortalUrl, IFraudMetadata fraudMetadata, INetworkDetector networkDetector)
        {
            _appInfo = appInfo;
            _authPortalUrl = authPortalUrl;
            _fraudMetadata = fraudMetadata;
            _networkDetector = networkDetector;

            // All views are built here, so the window is ready but not shown. ShowAuthPortal must
            // be called to load the page and display it.
            Init();
        }

        #region UXInit

        /// <summary>
        /// Builds the hidden white overlay with a spinning indicator. WebView_LoadRequest unhides
        /// it and the FinishedLoad handler hides it again.
        /// </summary>
        private void InitLoadingView(RectangleF windowRec)
        {
            _loadingView = new NSView(windowRec);

            _loadingView.SetFrameOrigin(AuthPortalWindowConstants.Origin);
            _loadingView.SetFrameSize(AuthPortalWindowConstants.AuthPortalContainerSize);
            _loadingView.Hidden = true;
            _loadingView.SetBackgroundColor(AuthPortalWindowConstants.White);

            var progressIndicator = new NSProgressIndicator();
            progressIndicator.Style = NSProgressIndicatorStyle.Spinning;
            progressIndicator.Hidden = false;
            progressIndicator.IsDisplayedWhenStopped = true;
            progressIndicator.Indeterminate = true;
            progressIndicator.UsesThreadedAnimation = true;
            progressIndicator.StartAnimation(null);
            progressIndicator.SizeToFit();

            // Centres the spinner in windowRec. For example, a 400x600 rect and a 32x32 indicator
            // give origin (184, 284).
            progressIndicator.SetFrameOrigin(new PointF((windowRec.Width - progressIndicator.Frame.Width) / 2, (windowRec.Height - progressIndicator.Frame.Height) / 2));

            _loadingView.AddSubview(progressIndicator);
        }

        /// <summary>
        /// Builds the hidden panel shown when the network is down. It holds an optional icon, a
        /// title, a description and a Retry button, stacked bottom-up and centred vertically as a
        /// group.
        /// </summary>
        private void InitNoNetworkView(RectangleF windowRec)
        { 
            _noNetworkView = new NSView(windowRec);
            _noNetworkView.SetFrameOrigin(AuthPortalWindowConstants.Origin);
            _noNetworkView.SetFrameSize(AuthPortalWindowConstants.AuthPortalContainerSize);
            _noNetworkView.Hidden = true;
            _noNetworkView.SetBackgroundColor(AuthPortalWindowConstants.White);

            // center - wifi icon
            var iconPath = NSBundle.MainBundle.PathForImageResource(AuthPortalWindowConstants.NoNetworkAlertIconName);
            NSImageView noNetworkIcon = null;
            // When the image resource isn't in the bundle, the icon is left out and its height is
            // not counted in the layout.
            if (iconPath != null)
            {
                NSImage iconImage = new NSImage(iconPath);
                iconImage.Size = AuthPortalWindowConstants.NoNetworkAlertIconSize;

                noNetworkIcon = new NSImageView();
                noNetworkIcon.SetFrameSize(AuthPortalWindowConstants.NoNetworkAlertIconSize);
                noNetworkIcon.SetBackgroundColor(NSColor.Clear.CGColor);
                noNetworkIcon.Image = iconImage;
            }

            // center - no network - Title
            NSTextView noNetworkTitle = new NSTextView();
            noNetworkTitle.SetFrameSize(new SizeF(windowRec.Width * .90f, 50f));
            noNetworkTitle.Editable = false;
            noNetworkTitle.Selectable = false;
            noNetworkTitle.Alignment = NSTextAlignment.Center;
            noNetworkTitle.TextColor = AuthPortalWindowConstants.NoNetworkAuthPortalTitleTextColor;
            noNetworkTitle.Font = NSFont.FromFontName(AuthPortalWindowConstants.HelveticaNeue, 16f);
            noNetworkTitle.Value = SolraBex.I18N.Localized("NoNetworkAuthPortalMessageTitle", "Internet is unavailable...");
            noNetworkTitle.SizeToFit();

            // center - no nework - Description
            NSTextView noNetworkDesc = new NSTextView();
            noNetworkDesc.SetFrameSize(new SizeF(windowRec.Width * .90f, 50f));
            noNetworkDesc.Editable = false;
            noNetworkDesc.Selectable = false;
            noNetworkDesc.Alignment = NSTextAlignment.Center;
            var noNetworkStrAttr = noNetworkDesc.TextStorage;
            var fullDescStr = new NSMutableAttributedString(SolraBex.I18N.Localized("NoNetworkAuthPortalMessageDesc", "Internet is unavailable..."));
            var noNetworkAttributes = new NSStringAttributes()
                .Font(NSFont.FromFontName(AuthPortalWindowConstants.HelveticaNeue, 13f))
                .ForegroundColor(AuthPortalWindowConstants.NoNetworkAuthPortalDescTextColor);

            var descParagraphStyle = new NSMutableParagraphStyle();
            descParagraphStyle.LineSpacing = 7.0f;
            noNetworkStrAttr.SetString(fullDescStr.AddAttributes(noNetworkAttributes.ParagraphStyle(descParagraphStyle)));
            noNetworkDesc.SizeToFit();


            // center - no network - Retry
            NSButton noNetworkRetryButton = new NSButton();
            noNetworkRetryButton.Title = SolraBex.I18N.Localized("RetryMW", "Retry...");
            noNetworkRetryButton.BezelStyle = NSBezelStyle.ShadowlessSquare;
            // Makes the Return key trigger Retry.
            noNetworkRetryButton.KeyEquivalent = "\r";
            noNetworkRetryButton.SizeToFit();
            noNetworkRetryButton.Target = this;
            // The selector must match the Export name on NoNetwork_Retry, or the click reaches no
            // method.
            noNetworkRetryButton.Action = new MonoMac.ObjCRuntime.Selector("NoNetwork_Retry:");


            // Total height of the stacked parts, without the gaps between them, used to centre the
            // group vertically.
            float vSizeOfNoNetworkComponents = noNetworkDesc.Frame.Height + noNetworkTitle.Frame.Height + noNetworkRetryButton.Frame.Height;
            if (noNetworkIcon != null)
                vSizeOfNoNetworkComponents += noNetworkIcon.Frame.Height;

            // AppKit views are unflipped by default, so y grows upward and RectangleF.Bottom (Y +
            // Height) is the visual top edge. The button therefore sits lowest and each later part
            // is placed above the one before. For example, a rect 600 high and parts totalling 200
            // put the button at y 200, the description 20 above its top, the title 10 above that
            // and the icon 15 above the title.
            noNetworkRetryButton.SetFrameOrigin(new PointF((windowRec.Width - noNetworkRetryButton.Frame.Width) / 2, (windowRec.Height - vSizeOfNoNetworkComponents) / 2));
            // The description and title start at 5% of the width. Their frames were sized to 90%
            // of the width before SizeToFit, which keeps them horizontally centred.
            noNetworkDesc.SetFrameOrigin(new PointF(windowRec.Width * 0.05f, noNetworkRetryButton.Frame.Bottom + 20.0f));
            noNetworkTitle.SetFrameOrigin(new PointF(noNetworkDesc.Frame.Left, noNetworkDesc.Frame.Bottom + 10f));
            if (noNetworkIcon != null)
            {
                noNetworkIcon.SetFrameOrigin(new PointF((windowRec.Width - noNetworkIcon.Frame.Width) / 2, noNetworkTitle.Frame.Bottom + 15.0f));
                _noNetworkView.AddSubview(noNetworkIcon);
            }
            _noNetworkView.AddSubview(noNetworkTitle);
            _noNetworkView.AddSubview(noNetworkDesc);
            _noNetworkView.AddSubview(noNetworkRetryButton);
        }

        /// <summary>
        /// Runs an availability check and ignores its result. This method changes no view itself;
        /// within this class the panels are swapped only by NetworkDetector_AvailabilityChanged and
        /// ShowAuthPortal.
        /// </summary>
        [Export("NoNetwork_Retry:")]
        private async void NoNetwork_Retry(NSButton sender)
        {
            await _networkDetector.CheckAvailabilityAsync();
        }

        /// <summary>
        /// The web view fills windowRec at first. ShowBackButton and HideBackButton later resize it
        /// around the back-link panel.
        /// </summary>
        private void InitWebView(RectangleF windowRec)
        {
            _webView = new WebView();
            _webView.SetFrameOrigin(AuthPortalWindowConstants.Origin);
            _webView.SetFrameSize(windowRec.Size);
            // This delegate decides every navigation, and it is where the access token is taken
            // from the request URL.
            _webView.PolicyDelegate = new AuthPortalWebDelegate(this);
            _webView.FinishedLoad += (sender, e) =>
                {
                    // Each finished load re-evaluates the back link from the main frame's URL and
                    // then removes the spinner.
                    ToggleBackButtonVisibility(_authPortalWindowContainer.Frame, e.ForFrame.WebView.MainFrameUrl);
                    _loadingView.Hidden = true;
                };

            // The portal receives this fixed user-agent string rather than the web view's default.
            _webView.CustomUserAgent = "Mozilla/5.0 (Linux; Android 4.4; Nexus 5 Build/_BuildID_) AppleWebKit/537.36 (KHTML, like Gecko) Version/4.0 Chrome/30.0.0.0 Mobile Safari/537.36";
        }

        /// <summary>
        /// Builds the welcome view only once, even if called again.
        /// </summary>
        private void InitAuthPortalWelcomeView()
        {
            if (_authPortalWelcomeView == null)
            {
                _authPortalWelcomeView = new AuthPortalWelcomeView().CreateView();
            }
        }

        private void InitAuthPortalContainerView()
        {
            _authPortalWindowContainer = new NSView();
            _authPortalWindowContainer.SetFrameOrigin(AuthPortalWindowConstants.AuthPortalContainerLocation);
            _authPortalWindowContainer.SetFrameSize(AuthPortalWindowConstants.AuthPortalContainerSize);
            _authPortalWindowContainer.SetBackgroundColor(AuthPortalWindowConstants.White);
        }

        /// <summary>
        /// The back control is a read-only text view whose whole string carries a link attribute,
        /// so a click raises LinkClicked rather than a button action.
        /// </summary>
        private void ConstructBackButton()
        {
            _backButton = new NSTextView();
            _backButton.Editable = false;

            var backButtonTextStorage = _backButton.TextStorage;
            var fullBkBtnTextStr = new NSMutableAttributedString(SolraBex.I18N.Localized("BackButtonText", "Back to Sign In"));
            // The empty Link value only marks the text as clickable. The handler ignores the link
            // target and reloads the portal.
            var backButtonTextAttributes = new NSStringAttributes()
                .Underline(NSUnderlineStyle.None)
                .Link(string.Empty)
                .ForegroundColor(AuthPortalWindowConstants.BackButtonTextColor)
                .Font(NSFont.FromFontName(AuthPortalWindowConstants.HelveticaFont, AuthPortalWindowConstants.BackButtonTextSize))
                .BackgroundColor(AuthPortalWindowConstants.BackPanelBackgroundColor);
            var paragraphStyle = new NSMutableParagraphStyle();
            paragraphStyle.Alignment = NSTextAlignment.Left;

            backButtonTextStorage.SetString(fullBkBtnTextStr.AddAttributes(backButtonTextAttributes.ParagraphStyle(paragraphStyle)));

            // LinkTextAttributes overrides the default link styling, so the text keeps its colour
            // and shows a pointing-hand cursor.
            _backButton.LinkTextAttributes = new NSStringAttributes().ForegroundColor(AuthPortalWindowConstants.BackButtonTextColor).Cursor(NSCursor.PointingHandCursor).Dictionary;
            _backButton.DrawsBackground = false;
            _backButton.SetFrameSize(AuthPortalWindowConstants.BackPanelSize);
            // Requires _backButtonContainerView to exist already, because the vertical centre is
            // taken from its height.
            _backButton.SetFrameOrigin(new PointF(26.0f, _backButtonContainerView.Frame.Height / 2.0f - _backButton.Frame.Height / 2.0f));
            _backButton.SizeToFit();
            _backButton.LinkClicked += BackButtonClickedHandler;
        }

        /// <summary>
        /// Leaves _backButtonImageContainerView null when the image resource isn't found;
        /// InitBackButtonContainerView checks for that before adding it.
        /// </summary>
        private void ConstructBackButtonImage()
        {
            var backButtonImageString = NSBundle.MainBundle.PathForImageResource(AuthPortalWindowConstants.BackButtonImageName);
            if (backButtonImageString != null)
            {
                _backButtonImageContainerView = new NSImageView();
                _backButtonImageContainerView.SetFrameSize(AuthPortalWindowConstants.BackButtonImageSize);
                _backButtonImageContainerView.SetFrameOrigin(new PointF(14.0f, _backButtonContainerView.Frame.Height / 2.0f - _backButtonImageContainerView.Frame.Height / 2.0f));
                _backButtonImageContainerView.SetBackgroundColor(AuthPortalWindowConstants.BackPanelBackgroundColor.CGColor);
                _backButtonImageContainerView.Image = new NSImage(backButtonImageString);
                _backButtonImageContainerView.ImageAlignment = NSImageAlignment.Left;
            }
        }

        /// <summary>
        /// Builds the bottom panel that holds the arrow image and the back link, with a 1-point
        /// line along its top edge.
        /// </summary>
        private void InitBackButtonContainerView()
        {
            _backButtonContainerView = new NSView();
            _backButtonContainerView.SetFrameOrigin(AuthPortalWindowConstants.Origin);
            _backButtonContainerView.SetFrameSize(AuthPortalWindowConstants.BackPanelSize);
            _backButtonContainerView.SetBackgroundColor(AuthPortalWindowConstants.BackPanelBackgroundColor.CGColor);

            var topBorderLayer = new MonoMac.CoreAnimation.CALayer();
            topBorderLayer.BorderColor = AuthPortalWindowConstants.BackPanelBorderColor.CGColor;
            topBorderLayer.BorderWidth = 1;
            // In unflipped coordinates, y = height - 1 places the line along the panel's top.
            topBorderLayer.Frame = new RectangleF(0, _backButtonContainerView.Frame.Height - 1, _backButtonContainerView.Frame.Width, 1);
            _backButtonContainerView.Layer.AddSublayer(topBorderLayer);

            // Both construct methods read this container's frame, so the container must be set up
            // before they run.
            ConstructBackButtonImage();
            ConstructBackButton();

            if (_backButtonImageContainerView != null)
            {
                _backButtonContainerView.AddSubview(_backButtonImageContainerView);
            }

            _backButtonContainerView.AddSubview(_backButton);
        }

        /// <summary>
        /// Runs on the main thread because it changes view frames and visibility. A lower-cased URL
        /// containing the sign-in part hides the panel; any other page shows it so the user can get
        /// back.
        /// </summary>
        private void ToggleBackButtonVisibility(RectangleF windowRec, string url)
        {
            InvokeOnMainThread(() =>
                {
                    if (_backButtonContainerView != null)
                    {
                        if (url.ToLower().Contains(AuthPortalWindowConstants.AuthPortalSignInUrlPart))
                        {
                            HideBackButton(windowRec);
                        }
                        else
                        {
                            ShowBackButton(windowRec);
                        }
                    }
                });
        }

        /// <summary>
        /// Shrinks the web view by the panel's height and moves its origin up by the same amount,
        /// so the panel shows below it. For example, a rect 600 high at y 0 with a 50-high panel
        /// gives a web view 550 high starting at y 50.
        /// </summary>
        private void ShowBackButton(RectangleF windowRec)
        {
            _backButtonContainerView.Hidden = false;

            if (_webView != null)
            {
                _webView.SetFrameOrigin(new PointF(0.0f, windowRec.Y + _backButtonContainerView.Frame.Height));
                _webView.SetFrameSize(new SizeF(windowRec.Width, windowRec.Height - _backButtonContainerView.Frame.Height));
            }
        }

        /// <summary>
        /// Restores the web view to the full rect at the origin.
        /// </summary>
        private void HideBackButton(RectangleF windowRec)
        {
            _backButtonContainerView.Hidden = true;

            if (_webView != null)
            {
                _webView.SetFrameOrigin(AuthPortalWindowConstants.Origin);
                _webView.SetFrameSize(windowRec.Size);
            }
        }

        /// <summary>
        /// Returning true tells the text view the click was handled. The reload runs on the main
        /// thread and brings the portal back to its start URL.
        /// </summary>
        private bool BackButtonClickedHandler(NSTextView textView, NSObject link, uint charIndex)
        {
            // restart auth portal window
            if (_webView != null)
            {
                InvokeOnMainThread(WebView_LoadRequest);
                return true;
            }

            return false;
        }

        #endregion

        #region Main Init

        public void Init()
        {
            // Subscribed for the window's lifetime; ShowAuthPortal removes it when it closes the
            // window after sign-in.
            _networkDetector.AvailabilityChanged += NetworkDetector_AvailabilityChanged;

            SetContentSize(AuthPortalWindowConstants.AuthPortalWindowSize);
            StyleMask = NSWindowStyle.Closable | NSWindowStyle.Miniaturizable | NSWindowStyle.Titled;

            // The container must exist before the following inits, which size their views from its
            // frame.
            InitAuthPortalWelcomeView();
            InitAuthPortalContainerView();

            InitNoNetworkView(_authPortalWindowContainer.Frame);
            InitLoadingView(_authPortalWindowContainer.Frame);
            InitWebView(_authPortalWindowContainer.Frame);
            InitBackButtonContainerView();

            // Later subviews draw on top: the no-network panel covers the spinner, the spinner
            // covers the web view, and the back panel sits over all of them.
            _authPortalWindowContainer.AddSubview(_webView);
            _authPortalWindowContainer.AddSubview(_loadingView);
            _authPortalWindowContainer.AddSubview(_noNetworkView);
            _authPortalWindowContainer.AddSubview(_backButtonContainerView);

            ContentView.AddSubview(_authPortalWelcomeView);
            ContentView.AddSubview(_authPortalWindowContainer);

            // Starts with the back panel hidden and the web view at full size until the first
            // finished load decides otherwise.
            HideBackButton(_authPortalWindowContainer.Frame);

            // A user closing the window ends the whole application. ShowAuthPortal removes this
            // observer before it closes the window itself.
            _windowCloseObserver = NSNotificationCenter.DefaultCenter.AddObserver(WillCloseNotification, n => NSApplication.SharedApplication.Terminate(this), this);
        }

        /// <summary>
        /// The cookie is placed in shared storage before the request, so the very first portal load
        /// already sends it. The spinner stays visible until FinishedLoad.
        /// </summary>
        private void WebView_LoadRequest()
        {
            _loadingView.Hidden = false;

            var cookieData = _fraudMetadata.GetCookie();
            var cookieProps = new NSHttpCookie(cookieData.Name, cookieData.Value, cookieData.Path, cookieData.Domain);
            NSHttpCookieStorage.SharedStorage.SetCookie(cookieProps);

            _webView.MainFrame.LoadRequest(new NSUrlRequest(new NSUrl(_authPortalUrl.FullUrl)));
        }

        /// <summary>
        /// On the main thread, shows the no-network panel exactly when the network is down and
        /// hides the web view while it shows. When the network returns, the portal is reloaded from
        /// its start URL.
        /// </summary>
        private void NetworkDetector_AvailabilityChanged(object sender, NetworkChangedEventArgs e)
        {
            InvokeOnMainThread(() =>
                {
                    NSAnimationContext.RunAnimation(
                        (obj) => { obj.Duration = 10; },
                        () =>
                        {
                            if (_noNetworkView != null && _webView != null)
                            {
                                _noNetworkView.AlphaValue = e.IsAvailable ? 0 : 255;
                                _noNetworkView.Hidden = e.IsAvailable;
                                _webView.Hidden = !_noNetworkView.Hidden;
                            }
                        });

                    if (e.IsAvailable)
                    {
                        WebView_LoadRequest();
                    }
                });
        }

        /// <summary>
        /// Nested so it can reach the window's private token source and its navigation helper.
        /// </summary>
        class AuthPortalWebDelegate : WebPolicyDelegate
        {
            private CloudDriveAuthPortalWindow _authPortalWindow;

            public AuthPortalWebDelegate(CloudDriveAuthPortalWindow authPortalWindow)
            {
                _authPortalWindow = authPortalWindow;
            }

            public override void DecidePolicyForNavigation(WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken)
            {
                // Branches on the navigation type that WebKit passes in the action dictionary.
                switch ((WebNavigationType)((NSNumber)actionInformation[WebActionNavigationTypeKey]).Int32Value)
                {
                    case WebNavigationType.FormResubmitted:
                    case WebNavigationType.FormSubmitted:
                        // A form post whose target URL carries the access-token parameter ends
                        // sign-in. The token completes the task and the navigation is ignored so
                        // that page never loads; TrySetResult keeps a second such submission from
                        // throwing.
                        var accessToken = request.Url.GetParameterValue("openid.oa2.access_token");
                        if (string.IsNullOrEmpty(accessToken) == false)
                        {
                            _authPortalWindow._authTokenReceived.TrySetResult(accessToken);
                            WebView.DecideIgnore(decisionToken);
                        }
                        else
                        {
                            _authPortalWindow.WebViewNavigateToUrl(decisionToken);
                        }
                        break;
                    case WebNavigationType.LinkClicked:
                        // Links whose URL contains this path open in the default browser instead
                        // of inside the sign-in window.
                        if (request.Url.ToString().Contains("/gp/") == true)
                        {
                            NSWorkspace.SharedWorkspace.OpenUrl(request.Url);
                            WebView.DecideIgnore(decisionToken);
                        }
                        else
                        {
                            _authPortalWindow.WebViewNavigateToUrl(decisionToken);
                        }
                        break;
                    default:
                        _authPortalWindow.WebViewNavigateToUrl(decisionToken);
                        break;
                }
            }

            /// <summary>
            /// Requests for a new window open in the default browser.
            /// </summary>
            public override void DecidePolicyForNewWindow(WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken)
            {
                NSWorkspace.SharedWorkspace.OpenUrl(request.Url);
            }
        }

        /// <summary>
        /// Lets WebKit proceed with the navigation that the decision token refers to.
        /// </summary>
        private void WebViewNavigateToUrl(NSObject decisionToken)
        {
            WebView.DecideUse(decisionToken);
        }

        /// <summary>
        /// Loads the page, centres the window and shows it before checking the network, so loading
        /// starts at once. The check's result then sets the no-network panel's visibility directly.
        /// </summary>
        public async Task<string> ShowAuthPortal()
        {
            WebView_LoadRequest();
            Center();
            MakeKeyAndOrderFront(NSApplication.SharedApplication.WeakDelegate);

            var isAvailable = await _networkDetector.CheckAvailabilityAsync();
            _noNetworkView.Hidden = isAvailable;

            // Waits until the delegate supplies a token; the window stays open until then.
            var accessToken = await _authTokenReceived.Task;
            // Removing the close observer before Close keeps this programmatic close from
            // terminating the application. The availability handler is detached too, so later
            // network events don't touch the closed window.
            if (_windowCloseObserver != null)
            {
                NSNotificationCenter.DefaultCenter.RemoveObserver(_windowCloseObserver);
            }

            _networkDetector.AvailabilityChanged -= NetworkDetector_AvailabilityChanged;
            Close();
            return accessToken;
        }

        #endregion
    }
}
