// Stand-in for Cocoa/WebKit: a WebView records what it is asked to load and renders nothing; its events fire only when raised.
using System;
using MonoMac.AppKit;
using MonoMac.Foundation;

namespace MonoMac.WebKit
{
    public enum WebNavigationType { LinkClicked, FormSubmitted, BackForward, Reload, FormResubmitted, Other }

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
        public NSUrlRequest Request { get; private set; }

        public void LoadRequest(NSUrlRequest request)
        {
            Request = request;
            WebView.MainFrameUrl = request.Url.AbsoluteString;
        }
    }

    public class WebFrameEventArgs : EventArgs
    {
        public WebFrameEventArgs(WebFrame forFrame) { ForFrame = forFrame; }
        public WebFrame ForFrame { get; private set; }
    }

    public class WebFrameErrorEventArgs : EventArgs
    {
        public WebFrameErrorEventArgs(NSError error, WebFrame forFrame) { Error = error; ForFrame = forFrame; }
        public NSError Error { get; private set; }
        public WebFrame ForFrame { get; private set; }
    }

    public class WebFrameScriptFrameEventArgs : EventArgs
    {
        public WebFrameScriptFrameEventArgs(WebScriptObject windowObject, WebFrame forFrame) { WindowObject = windowObject; ForFrame = forFrame; }
        public WebScriptObject WindowObject { get; private set; }
        public WebFrame ForFrame { get; private set; }
    }

    public class WebView : NSView
    {
        public WebView() { MainFrame = new WebFrame(this); }
        public WebView(IntPtr handle) : base(handle) { MainFrame = new WebFrame(this); }
        public WebView(NSCoder coder) : base(coder) { MainFrame = new WebFrame(this); }

        public WebPolicyDelegate PolicyDelegate { get; set; }
        public WebFrame MainFrame { get; private set; }
        public string MainFrameUrl { get; internal set; }
        public WebScriptObject WindowScriptObject { get; } = new WebScriptObject();
        public string CustomUserAgent { get; set; }
        public bool MaintainsBackForwardList { get; private set; } = true;

        public event EventHandler<WebFrameScriptFrameEventArgs> ClearedWindowObject;
        public event EventHandler<WebFrameEventArgs> CommitedLoad;
        public event EventHandler<WebFrameEventArgs> FinishedLoad;
        public event EventHandler<WebFrameErrorEventArgs> FailedProvisionalLoad;

        public void RaiseClearedWindowObject() { ClearedWindowObject?.Invoke(this, new WebFrameScriptFrameEventArgs(WindowScriptObject, MainFrame)); }
        public void RaiseCommitedLoad() { CommitedLoad?.Invoke(this, new WebFrameEventArgs(MainFrame)); }
        public void RaiseFinishedLoad() { FinishedLoad?.Invoke(this, new WebFrameEventArgs(MainFrame)); }
        public void RaiseFailedProvisionalLoad(NSError error) { FailedProvisionalLoad?.Invoke(this, new WebFrameErrorEventArgs(error, MainFrame)); }

        public void SetMaintainsBackForwardList(bool flag) { MaintainsBackForwardList = flag; }
        public string UserAgentForUrl(NSUrl url) => "Mozilla/5.0 (Macintosh) AppleWebKit (KHTML, like Gecko)";

        public static void DecideUse(NSObject decisionToken) { }
        public static void DecideIgnore(NSObject decisionToken) { }
    }
}
