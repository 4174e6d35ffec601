// Stand-in for ReactiveUI.Legacy.ReactiveCommand (ReactiveUI 6), which the served ReactiveUI no longer has.
using System;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;

namespace ReactiveUI.Legacy
{
    /// <summary>
    /// A command that signals each parameter it is executed with. It executes only while the last
    /// value of canExecute (initialCondition until the first one) is true and no registered async
    /// call is still running. The async calls' results arrive on RxApp.MainThreadScheduler, as their
    /// callers update windows with them. Exceptions of canExecute and of the async calls go to
    /// ThrownExceptions.
    /// </summary>
    public class ReactiveCommand : IObservable<object>, ICommand
    {
        readonly Subject<object> _executed = new Subject<object>();
        readonly Subject<Exception> _thrownExceptions = new Subject<Exception>();
        volatile bool _canExecuteLatest;
        bool _lastReported;
        int _inflight;

        public ReactiveCommand(IObservable<bool> canExecute = null, bool initialCondition = true)
        {
            _canExecuteLatest = _lastReported = initialCondition;
            if (canExecute != null)
            {
                canExecute.Subscribe(b =>
                {
                    _canExecuteLatest = b;
                    RaiseCanExecuteChangedIfNeeded();
                }, _thrownExceptions.OnNext);
            }
        }

        public event EventHandler CanExecuteChanged;

        public IObservable<Exception> ThrownExceptions { get { return _thrownExceptions; } }

        public bool CanExecute(object parameter)
        {
            return _canExecuteLatest && Volatile.Read(ref _inflight) == 0;
        }

        public void Execute(object parameter)
        {
            // Runs whatever canExecute says: callers execute a command after changing the state it
            // depends on (a cancel sets Cancelled first).
            _executed.OnNext(parameter);
        }

        public IDisposable Subscribe(IObserver<object> observer)
        {
            return _executed.Subscribe(observer);
        }

        /// <summary>
        /// Runs action on scheduler (the task pool when null) for each execution; yields once per
        /// completed run.
        /// </summary>
        public IObservable<Unit> RegisterAsyncAction(Action<object> action, IScheduler scheduler = null)
        {
            return RegisterAsync(p => Observable.Start(() => action(p), scheduler ?? TaskPoolScheduler.Default));
        }

        /// <summary>
        /// Starts calculation for each execution; yields each result.
        /// </summary>
        public IObservable<T> RegisterAsyncTask<T>(Func<object, Task<T>> calculation)
        {
            return RegisterAsync(p => Observable.FromAsync(() => calculation(p)));
        }

        IObservable<T> RegisterAsync<T>(Func<object, IObservable<T>> call)
        {
            var results = new Subject<T>();
            _executed.Subscribe(p =>
            {
                Interlocked.Increment(ref _inflight);
                RaiseCanExecuteChangedIfNeeded();
                Observable.Defer(() => call(p))
                    .Finally(() =>
                    {
                        Interlocked.Decrement(ref _inflight);
                        RaiseCanExecuteChangedIfNeeded();
                    })
                    .Subscribe(results.OnNext, _thrownExceptions.OnNext);
            });
            return results.ObserveOn(RxApp.MainThreadScheduler);
        }

        void RaiseCanExecuteChangedIfNeeded()
        {
            bool now = CanExecute(null);
            lock (_executed)
            {
                if (now == _lastReported)
                {
                    return;
                }
                _lastReported = now;
            }
            var handler = CanExecuteChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }
    }
}
