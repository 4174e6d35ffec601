// Stand-in for Cocoa/Foundation's main run loop: the queue behind InvokeOnMainThread that NSApplication.Main runs.
using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;

namespace MonoMac.Foundation
{
    static class MainLoop
    {
        static readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        static Thread _thread;
        static volatile bool _active;

        // Set by NSApplication.Main for as long as it runs, on the thread that called it.
        internal static void Enter() { _thread = Thread.CurrentThread; _active = true; }

        internal static void Leave()
        {
            _active = false;
            while (_queue.TryTake(out var action))
                action();
        }

        internal static void Post(Action action) { _queue.Add(action); }

        // Inline on the main thread (or when no loop runs); otherwise queued, and the caller waits for it.
        internal static void Invoke(Action action)
        {
            if (!_active || Thread.CurrentThread == _thread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { action(); } catch (Exception e) { error = e; } finally { done.Set(); } });
                // Should the loop end before taking it, the caller runs what is left itself.
                while (!done.Wait(50))
                    if (!_active && _queue.TryTake(out var left))
                        left();
            }
            if (error != null)
                ExceptionDispatchInfo.Capture(error).Throw();
        }

        internal static void Wake() { Post(() => { }); }

        // Runs queued work until stop() says so; modal sessions nest a second Run inside the first.
        internal static void Run(Func<bool> stop)
        {
            while (!stop())
            {
                if (_queue.TryTake(out var action, 50))
                    action();
            }
        }
    }
}
