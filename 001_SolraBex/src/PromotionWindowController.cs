/*
 * Hosts a web page in a window and lets the page's scripts call back into the app. AwakeFromNib
 * wires everything up and must run before ShowPromotion. It puts a callback object on the page's
 * window object, times the spinner until the first committed load, and registers close handling.
 * ShowPromotion stores the caller's actions and starts a five-second timer that closes the window
 * unless the page calls campaignReady first. It then copies the user's website cookies into shared
 * storage and loads the URL on the main thread. When the window closes, the stored actions run,
 * and a business metric fires unless the page called complete.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Amazon.Auth.Map;
using MonoMac.AppKit;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;
using MonoMac.WebKit;
using SolraBex.Diagnostics.Logging;
using SolraBex.Diagnostics.Logging.Metrics;
using SolraBex.Diagnostics.Metrics;
using SolraBex.Utility;

namespace SolraBex {
    [Register("PromotionWindowController")]
    public class PromotionWindowController : NSWindowController {
        /// <summary>
        /// Created by ShowPromotion and cleared by StopAndDisposeTimer, which either the page's
        /// campaignReady call or the timer's own elapsed handler can reach.
        /// </summary>
        SchedulerTimer _ftueKillTimer;
        Action _onCompleteAction;
        Action _onClosedAction;
        CallbackObjectForJs _receiver;
        /// <summary>
        /// Set only by FinishedSelection; the WillClose handler reads it to decide whether to fire
        /// the manual-close metric.
        /// </summary>
        bool _finishedPromotion;
        /// <summary>
        /// The property name under which _receiver appears on the page's window object.
        /// </summary>
        NSString _clientName;
        /// <summary>
        /// How long the page has to call campaignReady before the window is closed.
        /// </summary>
        TimeSpan ftueCloseIfCampaignNotReadyWithinTime = TimeSpan.FromSeconds(5);
        static readonly Logger _log = LogManager.GetLogger(typeof(PromotionWindowController));

        // Called when created from unmanaged code
        public PromotionWindowController(IntPtr handle)
            : base(handle) {
            Initialize();
        }

        // Called when created directly from a XIB file
        [Export("initWithCoder:")]
        public PromotionWindowController(NSCoder coder)
            : base(coder) {
            Initialize();
        }

        // Call to load from the XIB/NIB file
        public PromotionWindowController()
            : base("PromotionWindow") {
            Initialize();
        }

        [Outlet]
        WebView PromotionView { get; set; }
        [Outlet]
        NSProgressIndicator Spinner { get; set; }

        /// <summary>
        /// Disposes each outlet and nulls it, so a second call does nothing more.
        /// </summary>
        void ReleaseDesignerOutlets() {
            if ( PromotionView != null ) {
                PromotionView.Dispose();
                PromotionView = null;
            }
            if ( Spinner != null ) {
                Spinner.Dispose();
                Spinner = null;
            }
        }

        void Initialize() {
        }

        //strongly typed window accessor
        public new PromotionWindow Window {
            get {
                return (PromotionWindow)base.Window;
            }
        }

        public override void AwakeFromNib() {
            base.AwakeFromNib();
            _clientName = new NSString("PhotosClient");
            _receiver = new CallbackObjectForJs(this);

            PromotionView.PolicyDelegate = new PromotionWebDelegate();

            // WebKit clears the window script object for each new page, so the receiver is
            // re-added every time and scripts on any loaded page can reach it.
            PromotionView.ClearedWindowObject += (object sender, WebFrameScriptFrameEventArgs e) => {
                WebScriptObject windowObj = PromotionView.WindowScriptObject;
                windowObj.SetValueForKey(_receiver, _clientName);
            };

            PromotionView.SetMaintainsBackForwardList(false);

            var spinnerTime = Stopwatch.StartNew();
            Spinner.StartAnimation(this);
            // The lambda captures this flag, so only the first committed load stops the spinner
            // and logs SpinnerTime; later navigations do nothing.
            bool spinnerAnimating = true;

            Action didLoadAction = () => {
                if ( spinnerAnimating ) {
                    spinnerTime.Stop();
                    Spinner.StopAnimation(this);

                    var metricTemplate = new MetricTemplate.Builder {
                        Level = Level.HealthMetric,
                        Name = "Splash"
                    }.Build();
                    _log.HealthMetric<string>(metricTemplate, new Dictionary<string, object> {
                        {"SpinnerTime", spinnerTime.ElapsedMilliseconds}
                    });

                    spinnerAnimating = false;
                }
            };

            PromotionView.CommitedLoad += (object sender, WebFrameEventArgs e) => { didLoadAction(); };
            // A failed provisional load closes the window, which also runs the WillClose handler
            // below.
            PromotionView.FailedProvisionalLoad += (object sender, WebFrameErrorEventArgs e) => Close();

            // The complete action runs here only if FinishedSelection has not already consumed it.
            // The closed action is invoked without a null check, so ShowPromotion must have set
            // it.
            Window.WillClose += (object sender, EventArgs e) =>
            {
                if (_onCompleteAction != null)
                {
                    _onCompleteAction();
                }
                _onClosedAction();
                //fire Business metric if the user closes the window before finishing onboarding in FTUE
                if (_finishedPromotion)
                {
                    return;
                }
                BusinessMetrics.Fire(BusinessMetricEventName.CustomerManuallyClosedPricingWindow, String.Empty);
            };
        }

        /// <summary>
        /// Allows every in-page navigation, while links that ask for a new window open through
        /// NSWorkspace instead.
        /// </summary>
        class PromotionWebDelegate : WebPolicyDelegate {
            public PromotionWebDelegate() {}

            public override void DecidePolicyForNavigation(WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken) {
                WebView.DecideUse(decisionToken);
            }

            public override void DecidePolicyForNewWindow(WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken) {
                NSWorkspace.SharedWorkspace.OpenUrl(request.Url);
            }
        }

        /// <summary>
        /// Exposed to page scripts, which can call close, complete and campaignReady on it.
        /// </summary>
        public class CallbackObjectForJs : NSObject {
            PromotionWindowController _promotionWindowController;
            const string campaignReadyCall = "campaignReady";
            const string closeCall = "close";
            const string completeCall = "complete";

            public CallbackObjectForJs(PromotionWindowController promotionWindowController) {
                _promotionWindowController = promotionWindowController;
            }

            [Export(closeCall)]
            public void close() {
                _promotionWindowController.Close();
            }

            [Export(completeCall)]
            public void complete() {
                _promotionWindowController.FinishedSelection();
            }

            [Export(campaignReadyCall)]
            public void campaignReady() {
                _promotionWindowController.StopAndDisposeTimer();
                //fire business metric to notify that campaign is configured and about to be displayed to the user
                BusinessMetrics.Fire(BusinessMetricEventName.CustomerSawPricingChange, String.Empty);
            }

            /// <summary>
            /// WebKit asks this for each selector; it returns false, meaning visible to scripts,
            /// only for the three exported names.
            /// </summary>
            [Export("isSelectorExcludedFromWebScript:")]
            public static bool IsSelectorExcludedFromWebScript(Selector selector) {
                if ( selector.Name == closeCall ||
                     selector.Name == completeCall ||
                     selector.Name == campaignReadyCall ) {
                    return false;
                }

                return true;
            }

            /// <summary>
            /// The exported selectors have no colons, so scripts use them unchanged; returning null
            /// leaves any other selector to WebKit's default naming.
            /// </summary>
            [Export("webScriptNameForSelector:")]
            public static String WebScriptNameForSelector(Selector selector) {
                if ( selector.Name == closeCall ||
                     selector.Name == completeCall ||
                     selector.Name == campaignReadyCall ) {
                    return selector.Name;
                }

                return null;
            }
        }

        public void ShowPromotion(string url, IAuthService authService, Amazon.Auth.Map.Services.IPandaService pandaService, string region, Action onCompleteAction, Action onClosedAction, System.Threading.CancellationToken cancellationToken) {
            // Adds a Safari token to the WebView's own user agent for this URL.
            PromotionView.CustomUserAgent = PromotionView.UserAgentForUrl(new NSUrl(url)) + " Safari/537.36";
            _onCompleteAction = onCompleteAction;
            _onClosedAction = onClosedAction;

            //initializing the ftue campaign kill timer before the campaign is displayed and the delegate is subscribed
            //the timer will expire at t+5sec from now
            _ftueKillTimer = new SchedulerTimer();
            _ftueKillTimer.Interval = ftueCloseIfCampaignNotReadyWithinTime;
            _ftueKillTimer.Start();
            _ftueKillTimer.IntervalElapsed += _ftueKillTimer_IntervalElapsed;

            // Get the user's website cookies
            authService.GetAccessTokenAsync()
                .ContinueWith(async accessToken =>
                {
                    // accessToken is the already-finished token task, so Result does not wait, but
                    // it rethrows if that task failed.
                    var pandaResponse = await pandaService.GetWebsiteCookiesAsync(accessToken.Result);
                    foreach (var cookie in pandaResponse.response.success.tokens.website_cookies)
                    {
                        var httpCookie = new NSHttpCookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain);
                        // Cookies are stored before the request is made, so the page load carries
                        // them.
                        NSHttpCookieStorage.SharedStorage.SetCookie(httpCookie);
                    }

                    // Load the URL
                    InvokeOnMainThread(() => {PromotionView.MainFrame.LoadRequest(new NSUrlRequest(new NSUrl(url)));});
                });
        }

        /// <summary>
        /// Reached from the page's complete call. It runs the complete action once and nulls it, so
        /// the WillClose handler will not run it a second time.
        /// </summary>
        public void FinishedSelection() {
            _finishedPromotion = true;
            if ( _onCompleteAction != null ) {
                _onCompleteAction();
                _onCompleteAction = null;
            }
        }

        /// <summary>
        /// Interlocked.Exchange hands the timer to exactly one caller. If campaignReady and the
        /// elapsed handler race, the timer is stopped and disposed only once.
        /// </summary>
        public void StopAndDisposeTimer()
        {
            var timer = System.Threading.Interlocked.Exchange(ref _ftueKillTimer, null);
            if (timer != null)
            {
                timer.Stop();
                timer.Dispose();
            }
        }

        /// <summary>
        /// Runs when the page has not called campaignReady within the interval. It logs
        /// CampaignReadyFailed as 1, then closes the window on the main thread, which triggers the
        /// WillClose handler.
        /// </summary>
        void _ftueKillTimer_IntervalElapsed(object sender, EventArgs e) {
            //stop the timer and dispose of it
            StopAndDisposeTimer();

            var metricTemplate = new MetricTemplate.Builder() {
                Level = Level.HealthMetric, 
                Name = "Splash"
            }.Build();
            _log.HealthMetric<string>(metricTemplate, new Dictionary<string, object>() {
                {"CampaignReadyFailed", 1}
            });

            InvokeOnMainThread(() =>
            {
                //close the campaign
                Close();
            });
        }
    }
}
