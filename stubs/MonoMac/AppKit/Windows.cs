// Stand-in for Cocoa/AppKit windows, window controllers and nib loading (no .xib: a nib load builds the window and the owner's outlets).
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using MonoMac.Foundation;

namespace MonoMac.AppKit
{
    [Flags]
    public enum NSWindowStyle { Titled = 1, Closable = 2, Miniaturizable = 4 }

    public class NSWindowDelegate : NSObject
    {
        public virtual bool WindowShouldClose(NSObject sender) => true;
    }

    public class NSWindow : NSObject
    {
        public static readonly NSString WillCloseNotification = new NSString("NSWindowWillCloseNotification");

        public NSWindow() { }
        public NSWindow(IntPtr handle) : base(handle) { }
        public NSWindow(NSCoder coder) : base(coder) { }

        public string Title { get; set; } = string.Empty;
        public NSColor BackgroundColor { get; set; }
        public bool ReleasedWhenClosed { get; set; }
        public NSWindowDelegate Delegate { get; set; }
        public NSView ContentView { get; set; } = new NSView();
        public NSWindowStyle StyleMask { get; set; }
        public RectangleF Frame { get; set; }
        public virtual bool CanBecomeMainWindow => true;
        public NSWindowController WindowController { get; internal set; }

        public event EventHandler WillClose;

        /// <summary>
        /// The frame takes the content size as it is, unlike AppKit, where a titled window's frame
        /// is larger than its content by the title bar.
        /// </summary>
        public void SetContentSize(SizeF size) { Frame = new RectangleF(Frame.Location, size); }
        /// <summary>
        /// Leaves Frame unchanged, unlike AppKit, which moves the window to the middle of its
        /// screen.
        /// </summary>
        public void Center() { }

        // Showing a window writes its title as one line, so a run shows what the screen would.
        public void MakeKeyAndOrderFront(NSObject sender) { OrderFront(sender); }

        public void OrderFront(NSObject sender)
        {
            Console.WriteLine("[window] " + Title);
            NSApplication.SharedApplication.WindowShown(this);
        }

        public virtual void Close()
        {
            WillClose?.Invoke(this, EventArgs.Empty);
            NSNotificationCenter.DefaultCenter.PostNotificationName(WillCloseNotification, this);
            NSApplication.SharedApplication.WindowClosed(this);
        }
    }

    public class NSWindowController : NSObject
    {
        NSWindow _window;
        bool _loading;

        public NSWindowController(IntPtr handle) : base(handle) { }
        public NSWindowController(NSCoder coder) : base(coder) { }
        public NSWindowController(string windowNibName) { WindowNibName = windowNibName; }

        public string WindowNibName { get; private set; }

        // A controller made with a nib name loads it on first access.
        public NSWindow Window
        {
            get
            {
                if (_window == null && WindowNibName != null && !_loading)
                {
                    _loading = true;
                    Nib.LoadWindow(this, w => { _window = w; w.WindowController = this; });
                }
                return _window;
            }
            set
            {
                _window = value;
                if (value != null)
                    value.WindowController = this;
            }
        }

        public virtual void WindowDidLoad() { }

        public void ShowWindow(NSObject sender) { Window?.MakeKeyAndOrderFront(sender); }

        public virtual void Close() { _window?.Close(); }
    }

    // What loading a nib does here: the window of the type the owner's Window property declares, and a new
    // object for each [Outlet] property of the owner; then AwakeFromNib on them all and on the owner.
    static class Nib
    {
        const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static object Create(Type type)
        {
            var withCoder = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(NSCoder) }, null);
            if (withCoder != null)
                return withCoder.Invoke(new object[] { new NSCoder() });
            var plain = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (plain != null)
                return plain.Invoke(null);
            var withHandle = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(IntPtr) }, null);
            if (withHandle != null)
                return withHandle.Invoke(new object[] { IntPtr.Zero });
            throw new MissingMethodException(type.FullName + " has no constructor a nib can call.");
        }

        static Type[] OwnTypes(object owner)
        {
            var types = new System.Collections.Generic.List<Type>();
            for (var t = owner.GetType(); t != null && t.Assembly != typeof(Nib).Assembly; t = t.BaseType)
                types.Add(t);
            return types.ToArray();
        }

        internal static void LoadWindow(NSWindowController owner, Action<NSWindow> setWindow)
        {
            var windowType = OwnTypes(owner)
                .Select(t => t.GetProperty("Window", Members))
                .Where(p => p != null && typeof(NSWindow).IsAssignableFrom(p.PropertyType))
                .Select(p => p.PropertyType).FirstOrDefault() ?? typeof(NSWindow);
            var window = (NSWindow)Create(windowType);
            setWindow(window);
            Load(owner, window);
            owner.WindowDidLoad();
        }

        // Views go into the window's content view; a text view sits in a container of its own, the way a
        // scroll view holds it.
        internal static void Load(NSObject owner, NSWindow window)
        {
            var objects = new System.Collections.Generic.List<NSObject>();
            if (window != null)
                objects.Add(window);
            foreach (var property in OwnTypes(owner).SelectMany(t => t.GetProperties(Members)))
            {
                if (property.GetCustomAttribute<OutletAttribute>() == null || !property.CanWrite || property.GetValue(owner) != null)
                    continue;
                var item = (NSObject)Create(property.PropertyType);
                property.SetValue(owner, item);
                objects.Add(item);
                if (window != null && item is NSView view)
                {
                    if (view is NSText)
                    {
                        var container = new NSView();
                        window.ContentView.AddSubview(container);
                        container.AddSubview(view);
                    }
                    else
                        window.ContentView.AddSubview(view);
                }
            }
            foreach (var item in objects)
                item.AwakeFromNib();
            owner.AwakeFromNib();
        }
    }
}
