// Stand-in for the sign-in library's session interfaces (Amazon.Auth.Map.IAuthService, .Services.IPandaService); the project's sign-in classes implement them.
using System;
using System.Net;
using System.Threading.Tasks;
using Amazon.Auth.Map.Services.Panda;

namespace Amazon.Auth.Map
{
    /// <summary>
    /// The signed-in session's access token.
    /// </summary>
    public interface IAuthService
    {
        Task<IAccessToken> GetAccessTokenAsync();

        Task<IAccessToken> RenewAccessTokenAsync();
    }

    public interface IAccessToken
    {
        string Token { get; }

        DateTimeOffset Expiration { get; }

        bool IsExpired { get; }
    }
}

namespace Amazon.Auth.Map.Services
{
    /// <summary>
    /// Exchanges the session's access token for the store website's cookies.
    /// </summary>
    public interface IPandaService
    {
        Task<WebsiteCookiesResponse> GetWebsiteCookiesAsync(IAccessToken accessToken);
    }
}

namespace Amazon.Auth.Map.Services.Panda
{
    /// <summary>
    /// The website-cookie reply: response.success.tokens.website_cookies.
    /// </summary>
    public class WebsiteCookiesResponse
    {
        public ResponseContainer response { get; set; }

        public class ResponseContainer
        {
            public SuccessContainer success { get; set; }
        }

        public class SuccessContainer
        {
            public TokensContainer tokens { get; set; }
        }

        public class TokensContainer
        {
            public Cookie[] website_cookies { get; set; }
        }
    }
}
