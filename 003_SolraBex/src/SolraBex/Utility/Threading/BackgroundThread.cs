using System;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using Platform.Diagnostics;

namespace SolraBex.Utility.Threading
{
    /// <summary>
    /// A class representing a thread that can be programmaticaly interated with.
    /// </summary>
    public abstract class BackgroundThread
    {
        /// <summary>
        /// Without a scheduler, each instance gets its own dedicated event-loop thread.
        /// </summary>
        protected BackgroundThread()
            : this(new EventLoopScheduler())
        {
        }

        /// <summary>
        /// Constructs a new instance of the <see cref="BackgroundThread"/> class.
        /// </summary>
        protected BackgroundThread(IScheduler scheduler)
        {
            this.Scheduler = Require.IsNotNull(scheduler, nameof(scheduler));
        }

        /// <summary>
        /// The scheduler that is providing this thread's context.
        /// </summary>
        protected IScheduler Scheduler { get; private set; }

        /// <summary>
        /// Runs the specified action on this <see cref="BackgroundThread"/>.
        /// </summary>
        /// <param name="action">
        /// The action to perform.
        /// </param>
        protected void Dispatch(Action action)
        {
            // A null action is ignored. Dispatch returns at once; an exception from the action
            // ends at the subscription's error handler, so the thread goes on with the next action.
            if (action != null)
            {
                Observable.Defer(
                    () =>
                    {
                        action();
                        return Observable.Empty<object>();
                    }).SubscribeOn(this.Scheduler).Subscribe(_ => { }, e => { });
            }
        }
    }
}
