// Stand-in for the connectivity probe, the metrics endpoints, the updater's files and the remote configuration file; start-up and the data folder shared with the cloud-service and sign-in stand-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace SolraBex.Stubs
{
    public static class StubServer
    {
        // As it stands in 003_SolraBex/src/CloudDriveCore/NetworkDetector.cs.
        private const string CaptiveNetworkCheck = "6d656c69-6e64-6126-6e69-636b05132004";

        /// <summary>Builds and starts the server; returns once it listens. Options: --port (0 = a free port), --data, --email, --password, --quota, --token-lifetime.</summary>
        public static WebApplication Start(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i + 1 < args.Length; i += 2)
                options[args[i].TrimStart('-')] = args[i + 1];
            string Option(string name, string fallback) => options.TryGetValue(name, out var v) ? v : fallback ?? throw new ArgumentException("--" + name + " is required");

            var store = new Store(Path.GetFullPath(Option("data", null)), Option("email", null), Option("password", null),
                                  long.Parse(Option("quota", "5368709120")), int.Parse(Option("token-lifetime", "3600")));
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.UseUrls("http://127.0.0.1:" + Option("port", "0"));
            builder.WebHost.ConfigureKestrel(k => k.Limits.MaxRequestBodySize = null);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            builder.Services.AddResponseCompression();
            var app = builder.Build();
            app.UseResponseCompression();

            Cds.Map(app, store);
            SignIn.Map(app, store);

            // Connectivity probes: CloudDriveCore's compares the body, SolraBex.Utility's HEAD takes any reply.
            app.MapGet("/probe/is_the_internet_accessible", () => Results.Text(CaptiveNetworkCheck, "text/plain"));
            app.MapMethods("/probe/", new[] { "GET", "HEAD" }, () => Results.Ok());

            // Health (DET, ?key=<log name>) and business (Forester, /<api>/<channel>/<version>/<action>/<hour>) metric uploads.
            var uploads = 0;
            app.MapPost("/metrics/{kind}/{**rest}", async (string kind, string rest, HttpRequest request) =>
            {
                if (kind != "det" && kind != "forester")
                    return Results.NotFound();
                var name = Regex.Replace((string)request.Query["key"] ?? rest ?? "upload", "[^A-Za-z0-9._-]", "_");
                var path = Path.Combine(store.Dir, "metrics", kind, $"{DateTime.UtcNow:yyyyMMddHHmmss}-{Interlocked.Increment(ref uploads):D4}-{name}");
                await using (var file = File.Create(path))
                    await request.Body.CopyToAsync(file);
                return Results.Ok();
            });

            // The updater's zip and kill-switch files, and the remote configuration file.
            foreach (var folder in new[] { "updates", "config" })
                app.MapMethods("/" + folder + "/{**path}", new[] { "GET", "HEAD" }, (string path) =>
                {
                    var full = Path.Combine(store.Dir, folder, path ?? "");
                    if (path == null || path.Contains("..") || !File.Exists(full))
                        return Results.NotFound();
                    return Results.File(full, new FileExtensionContentTypeProvider().TryGetContentType(full, out var type) ? type : "application/octet-stream");
                });

            // For tests: the next CDS call(s) (whose path starts with ?prefix=, if given) answer with a status (503 unless ?status=), and access tokens expire now.
            app.MapPost("/stub/fail-once", (int? status, int? count, string prefix) =>
            {
                lock (store) { store.FailStatus = status ?? 503; store.FailNext = count ?? 1; store.FailPrefix = prefix ?? ""; }
                return Results.Ok();
            });
            // For tests: content calls wait from /stub/hold until /stub/release.
            app.MapPost("/stub/hold", () => { store.Held = new TaskCompletionSource(); return Results.Ok(); });
            app.MapPost("/stub/release", () => { store.Held?.TrySetResult(); store.Held = null; return Results.Ok(); });
            app.MapPost("/stub/expire", () =>
            {
                lock (store) { foreach (var grant in store.State.access.Values) grant.expires = DateTime.MinValue; store.Save(); }
                return Results.Ok();
            });

            app.StartAsync().GetAwaiter().GetResult();
            return app;
        }
    }

    internal sealed class Node
    {
        public string id, name, kind, status = "AVAILABLE", createdBy, description, localId;
        public bool isRoot, restricted, isShared, exclusivelyTrashed, recursivelyTrashed;
        public List<string> parents = new List<string>(), labels = new List<string>();
        public Dictionary<string, Dictionary<string, string>> properties = new Dictionary<string, Dictionary<string, string>>();
        public DateTime createdDate, modifiedDate;
        public long version, seq;
        public ContentProperties contentProperties;
    }

    internal sealed class ContentProperties
    {
        public string contentType, extension, md5;
        public long size, version;
    }

    internal sealed class Grant
    {
        public string refresh;
        public DateTime expires;
    }

    internal sealed class State
    {
        public Dictionary<string, Node> nodes = new Dictionary<string, Node>();
        public Dictionary<string, string> refresh = new Dictionary<string, string>(); // refresh token -> session id
        public Dictionary<string, Grant> access = new Dictionary<string, Grant>();
        public string termsOfUse;
        public long seq;
    }

    /// <summary>The data folder: state.json (node tree, sessions), content/&lt;node id&gt;, metrics/, updates/, config/, splash.json, account.json. Lock it while touching State.</summary>
    internal sealed class Store
    {
        private static readonly JsonSerializerOptions Keep = new JsonSerializerOptions { IncludeFields = true };
        public static readonly JsonSerializerOptions Wire = new JsonSerializerOptions
        {
            IncludeFields = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { t => { foreach (var p in t.Properties.Where(p => p.Name == "seq").ToList()) t.Properties.Remove(p); } } }
        };

        public readonly string Dir, Email, Password;
        public readonly long Quota;
        public readonly int Lifetime;
        public readonly State State;
        public int FailNext, FailStatus;
        public string FailPrefix = "";
        public volatile TaskCompletionSource Held;

        public Store(string dir, string email, string password, long quota, int lifetime)
        {
            (Dir, Email, Password, Quota, Lifetime) = (dir, email, password, quota, lifetime);
            foreach (var sub in new[] { "content", "metrics/det", "metrics/forester", "updates", "config" })
                Directory.CreateDirectory(Path.Combine(dir, sub));
            var file = Path.Combine(dir, "state.json");
            State = File.Exists(file) ? JsonSerializer.Deserialize<State>(File.ReadAllText(file), Keep) : new State();
            if (!State.nodes.Values.Any(n => n.isRoot))
                Add(new Node { kind = "FOLDER", isRoot = true });
            Save();
        }

        public static IResult Json(object value, int status = 200) => Results.Json(value, Wire, statusCode: status);

        public static IResult Error(int status, string code, string message, string nodeId = null) =>
            Json(new { code, message, logref = Guid.NewGuid().ToString(), info = nodeId == null ? null : new { nodeId } }, status);

        public static async Task<JsonNode> ReadJson(Stream body)
        {
            try { return await JsonNode.ParseAsync(body, new JsonNodeOptions { PropertyNameCaseInsensitive = true }); }
            catch (JsonException) { return null; }
        }

        public static string Str(JsonNode node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

        public static string NewToken(string prefix) => prefix + Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

        public string ContentPath(string id) => Path.Combine(Dir, "content", id);

        /// <summary>account.json, read on every call: the account's plans, benefits, domain and country ({} without it).</summary>
        public JsonNode Account()
        {
            var file = Path.Combine(Dir, "account.json");
            return (File.Exists(file) ? JsonNode.Parse(File.ReadAllText(file), new JsonNodeOptions { PropertyNameCaseInsensitive = true }) : null) ?? new JsonObject();
        }

        /// <summary>The account's country: account.json's, else "US" (a key of the parts' region maps).</summary>
        public static string Country(JsonNode account) => Str(account["country"]) ?? "US";

        public void Save()
        {
            var file = Path.Combine(Dir, "state.json");
            File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(State, Keep));
            File.Move(file + ".tmp", file, true);
        }

        public Node Add(Node node)
        {
            node.id = Guid.NewGuid().ToString("N");
            node.createdDate = DateTime.UtcNow;
            State.nodes[node.id] = node;
            Touch(node);
            return node;
        }

        /// <summary>Marks a change: new version, modified date and place in the changes feed.</summary>
        public void Touch(Node node)
        {
            node.modifiedDate = DateTime.UtcNow;
            node.version++;
            node.seq = ++State.seq;
        }

        public Node Live(string id) => id != null && State.nodes.TryGetValue(id, out var n) && n.status != "PURGED" ? n : null;

        public List<Node> Descendants(string id) =>
            State.nodes.Values.Where(n => n.status != "PURGED" && n.parents.Contains(id)).SelectMany(n => new[] { n }.Concat(Descendants(n.id))).ToList();

        /// <summary>An available node other than <paramref name="except"/> with this name in one of these folders.</summary>
        public Node Clash(IEnumerable<string> parents, string name, string except = null) =>
            State.nodes.Values.FirstOrDefault(n => n.status == "AVAILABLE" && n.id != except && n.parents.Intersect(parents).Any()
                                                   && string.Equals(n.name, name, StringComparison.OrdinalIgnoreCase));

        public IEnumerable<Node> Files => State.nodes.Values.Where(n => n.status != "PURGED" && n.contentProperties != null);

        public long Used => Files.Sum(n => n.contentProperties.size);

        public string Issue(string refresh)
        {
            var token = NewToken("access-");
            foreach (var expired in State.access.Where(a => a.Value.expires < DateTime.UtcNow).Select(a => a.Key).ToList())
                State.access.Remove(expired);
            State.access[token] = new Grant { refresh = refresh, expires = DateTime.UtcNow.AddSeconds(Lifetime) };
            Save();
            return token;
        }

        public Grant Valid(string accessToken) =>
            accessToken != null && State.access.TryGetValue(accessToken, out var g) && g.expires > DateTime.UtcNow ? g : null;

        public static string Bearer(HttpRequest request)
        {
            string token = request.Headers["x-amz-access-token"];
            string authorization = request.Headers.Authorization;
            if (string.IsNullOrEmpty(token) && authorization != null && authorization.StartsWith("bearer ", StringComparison.OrdinalIgnoreCase))
                token = authorization.Substring(7).Trim();
            return string.IsNullOrEmpty(token) ? null : token;
        }
    }
}
