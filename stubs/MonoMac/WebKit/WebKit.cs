// Stand-in for Cocoa/WebKit: a WebView records what it is asked to load and renders nothing.
using System;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    public enum WebNavigationType { LinkClicked, FormSubmitted, FormResubmitted }

    public class WebPolicyDelegate : NSObject
    {
        public static readonly NSString WebActionNavigationTypeKey = new NSString("WebActionNavigationTypeKey");

        public virtual void DecidePolicyForNavigation(WebView webView, NSDictionary actionInformation, NSUrlRequest request, WebFrame frame, NSObject decisionToken) { }
        public virtual void DecidePolicyForNewWindow(WebView webView, NSDictionary actionInformation, NSUrlRequest request, string newFrameName, NSObject decisionToken) { }
    }

    public class WebScriptObject : NSObject
    {
    }

    public class WebFrame : NSObject
    {
        internal WebFrame(WebView webView) { WebView = webView; }

        public WebView WebView { get; private set; }

        public void LoadRequest(NSUrlRequest request)
        {
            // Only records the URL, unlike WebKit: nothing loads, no load event is raised and the
            // policy delegate is never asked.
            WebView.MainFrameUrl = request.Url.AbsoluteString;
        }
    }

    public class WebFrameEventArgs : EventArgs
    {
        public WebFrame ForFrame { get; private set; }
    }

    public class WebFrameErrorEventArgs : EventArgs
    {
    }

    public class WebFrameScriptFrameEventArgs : EventArgs
    {
    }

    public class WebView : NSView
    {
        public WebView() { MainFrame = new WebFrame(this); }

        public WebPolicyDelegate PolicyDelegate { get; set; }
        public WebFrame MainFrame { get; private set; }
        public string MainFrameUrl { get; internal set; }
        public WebScriptObject WindowScriptObject { get; } = new WebScriptObject();
        public string CustomUserAgent { get; set; }

        public event EventHandler<WebFrameScriptFrameEventArgs> ClearedWindowObject;
        public event EventHandler<WebFrameEventArgs> CommitedLoad;
        public event EventHandler<WebFrameEventArgs> FinishedLoad;
        public event EventHandler<WebFrameErrorEventArgs> FailedProvisionalLoad;

        public void SetMaintainsBackForwardList(bool flag) { }
        /// <summary>
        /// Always gives this fixed string and ignores both the URL and CustomUserAgent, which
        /// WebKit returns when it is set.
        /// </summary>
        public string UserAgentForUrl(NSUrl url) => "Mozilla/5.0 (Macintosh) AppleWebKit (KHTML, like Gecko)";

        public static void DecideUse(NSObject decisionToken) { }
        public static void DecideIgnore(NSObject decisionToken) { }
    }
}
