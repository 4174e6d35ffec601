/*
 * Plain data shapes for the registration and cookie exchanges. A register request carries an email
 * and password and lists the requested token types and extensions. Its response wraps customer
 * details and a bearer token pair, or an error. A cookie request trades an access token for
 * website cookies. Each response pairs a request_id with a container that has an error member and
 * a success member. Because the property names are snake_case, any name-based serializer uses
 * exactly these keys.
 */
using SolraBex.DataObjects;
using System;

namespace SolraBex.Services.Authentication.Panda.Types
{
    public class WebSiteCookie
    {
        public WebSiteCookie() { }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class WebSiteCookieResponse
    {
        public WebSiteCookieResponse() { }
        public string Domain { get; set; }
        public DateTime Expires { get; set; }
        public bool HttpOnly { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public bool Secure { get; set; }
        public string Value { get; set; }
    }

    /// <summary>
    /// Classes with no access modifier stay inside this assembly; only WebSiteCookie and
    /// WebSiteCookieResponse are public.
    /// </summary>
    class AuthData
    {
        public AuthData()
        {
            // Created up front so callers can set email_password.email and .password right after
            // construction without a null check.
            email_password = new EmailPassword();
        }
        public EmailPassword email_password { get; set; }
    }

    class AuthDataAccessToken
    {
        public AuthDataAccessToken(string accessToken)
        {
            this.access_token = accessToken;
        }
        public string access_token { get; set; }
    }

    /// <summary>
    /// Both tokens arrive together here, unlike PandaAccessTokenResponse, which has no
    /// refresh_token field.
    /// </summary>
    class BearerToken
    {
        public BearerToken() { }
        public string access_token { get; set; }
        public int expires_in { get; set; }

        public string refresh_token { get; set; }
    }



    /// <summary>
    /// Holds an error member and a success member side by side, the same layout as
    /// RegisterResponseContainer.
    /// </summary>
    class CookieResponseContainer
    {
        public CookieResponseContainer() { }
        public Error error { get; set; }
        public CookieSuccess success { get; set; }
    }


    class Cookies
    {
        public Cookies() { }
        public string domain { get; set; }

        public WebSiteCookie[] website_cookies { get; set; }

    }

    /// <summary>
    /// Mirrors RegisterSuccess, except that tokens holds website cookies instead of a bearer token.
    /// </summary>
    class CookieSuccess
    {
        public CookieSuccess() { }
        public string customer_id { get; set; }

        public Extensions extensions { get; set; }

        public CookieTokens tokens { get; set; }
    }

    class CookieTokens
    {

        public CookieTokens() { }
        public WebSiteCookieResponse[] website_cookies { get; set; }
    }

    class CustomerInfo
    {
        public CustomerInfo() { }
        public string account_pool { get; set; }
        public string country_of_residence { get; set; }
        public string given_name { get; set; }

        public string name { get; set; }

        public string preferred_marketplace { get; set; }

        public string source_of_country_of_residence { get; set; }

        public string user_id { get; set; }

    }

    class EmailPassword
    {
        public EmailPassword() { }

        public string email { get; set; }

        public string password { get; set; }
    }

    class Error
    {
        public Error() { }
        public string code { get; set; }
        public string detail { get; set; }
        public string message { get; set; }
    }

    class Extensions
    {
        public Extensions() { }
        public CustomerInfo customer_info { get; set; }
    }

    /// <summary>
    /// Carries both the token fields and the error fields in one shape, so a single type can read
    /// either outcome of a token call.
    /// </summary>
    class PandaAccessTokenResponse
    {
        public PandaAccessTokenResponse() { }

        public string access_token { get; set; }

        public string error { get; set; }

        public string error_description { get; set; }

        public int expires_in { get; set; }

        public string token_type { get; set; }
    }


    class PandaCookieRequest
    {
        /// <summary>
        /// Unlike the register request, auth_data here holds only the access token; cookies,
        /// registration data and the requested lists start null.
        /// </summary>
        public PandaCookieRequest(string accessToken)
        {
            auth_data = new AuthDataAccessToken(accessToken);
        }
        public AuthDataAccessToken auth_data { get; set; }

        public Cookies cookies { get; set; }

        public RegistrationData registration_data { get; set; }

        public string[] requested_extensions { get; set; }

        public string[] requested_token_type { get; set; }
    }

    class PandaCookieResponse
    {
        public PandaCookieResponse() { }
        public string request_id { get; set; }

        public CookieResponseContainer response { get; set; }
    }

    class PandaRegisterRequest
    {
        /// <summary>
        /// Pre-builds auth_data and, through AuthData, email_password, so
        /// request.auth_data.email_password can be filled at once; the other members start null.
        /// </summary>
        public PandaRegisterRequest()
        {
            auth_data = new AuthData();
        }
        public AuthData auth_data { get; set; }

        public RegisterCookies cookies { get; set; }

        public RegistrationData registration_data { get; set; }

        public string[] requested_extensions { get; set; }

        public string[] requested_token_type { get; set; }

    }

    class PandaRegisterResponse
    {
        public PandaRegisterResponse() { }
        public string request_id { get; set; }

        public RegisterResponseContainer response { get; set; }
    }

    /// <summary>
    /// Holds only the domain, unlike Cookies, which also lists website cookies.
    /// </summary>
    class RegisterCookies
    {
        public RegisterCookies() { }
        public string domain { get; set; }
    }

    class RegisterResponseContainer
    {
        public RegisterResponseContainer() { }
        public Error error { get; set; }
        public RegisterSuccess success { get; set; }
    }

    class RegisterSuccess
    {
        public RegisterSuccess() { }
        public string customer_id { get; set; }

        public Extensions extensions { get; set; }

        public Tokens tokens { get; set; }
    }

    class Tokens
    {
        public Tokens() { }
        public BearerToken bearer { get; set; }
    }
}
