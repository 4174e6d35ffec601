// Stand-in for Cocoa/AppKit's application, alerts, panels, menus and workspace: the host's part the code relies on.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using MonoMac.Foundation;
using MonoMac.ObjCRuntime;

namespace MonoMac.AppKit
{
    public class NSApplicationDelegate : NSObject
    {
        public virtual void FinishedLaunching(NSObject notification) { }
        public virtual bool ApplicationShouldTerminateAfterLastWindowClosed(NSApplication sender) => false;
        public virtual void WillTerminate(NSNotification notification) { }
    }

    public class NSApplication : NSObject
    {
        class ModalSession
        {
            public volatile bool Stopped;
            public int Code;
        }

        public const int NSRunStoppedResponse = -1000;

        readonly List<NSWindow> _windows = new List<NSWindow>();
        readonly Stack<ModalSession> _modals = new Stack<ModalSession>();
        volatile bool _terminated;
        volatile bool _running;

        public static NSApplication SharedApplication { get; } = new NSApplication();

        public NSApplicationDelegate Delegate { get; set; }
        public NSObject WeakDelegate => Delegate;

        // True once FinishedLaunching has returned and the main loop runs, until Terminate.
        public bool Running => _running;

        public NSWindow[] Windows { get { lock (_windows) return _windows.ToArray(); } }

        public static void Init() { MainThreadScheduler.Register(); }

        // The class a main nib would create; a test that has several apps loaded names the one it starts.
        public static Type AppDelegateType { get; set; }

        // As AppKit does, the process ends once Terminate has stopped the loop; in-process tests keep their host with false.
        public static bool ExitsOnTerminate { get; set; } = true;

        // Runs on the calling thread: makes the [Register("AppDelegate")] class (with the outlets a main nib would
        // fill), calls FinishedLaunching, then runs the main-thread queue until Terminate, and ends the process (code 0).
        public static void Main(string[] args)
        {
            var app = SharedApplication;
            app._terminated = false;
            lock (app._windows) app._windows.Clear();
            MainLoop.Enter();
            MainThreadScheduler.Register();
            try
            {
                app.Delegate = (NSApplicationDelegate)Activator.CreateInstance(AppDelegateType ?? FindAppDelegate(), true);
                Nib.Load(app.Delegate, null);
                app.Delegate.FinishedLaunching(new NSNotification("NSApplicationDidFinishLaunchingNotification", app));
                app._running = true;
                MainLoop.Run(() => app._terminated);
            }
            finally
            {
                app._running = false;
                MainLoop.Leave();
            }
            if (ExitsOnTerminate)
                System.Environment.Exit(0);
        }

        static Type FindAppDelegate()
        {
            Func<Assembly, Type> find = assembly =>
            {
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                return types.FirstOrDefault(t => typeof(NSApplicationDelegate).IsAssignableFrom(t) && t.GetCustomAttribute<RegisterAttribute>(false)?.Name == "AppDelegate");
            };
            var entry = Assembly.GetEntryAssembly();
            return (entry != null ? find(entry) : null)
                ?? AppDomain.CurrentDomain.GetAssemblies().Select(find).FirstOrDefault(t => t != null)
                ?? throw new InvalidOperationException("No class is registered as \"AppDelegate\".");
        }

        /// <summary>
        /// No delegate is asked whether to quit, and Terminate returns to its caller; the loop ends
        /// when it next checks the flag. AppKit's terminate asks applicationShouldTerminate first
        /// and does not return, since the process exits inside it.
        /// </summary>
        public void Terminate(NSObject sender)
        {
            if (Delegate != null)
                MainLoop.Invoke(() => Delegate.WillTerminate(new NSNotification("NSApplicationWillTerminateNotification", this)));
            _terminated = true;
            MainLoop.Wake();
        }

        internal void WindowShown(NSWindow window)
        {
            lock (_windows)
                if (!_windows.Contains(window))
                    _windows.Add(window);
        }

        // After the last shown window closes, the delegate is asked (from the queue, as AppKit does) whether to quit.
        internal void WindowClosed(NSWindow window)
        {
            lock (_windows)
            {
                if (!_windows.Remove(window) || _windows.Count > 0)
                    return;
            }
            MainLoop.Post(() =>
            {
                if (Windows.Length == 0 && Delegate != null && Delegate.ApplicationShouldTerminateAfterLastWindowClosed(this))
                    Terminate(this);
            });
        }

        // A nested run of the main-thread queue until StopModal (or Terminate).
        public int RunModalForWindow(NSWindow theWindow)
        {
            var session = new ModalSession { Code = NSRunStoppedResponse };
            MainLoop.Invoke(() =>
            {
                lock (_modals) _modals.Push(session);
                try
                {
                    theWindow.MakeKeyAndOrderFront(this);
                    MainLoop.Run(() => session.Stopped || _terminated);
                }
                finally
                {
                    lock (_modals) _modals.Pop();
                }
            });
            return session.Code;
        }

        public void StopModal() { StopModalWithCode(NSRunStoppedResponse); }

        public void StopModalWithCode(int returnCode)
        {
            lock (_modals)
            {
                if (_modals.Count == 0)
                    return;
                var session = _modals.Peek();
                session.Code = returnCode;
                session.Stopped = true;
            }
            MainLoop.Wake();
        }

        // Calls the target's method marked [Action] or [Export] with that selector, on the main thread. With no
        // target, the shown windows' controllers, the windows and then the delegate are tried, newest first.
        public bool SendAction(Selector theAction, NSObject theTarget, NSObject sender)
        {
            var targets = theTarget != null ? new[] { theTarget }
                : Enumerable.Reverse(Windows).SelectMany(w => new NSObject[] { w.WindowController, w }).Concat(new NSObject[] { Delegate }).Where(t => t != null);
            foreach (var target in targets)
            {
                var method = FindAction(target.GetType(), theAction.Name);
                if (method == null)
                    continue;
                var arguments = method.GetParameters().Length == 0 ? null : new object[] { sender };
                MainLoop.Invoke(() =>
                {
                    try { method.Invoke(method.IsStatic ? null : target, arguments); }
                    catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
                });
                return true;
            }
            return false;
        }

        static MethodInfo FindAction(Type type, string selector)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                var method = t.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.GetCustomAttribute<ActionAttribute>()?.Selector == selector || m.GetCustomAttribute<ExportAttribute>()?.Selector == selector);
                if (method != null)
                    return method;
            }
            return null;
        }
    }

    public enum NSAlertStyle { Warning, Informational, Critical }

    public enum NSAlertButtonReturn { First = 1000, Second = 1001 }

    public class NSAlert : NSObject
    {
        readonly List<NSButton> _buttons = new List<NSButton>();

        public string MessageText { get; set; } = string.Empty;
        public string InformativeText { get; set; } = string.Empty;
        public NSImage Icon { get; set; }
        public NSAlertStyle AlertStyle { get; set; }
        public NSView AccessoryView { get; set; }
        public NSButton SuppressionButton { get; } = new NSButton();
        public NSWindow Window { get; } = new NSWindow();
        public NSButton[] Buttons => _buttons.ToArray();

        public NSButton AddButton(string title)
        {
            var button = new NSButton { Title = title };
            _buttons.Add(button);
            return button;
        }

        // Writes the message as one line and answers with the first button.
        public int RunModal()
        {
            var text = string.Join(" - ", new[] { MessageText, InformativeText }.Where(s => !string.IsNullOrEmpty(s)));
            Console.WriteLine("[alert] " + text.Replace("\r", " ").Replace("\n", " "));
            // AppKit shows the dialog and returns the button the user clicked, so code waiting for
            // Second never gets it here, and SuppressionButton is never changed by this call.
            return (int)NSAlertButtonReturn.First;
        }
    }

    public delegate bool NSOpenSavePanelUrl(NSSavePanel panel, NSUrl url, out NSError outError);

    // RunModal answers with the URLs a test queued (QueuedUrls), after ValidateUrl accepts each; else Cancel.
    public class NSSavePanel : NSWindow
    {
        const int NSOkButton = 1;
        const int NSCancelButton = 0;

        public static readonly ConcurrentQueue<NSUrl[]> QueuedUrls = new ConcurrentQueue<NSUrl[]>();

        public bool CanCreateDirectories { get; set; }
        public NSUrl DirectoryUrl { get; set; }
        public NSOpenSavePanelUrl ValidateUrl { get; set; }
        public NSUrl[] Urls { get; private set; } = new NSUrl[0];

        public int RunModal()
        {
            if (!QueuedUrls.TryDequeue(out var urls) || urls.Length == 0)
                return NSCancelButton;
            foreach (var url in urls)
            {
                if (ValidateUrl != null && !ValidateUrl(this, url, out var error))
                    return NSCancelButton;
            }
            Urls = urls;
            DirectoryUrl = new NSUrl(System.IO.Path.GetDirectoryName(urls[0].Path) ?? "/", true);
            return NSOkButton;
        }
    }

    public class NSOpenPanel : NSSavePanel
    {
        public bool CanChooseFiles { get; set; } = true;
        public bool CanChooseDirectories { get; set; }
        public bool AllowsMultipleSelection { get; set; }
    }

    public class NSWorkspace : NSObject
    {
        readonly List<NSUrl> _opened = new List<NSUrl>();

        public static NSWorkspace SharedWorkspace { get; } = new NSWorkspace();

        // Records and prints the URL; no browser is started.
        public bool OpenUrl(NSUrl url)
        {
            if (url == null)
                return false;
            lock (_opened) _opened.Add(url);
            Console.WriteLine("[open] " + url.AbsoluteString);
            return true;
        }
    }

    public class NSAnimationContext : NSObject
    {
        public double Duration { get; set; }

        public static void RunAnimation(Action<NSAnimationContext> changes, Action completionHandler)
        {
            // AppKit runs the changes as an animation over Duration and calls the completion
            // handler once it ends. Here both run at once on the calling thread, so Duration has
            // no effect.
            changes(new NSAnimationContext());
            completionHandler?.Invoke();
        }
    }

    public class NSMenu : NSObject
    {
        public string Title { get; set; } = string.Empty;
    }

    public class NSMenuItem : NSObject
    {
        public string Title { get; set; } = string.Empty;
    }
}
