// Stand-in for Cocoa/Foundation (objects, strings, values, notifications, cookies, attributes): only what the parts call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace MonoMac.Foundation
{
    public delegate void NSAction();

    [AttributeUsage(AttributeTargets.Class)]
    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name) { Name = name; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property)]
    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) { Selector = selector; }
        public string Selector { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class OutletAttribute : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string selector) { Selector = selector; }
        public string Selector { get; set; }
    }

    public class NSObject : IDisposable
    {
        readonly Dictionary<string, NSObject> _values = new Dictionary<string, NSObject>();

        public NSObject() { }
        /// <summary>
        /// The handle is ignored, so nothing native is wrapped, unlike MonoMac, where this
        /// constructor binds the object at that address.
        /// </summary>
        public NSObject(IntPtr handle) { }
        public NSObject(NSCoder coder) { }

        public virtual void AwakeFromNib() { }

        public void InvokeOnMainThread(NSAction action) { MainLoop.Invoke(() => action()); }
        public void BeginInvokeOnMainThread(NSAction action) { MainLoop.Post(() => action()); }

        /// <summary>
        /// Stores into a private table that nothing reads, whereas Cocoa's key-value coding sets
        /// the matching property and throws for an undefined key.
        /// </summary>
        public virtual void SetValueForKey(NSObject value, NSString key) { lock (_values) _values[key.ToString()] = value; }

        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { }
    }

    public class NSCoder : NSObject
    {
    }

    public class NSString : NSObject
    {
        readonly string _value;
        public NSString(string str) { _value = str ?? string.Empty; }
        public string LastPathComponent => Path.GetFileName(_value.TrimEnd('/'));
        public override string ToString() => _value;
        public override bool Equals(object obj) => obj is NSString other && other._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
        public static implicit operator string(NSString str) => str?._value;
    }

    public class NSValue : NSObject
    {
    }

    public class NSNumber : NSValue
    {
        readonly int _value;
        public NSNumber(int value) { _value = value; }
        public int Int32Value => _value;
    }

    public class NSData : NSObject
    {
        readonly byte[] _bytes;
        NSData(byte[] bytes) { _bytes = bytes; }
        public static NSData FromString(string s) => new NSData(Encoding.UTF8.GetBytes(s ?? string.Empty));
        public static NSData FromArray(byte[] buffer) => new NSData((byte[])buffer.Clone());
        public byte[] ToArray() => (byte[])_bytes.Clone();
        public override string ToString() => Encoding.UTF8.GetString(_bytes);
    }

    public class NSError : NSObject
    {
        public NSError(string localizedDescription) { LocalizedDescription = localizedDescription; }
        public string LocalizedDescription { get; private set; }
    }

    public class NSException : NSObject
    {
        public NSException(IntPtr handle) : base(handle) { }
        public string Name { get; set; }
        public string Reason { get; set; }
        public string[] CallStackSymbols { get; set; } = new string[0];
    }

    public struct NSRange
    {
        public int Location;
        public int Length;
        public NSRange(int start, int len) { Location = start; Length = len; }
        public override string ToString() => "{" + Location + ", " + Length + "}";
    }

    public class NSDictionary : NSObject
    {
        internal readonly List<KeyValuePair<NSObject, NSObject>> Pairs = new List<KeyValuePair<NSObject, NSObject>>();

        public static NSDictionary FromObjectsAndKeys(NSObject[] objects, NSObject[] keys)
        {
            var dict = new NSDictionary();
            for (int i = 0; i < keys.Length; i++)
                dict.Set(keys[i], objects[i]);
            return dict;
        }

        internal void Set(NSObject key, NSObject value)
        {
            Pairs.RemoveAll(p => p.Key.Equals(key));
            Pairs.Add(new KeyValuePair<NSObject, NSObject>(key, value));
        }

        public NSObject[] Keys => Pairs.Select(p => p.Key).ToArray();
        public NSObject[] Values => Pairs.Select(p => p.Value).ToArray();
        /// <summary>
        /// Keys match through Equals, which NSNumber here does not override, so two equal numbers
        /// are different keys; Cocoa compares them by value.
        /// </summary>
        public NSObject this[NSObject key] => Pairs.Where(p => p.Key.Equals(key)).Select(p => p.Value).FirstOrDefault();
    }

    public class NSNotification : NSObject
    {
        /// <summary>
        /// The name is dropped, and this stub has no Name, unlike Cocoa's NSNotification.
        /// </summary>
        public NSNotification(string name, NSObject obj) { Object = obj; }
        public NSObject Object { get; private set; }
    }

    public class NSNotificationCenter : NSObject
    {
        class Observer : NSObject
        {
            public string Name;
            public Action<NSNotification> Handler;
            public NSObject From;
        }

        readonly List<Observer> _observers = new List<Observer>();

        public static NSNotificationCenter DefaultCenter { get; } = new NSNotificationCenter();

        public NSObject AddObserver(NSString aName, Action<NSNotification> notify, NSObject fromObject)
        {
            var observer = new Observer { Name = aName?.ToString(), Handler = notify, From = fromObject };
            lock (_observers) _observers.Add(observer);
            return observer;
        }

        public void RemoveObserver(NSObject observer)
        {
            lock (_observers) _observers.Remove(observer as Observer);
        }

        public void PostNotificationName(string aName, NSObject anObject)
        {
            var notification = new NSNotification(aName, anObject);
            Observer[] matching;
            lock (_observers)
                matching = _observers.Where(o => (o.Name == null || o.Name == aName) && (o.From == null || o.From == anObject)).ToArray();
            foreach (var observer in matching)
                observer.Handler(notification);
        }
    }

    [Flags]
    public enum NSActivityOptions : ulong
    {
        UserInitiated = 1,
        UserInitiatedAllowingIdleSystemSleep = 2,
        SuddenTerminationDisabled = 4,
    }

    public class NSProcessInfo : NSObject
    {
        public static NSProcessInfo ProcessInfo { get; } = new NSProcessInfo();
        /// <summary>
        /// Begins no system activity: the reason comes back as the token and EndActivity ignores
        /// it, while Cocoa's call holds off App Nap or idle sleep.
        /// </summary>
        public NSObject BeginActivity(NSActivityOptions options, string reason) => new NSString(reason);
        public void EndActivity(NSObject activity) { }
    }

    public class NSHttpCookie : NSObject
    {
        /// <summary>
        /// The value is dropped, and unlike Cocoa's cookie this one has no Value.
        /// </summary>
        public NSHttpCookie(string name, string value, string path, string domain)
        {
            Name = name; Path = path; Domain = domain;
        }
        public string Name { get; private set; }
        public string Path { get; private set; }
        public string Domain { get; private set; }
    }

    public class NSHttpCookieStorage : NSObject
    {
        readonly List<NSHttpCookie> _cookies = new List<NSHttpCookie>();

        public static NSHttpCookieStorage SharedStorage { get; } = new NSHttpCookieStorage();

        public void SetCookie(NSHttpCookie cookie)
        {
            lock (_cookies)
            {
                _cookies.RemoveAll(c => c.Name == cookie.Name && c.Domain == cookie.Domain && c.Path == cookie.Path);
                _cookies.Add(cookie);
            }
        }
    }

    public class NSUrlRequest : NSObject
    {
        public NSUrlRequest(NSUrl url) { Url = url; }
        public NSUrl Url { get; private set; }
    }
}
