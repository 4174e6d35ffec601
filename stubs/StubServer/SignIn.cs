// Plain stand-in for the sign-in service (/auth/register, /auth/token, /auth/deregister) for the one account given on the command line.
using System;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace SolraBex.Stubs
{
    /// <summary>
    /// Issues and ends tokens for the one account held by the Store: register either checks the
    /// email (ignoring case) and password and hands out a new refresh and access token, or turns a
    /// valid access token into a session cookie for the given domain; token trades a stored refresh
    /// token for a new access token; and deregister drops the refresh token behind the given access
    /// token along with every access token issued from it.
    /// </summary>
    internal static class SignIn
    {
        public static void Map(WebApplication app, Store store)
        {
            // Device sign-in ({auth_data:{email_password}}) or website cookies for a session ({auth_data:{access_token}, cookies:{domain}}).
            app.MapPost("/auth/register", async (HttpRequest request) =>
            {
                var body = await Store.ReadJson(request.Body);
                lock (store)
                {
                    var accessToken = Store.Str(body?["auth_data"]?["access_token"]);
                    if (accessToken != null)
                    {
                        var grant = store.Valid(accessToken);
                        var domain = Store.Str(body["cookies"]?["domain"]);
                        if (grant == null || domain == null)
                            return Failure("InvalidToken", "The access token is not valid or no cookie domain was given");
                        var cookies = new[] { new { Domain = domain, Name = "session", Path = "/", Value = store.State.refresh[grant.refresh] } };
                        return Store.Json(new { response = new { success = new { tokens = new { website_cookies = cookies } } } });
                    }

                    var credentials = body?["auth_data"]?["email_password"];
                    if (!string.Equals(Store.Str(credentials?["email"]), store.Email, StringComparison.OrdinalIgnoreCase) || Store.Str(credentials?["password"]) != store.Password)
                        return Failure("InvalidValue", "The email address or password is not correct");
                    var refresh = Store.NewToken("refresh-");
                    store.State.refresh[refresh] = Guid.NewGuid().ToString();
                    var access = store.Issue(refresh);
                    var customerInfo = new { name = store.Email.Split('@')[0], country_of_residence = Store.Country(store.Account()) };
                    var tokens = new { bearer = new { access_token = access, refresh_token = refresh, expires_in = store.Lifetime } };
                    return Store.Json(new { response = new { success = new { extensions = new { customer_info = customerInfo }, tokens } } });
                }
            });

            // form: source_token=<refresh>&source_token_type=refresh_token&requested_token_type=access_token&app_name&app_version
            app.MapPost("/auth/token", async (HttpRequest request) =>
            {
                string source, type;
                if (request.HasFormContentType)
                {
                    var form = await request.ReadFormAsync();
                    (source, type) = (form["source_token"], form["source_token_type"]);
                }
                else
                {
                    var body = await Store.ReadJson(request.Body);
                    (source, type) = (Store.Str(body?["source_token"]), Store.Str(body?["source_token_type"]));
                }
                lock (store)
                {
                    if (type != "refresh_token" || source == null || !store.State.refresh.ContainsKey(source))
                        return Store.Json(new { error = "invalid_grant", error_description = "The refresh token is not valid" }, 400);
                    return Store.Json(new { access_token = store.Issue(source), expires_in = store.Lifetime });
                }
            });

            // Authorization: bearer <access token>; ends the session of that token.
            app.MapPost("/auth/deregister", (HttpRequest request) =>
            {
                lock (store)
                {
                    var grant = store.Valid(Store.Bearer(request));
                    if (grant == null)
                        return Store.Json(new { request = new { error = new { code = "Unauthorized", message = "The access token is not valid" } }, requestId = Guid.NewGuid().ToString() }, 401);
                    store.State.refresh.Remove(grant.refresh);
                    foreach (var token in store.State.access.Where(a => a.Value.refresh == grant.refresh).Select(a => a.Key).ToList())
                        store.State.access.Remove(token);
                    store.Save();
                    return Store.Json(new { });
                }
            });
        }

        private static IResult Failure(string code, string message) => Store.Json(new { response = new { error = new { code, message } } }, 400);
    }
}
