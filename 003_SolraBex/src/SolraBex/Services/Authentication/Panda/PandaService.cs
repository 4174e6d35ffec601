/*
 * Declares device registration, device deregistration, access-token retrieval from a refresh token
 * and per-country website-cookie retrieval, each cancellable. Also declares an enum naming
 * health-metric outcomes such as login failure, logout and timeout.
 */
namespace SolraBex.Services.Authentication.Panda
{
	using System.Threading;
	using System.Threading.Tasks;
	using Responses;
	using Types;

	public enum PandaHealthMetric
	{
		None,
		Deauthorize,
		LogInFailure,
		LogInSuccess,
		LogOut,
		TimeOut
	}

	public interface PandaService
	{
        Task<RegisterResponse> RegisterDeviceAsync(LoginCredentials credentials, CancellationToken cancellationToken);
        Task<ServiceResponse> DeregisterDeviceAsync(AccessToken accessToken, CancellationToken cancellationToken);
        Task<AccessTokenResponse> GetAccessTokenAsync(RefreshToken refreshToken, CancellationToken cancellationToken);
		Task<WebSiteCookieResponse[]> GetWebSiteCookiesAsync(AccessToken accessToken, string country, CancellationToken cancellationToken);
	}
}
