/*
 * Lets a caller stop awaiting a task when a token is cancelled, without cancelling the task
 * itself.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Utility.Threading
{
    public static class Tasks
    {
        public static async Task<T> WaitWithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
            while (true)
            {
                // Cancellation completes tcs, which wins the race; the registration is disposed
                // before ThrowIfCancellationRequested throws, while the task keeps running.
                using (cancellationToken.Register(s => ((TaskCompletionSource<bool>)s).TrySetResult(true), tcs))
                {
                    if (await Task.WhenAny(task, tcs.Task) == task)
                    {
                        return await task;
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
            }
        }
    }
}
