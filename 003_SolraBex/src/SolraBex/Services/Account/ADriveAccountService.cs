/*
 * Declares an asynchronous contract for creating an account and fetching account details and
 * endpoints, each call taking a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SolraBex.Services.Account
{
    public interface ADriveAccountService
    {
        Task<ServiceResponse> CreateAccountAsync(CancellationToken cancellationToken);
        Task<AccountDetailsResponse> GetAccountDetailsAsync(CancellationToken cancellationToken);
        Task<EndpointResponse> GetEndpointsExternalAsync(CancellationToken cancellationToken);
    }
}
