/*
 * Declares a retry contract that takes the request as a task-returning delegate rather than a
 * message, so the sender can be invoked more than once.
 */
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Services.Backoff
{
    public interface RetryHandler
    {
        Task<HttpResponseMessage> SendWithRetryAsync(System.Func<Task<HttpResponseMessage>> requestSender, CancellationToken cancellationToken);
    }
}
