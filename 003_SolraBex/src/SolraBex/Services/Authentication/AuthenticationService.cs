/*
 * Declares the authentication contract LoginModel relies on: credential login, logout, restoring a
 * session from a stored context and region, and signing HTTP requests, all cancellable.
 * Implementations raise Deauthorized to force a sign-out, and SignRequestAsync reports its outcome
 * as a SignResult.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using SolraBex.Diagnostics;
using SolraBex.Diagnostics.Logging;
using SolraBex.Services.Authentication.Panda;
using SolraBex.Services.Authentication.Panda.Types;
using SolraBex.Services.Authentication.Responses;
using SolraBex.Configuration;

namespace SolraBex.Services.Authentication
{
    public enum SignResult
    {
        Success,
        Logout,
        Timeout,
        Deauthorized,
    }

    public interface AuthenticationService
	{
		event EventHandler Deauthorized;
		
		Task<LoginResponse> LoginAsync(LoginCredentials credentials, CancellationToken cancellationToken);
		Task<ServiceResponse> LogoutAsync(CancellationToken cancellationToken);
		Task<SignResult> SignRequestAsync(HttpRequestMessage request, CancellationToken cancellationToken);
		Task<ServiceResponse> TryLoginAsync(string context, string authRegion, CancellationToken cancellationToken);

        void RenewAccessTokenOrDeauthorize();
	}
}
