/*
 * Holds a refresh token string, set once through the constructor.
 */
namespace SolraBex.Services.Authentication.Panda.Types
{
    public class RefreshToken
    {
        public RefreshToken(string refreshToken)
        {
            Token = refreshToken;
        }

        public string Token { get; private set; }
    }
}
