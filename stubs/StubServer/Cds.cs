// Replacement for the cloud service (CDS): account, node tree, trash, properties, changes and content, kept in the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace SolraBex.Stubs
{
    /// <summary>
    /// Answers the cloud service's account, node, trash, property, change and content routes out of
    /// a Store, mostly under a lock on that store, so that its state and the files in the data
    /// folder change one request at a time. Edits to a node go through Touch and Save, and the
    /// changes route lists nodes whose seq is above the given checkpoint; trashing and purging only
    /// set a status, so purged nodes stay in the store and appear in changes when includePurged is
    /// true. Uploads are streamed to a temporary file while their MD5 and size are taken, checked
    /// for name clashes, duplicate content and quota, and then moved to the node's content path.
    /// </summary>
    internal static class Cds
    {
        private const string OverQuota = "File size exceeds account allowance";

        /// <summary>Metadata calls under /drive/v1/, content calls under /content/; each prefix answers every CDS route.</summary>
        public static void Map(WebApplication app, Store s)
        {
            foreach (var prefix in new[] { "/drive/v1", "/content" })
                Map(app.MapGroup(prefix).AddEndpointFilter(async (context, next) =>
                {
                    // Content calls wait while a test holds them, unless the client gives up first.
                    if (prefix == "/content" && s.Held is TaskCompletionSource held)
                        await held.Task.WaitAsync(context.HttpContext.RequestAborted);
                    return Gate(s, context.HttpContext.Request) ?? await next(context);
                }), s);
        }

        private static IResult Gate(Store s, HttpRequest request)
        {
            lock (s)
            {
                // FailNext, FailPrefix and FailStatus are a test switch that the real service has
                // no counterpart for: each of the next FailNext requests whose path starts with
                // the prefix gets FailStatus, counting down by one, before its token is even
                // checked.
                if (s.FailNext > 0 && request.Path.Value.StartsWith(s.FailPrefix))
                {
                    s.FailNext--;
                    return Store.Error(s.FailStatus, "SERVICE_UNAVAILABLE", "Service unavailable, try again later");
                }
                var token = Store.Bearer(request);
                if (s.Valid(token) == null)
                    return Store.Error(401, "UNAUTHORIZED", token == null ? "Access token missing" : "Token has expired or is not valid");
            }
            return null;
        }

        private static void Map(RouteGroupBuilder g, Store s)
        {
            // The account exists once set up; its domain (as retailUrl www.<domain>) and country are account.json's.
            g.MapGet("account/endpoint", (HttpRequest r) =>
            {
                var (root, account) = ($"{r.Scheme}://{r.Host}/", s.Account());
                lock (s)
                    return Store.Json(new
                    {
                        contentUrl = root + "content/", metadataUrl = root + "drive/v1/", customerExists = s.State.termsOfUse != null,
                        countryAtSignup = Store.Country(account), retailUrl = "www." + (Store.Str(account["domain"]) ?? "example.com")
                    });
            });
            g.MapGet("account/info", () => { lock (s) return Store.Json(new { termsOfUse = s.State.termsOfUse }); });
            g.MapPost("account", async (HttpRequest r) =>
            {
                var terms = Store.Str((await Store.ReadJson(r.Body))?["termsOfUse"]);
                if (terms == null)
                    return Bad("termsOfUse is required");
                lock (s) { s.State.termsOfUse = terms; s.Save(); }
                return Store.Json(new { });
            });
            // Plans and benefits ({benefit, expiration}) are account.json's, if any.
            g.MapGet("account/quota", () =>
            {
                var account = s.Account();
                lock (s) return Store.Json(new { quota = s.Quota, available = Math.Max(0, s.Quota - s.Used), plans = account["plans"] ?? new JsonArray(), benefits = account["benefits"] ?? new JsonArray() });
            });
            g.MapGet("account/usage", () => { lock (s) return Store.Json(Usage(s)); });
            g.MapGet("account/benefits", () =>
                Store.Json(new { benefits = (s.Account()["benefits"] as JsonArray ?? new JsonArray()).Select(b => new { benefit = Store.Str(b?["benefit"]) }) }));
            // The campaign is the one placed in the data folder as splash.json, if any.
            g.MapGet("account/splash", () => File.Exists(Path.Combine(s.Dir, "splash.json"))
                ? Results.Text(File.ReadAllText(Path.Combine(s.Dir, "splash.json")), "application/json")
                : Store.Json(new { }));

            g.MapGet("changes", (HttpRequest r) =>
            {
                lock (s)
                {
                    long.TryParse(r.Query["checkpoint"], out var checkpoint);
                    int.TryParse(r.Query["limit"], out var limit);
                    var changed = s.State.nodes.Values.Where(n => n.seq > checkpoint).OrderBy(n => n.seq).Take(limit > 0 ? limit : int.MaxValue).ToList();
                    var includePurged = string.Equals(r.Query["includePurged"], "true", StringComparison.OrdinalIgnoreCase);
                    return Store.Json(new[]
                    {
                        new
                        {
                            checkpoint = (changed.Count > 0 ? changed.Last().seq : Math.Max(checkpoint, s.State.seq)).ToString(),
                            nodes = changed.Where(n => includePurged || n.status != "PURGED").ToList(),
                            reset = checkpoint == 0
                        }
                    });
                }
            });

            var live = s.State.nodes.Values.Where(n => n.status != "PURGED");
            g.MapGet("nodes", (HttpRequest r) => { lock (s) return Page(live, r, "AVAILABLE"); });
            g.MapGet("nodes/{id}/children", (string id, HttpRequest r) => Found(s, id, _ => Page(live.Where(n => n.parents.Contains(id)), r, "AVAILABLE")));
            g.MapGet("trash", (HttpRequest r) => { lock (s) return Page(live, r, "TRASH"); });

            g.MapGet("nodes/{id}", (string id) => Found(s, id, n => Store.Json(n)));
            g.MapPatch("nodes/{id}", async (string id, HttpRequest r) =>
            {
                var body = await Store.ReadJson(r.Body);
                return Found(s, id, n =>
                {
                    var name = Store.Str(body?["name"]);
                    if (!string.IsNullOrEmpty(name) && s.Clash(n.parents, name, n.id) is Node other)
                        return Taken(name, other.id);
                    n.name = string.IsNullOrEmpty(name) ? n.name : name;
                    n.description = Store.Str(body?["description"]) ?? n.description;
                    n.labels = (body?["labels"] as JsonArray)?.Select(Store.Str).Where(l => l != null).ToList() ?? n.labels;
                    n.properties = Props(body?["properties"]) ?? n.properties;
                    return Changed(s, n);
                });
            });
            g.MapDelete("nodes/{id}", (string id, bool? recurse) => Found(s, id, n => Purge(s, n, recurse == true) ?? Store.Json(new { })));
            g.MapPost("bulk/nodes/purge", async (HttpRequest r, bool? recurse) =>
            {
                var ids = ((await Store.ReadJson(r.Body))?["nodeIds"] as JsonArray)?.Select(Store.Str).ToList();
                if (ids == null)
                    return Bad("nodeIds is required");
                lock (s)
                    return ids.Select(s.Live).Where(n => n != null).Select(n => Purge(s, n, recurse == true)).FirstOrDefault(e => e != null) ?? Store.Json(new { nodeIds = ids });
            });

            g.MapPut("nodes/{parent}/children/{child}", (string parent, string child) => Found(s, child, n =>
            {
                var folder = s.Live(parent);
                if (folder?.kind != "FOLDER" || parent == child || s.Descendants(child).Contains(folder))
                    return Store.Error(400, "INVALID_PARENT", "Not a folder that can hold this node: " + parent);
                if (s.Clash(new[] { parent }, n.name, n.id) is Node other)
                    return Taken(n.name, other.id);
                if (!n.parents.Contains(parent))
                    n.parents.Add(parent);
                return Changed(s, n);
            }));
            g.MapDelete("nodes/{parent}/children/{child}", (string parent, string child) =>
                Found(s, child, n => n.parents.Remove(parent) ? Changed(s, n) : NotFound("Not a child of " + parent)));

            g.MapGet("nodes/{id}/properties/{owner}", (string id, string owner) => Found(s, id, n =>
            {
                var data = n.properties.TryGetValue(owner, out var p) ? p : new Dictionary<string, string>();
                return Store.Json(new { count = data.Count, data });
            }));
            g.MapGet("nodes/{id}/properties/{owner}/{key}", (string id, string owner, string key) => Found(s, id, n =>
                n.properties.TryGetValue(owner, out var p) && p.TryGetValue(key, out var value) ? Store.Json(new { key, value }) : NotFound("No property " + key)));
            g.MapPut("nodes/{id}/properties/{owner}/{key}", async (string id, string owner, string key, HttpRequest r) =>
            {
                var value = Store.Str((await Store.ReadJson(r.Body))?["value"]);
                return Found(s, id, n =>
                {
                    if (value == null)
                        return Bad("value is required");
                    if (!n.properties.ContainsKey(owner))
                        n.properties[owner] = new Dictionary<string, string>();
                    n.properties[owner][key] = value;
                    return Changed(s, n, Store.Json(new { key, value }));
                });
            });
            g.MapDelete("nodes/{id}/properties/{owner}/{key}", (string id, string owner, string key) => Found(s, id, n =>
                n.properties.TryGetValue(owner, out var p) && p.Remove(key) ? Changed(s, n, Store.Json(new { })) : NotFound("No property " + key)));

            g.MapPut("trash/{id}", (string id, bool? recurse) => Found(s, id, n =>
            {
                if (n.isRoot)
                    return Bad("The root cannot be trashed");
                foreach (var d in (recurse == true ? s.Descendants(id) : new List<Node>()).Where(d => d.status == "AVAILABLE").Prepend(n))
                {
                    (d.status, d.exclusivelyTrashed, d.recursivelyTrashed) = ("TRASH", d == n, d != n);
                    s.Touch(d);
                }
                return Changed(s, n);
            }));
            g.MapPost("trash/{id}/restore", (string id) => Found(s, id, n =>
            {
                if (n.status == "TRASH" && s.Clash(n.parents, n.name, n.id) is Node other)
                    return Taken(n.name, other.id);
                foreach (var d in s.Descendants(id).Where(d => d.recursivelyTrashed).Append(n))
                {
                    (d.status, d.exclusivelyTrashed, d.recursivelyTrashed) = ("AVAILABLE", false, false);
                    s.Touch(d);
                }
                return Changed(s, n);
            }));

            g.MapPost("nodes", async (HttpRequest r, string suppress, string localId) =>
            {
                var upload = await Upload.Read(r, s, false);
                try
                {
                    var meta = upload.Metadata;
                    var (kind, name) = (Store.Str(meta?["kind"]), Store.Str(meta?["name"]));
                    if (string.IsNullOrEmpty(name) || (kind != "FILE" && kind != "FOLDER") || (kind == "FILE") != (upload.File != null))
                        return Bad("metadata needs a name and kind FILE (with a file part) or FOLDER");
                    lock (s)
                    {
                        var parents = (meta["parents"] as JsonArray)?.Select(Store.Str).Where(p => p != null).ToList() ?? new List<string>();
                        if (parents.Count == 0)
                            parents.Add(s.State.nodes.Values.First(n => n.isRoot).id);
                        if (parents.FirstOrDefault(p => s.Live(p)?.kind != "FOLDER") is string missing)
                            return Store.Error(400, "INVALID_PARENT", "Not a folder: " + missing);
                        if (s.Clash(parents, name) is Node other)
                            return Taken(name, other.id);
                        if (kind == "FILE" && suppress != "deduplication" && s.Files.FirstOrDefault(f => f.status == "AVAILABLE" && f.contentProperties.md5 == upload.Md5) is Node same)
                            return Store.Error(409, "CONTENT_ALREADY_EXISTS", "A file with the same content already exists", same.id);
                        if (kind == "FILE" && s.Used + upload.Size > s.Quota)
                            return Store.Error(403, "FORBIDDEN", OverQuota);
                        var node = s.Add(new Node
                        {
                            name = name, kind = kind, parents = parents, localId = localId, createdBy = Store.Str(meta["createdBy"]),
                            description = Store.Str(meta["description"]), properties = Props(meta["properties"]) ?? new Dictionary<string, Dictionary<string, string>>(),
                            contentProperties = kind == "FILE" ? Content(name, upload) : null
                        });
                        if (kind == "FILE")
                            File.Move(upload.File, s.ContentPath(node.id), true);
                        s.Save();
                        return Store.Json(node, 201);
                    }
                }
                finally { upload.Discard(); }
            });
            g.MapPut("nodes/{id}/content", async (string id, HttpRequest r) =>
            {
                var upload = await Upload.Read(r, s, true);
                try
                {
                    return Found(s, id, n =>
                    {
                        if (n.kind != "FILE" || upload.File == null)
                            return Bad("Content goes to a file node, in a file part or as the body");
                        if (s.Used - n.contentProperties.size + upload.Size > s.Quota)
                            return Store.Error(403, "FORBIDDEN", OverQuota);
                        var version = n.contentProperties.version;
                        n.contentProperties = Content(n.name, upload);
                        n.contentProperties.version = version + 1;
                        File.Move(upload.File, s.ContentPath(n.id), true);
                        return Changed(s, n);
                    });
                }
                finally { upload.Discard(); }
            });
            g.MapGet("nodes/{id}/content", (string id, bool? download) => Found(s, id, n => n.kind != "FILE"
                ? Bad("Not a file: " + id)
                : Results.File(s.ContentPath(id), n.contentProperties.contentType, download == true ? n.name : null, enableRangeProcessing: true)));
        }

        private static IResult Bad(string message) => Store.Error(400, "INVALID_INPUT", message);

        private static IResult Taken(string name, string id) => Store.Error(409, "NAME_ALREADY_EXISTS", $"Node with the name {name} already exists", id);

        private static IResult NotFound(string message) => Store.Error(404, "NOT_FOUND", message);

        private static Dictionary<string, Dictionary<string, string>> Props(JsonNode o) =>
            (o as JsonObject)?.ToDictionary(p => p.Key, p => (p.Value as JsonObject)?.ToDictionary(v => v.Key, v => Store.Str(v.Value)) ?? new Dictionary<string, string>());

        /// <summary>Runs the action on the node under the store's lock, or answers 404.</summary>
        private static IResult Found(Store s, string id, Func<Node, IResult> action)
        {
            lock (s)
                return s.Live(id) is Node n ? action(n) : NotFound("Node not found: " + id);
        }

        private static IResult Changed(Store s, Node n, IResult result = null)
        {
            s.Touch(n);
            s.Save();
            return result ?? Store.Json(n);
        }

        /// <summary>Purges a node (and its subtree when recurse); null when done.</summary>
        private static IResult Purge(Store s, Node n, bool recurse)
        {
            var below = s.Descendants(n.id);
            if (n.isRoot || (below.Count > 0 && !recurse))
                return Bad(n.isRoot ? "The root cannot be purged" : "Folder is not empty; purge with recurse=true");
            foreach (var d in below.Append(n))
            {
                d.status = "PURGED";
                File.Delete(s.ContentPath(d.id));
                s.Touch(d);
            }
            s.Save();
            return null;
        }

        private static ContentProperties Content(string name, Upload upload) => new ContentProperties
        {
            contentType = new FileExtensionContentTypeProvider().TryGetContentType(name, out var type) ? type : "application/octet-stream",
            extension = Path.GetExtension(name).TrimStart('.'), md5 = upload.Md5, size = upload.Size, version = 1
        };

        /// <summary>One page of the nodes that pass the filters (status as given there, else <paramref name="status"/>): limit (default 200), startToken, nextToken while more remain.</summary>
        private static IResult Page(IEnumerable<Node> nodes, HttpRequest r, string status)
        {
            string filters = r.Query["filters"];
            var filter = Filter(filters);
            if (filter == null)
                return Store.Error(400, "INVALID_FILTER", "Filter not understood: " + filters);
            var all = nodes.Where(n => filter(n) && (filters?.Contains("status:") == true || n.status == status)).ToList();
            long.TryParse(r.Query["limit"], out var limit);
            var start = 0L;
            if (!string.IsNullOrEmpty(r.Query["startToken"]) && !long.TryParse(r.Query["startToken"], out start))
                return Store.Error(400, "INVALID_TOKEN", "startToken not understood");
            var page = all.Skip((int)start).Take(limit > 0 ? (int)limit : 200).ToList();
            return Store.Json(new { count = all.Count, nextToken = start + page.Count < all.Count ? (start + page.Count).ToString() : null, data = page });
        }

        /// <summary>Filters as "field:value [AND field:value ...]" over isRoot, kind, parents, name, status; null when not understood.</summary>
        private static Func<Node, bool> Filter(string filters)
        {
            var tests = new List<Func<Node, bool>>();
            foreach (var clause in Regex.Split(filters ?? "", @"\s+AND\s+", RegexOptions.IgnoreCase).Where(c => c.Trim() != ""))
            {
                var colon = clause.IndexOf(':');
                var field = colon < 0 ? "" : clause.Substring(0, colon).Trim();
                var value = colon < 0 ? "" : Regex.Replace(clause.Substring(colon + 1).Trim().Trim('"'), @"\\(.)", "$1");
                Func<Node, bool> test = field switch
                {
                    "isRoot" => n => n.isRoot.ToString().Equals(value, StringComparison.OrdinalIgnoreCase),
                    "kind" => n => n.kind == value,
                    "parents" => n => n.parents.Contains(value),
                    "name" => n => string.Equals(n.name, value, StringComparison.OrdinalIgnoreCase),
                    "status" => n => n.status == value,
                    _ => null
                };
                if (test == null)
                    return null;
                tests.Add(test);
            }
            return n => tests.All(t => t(n));
        }

        private static object Usage(Store s)
        {
            var usage = new Dictionary<string, object> { ["lastCalculated"] = DateTime.UtcNow };
            foreach (var category in new[] { "doc", "photo", "video", "other" })
            {
                var files = s.Files.Where(f => Category(f.contentProperties.contentType) == category).ToList();
                var count = new { bytes = files.Sum(f => f.contentProperties.size), count = (long)files.Count };
                usage[category] = new { billable = count, total = count };
            }
            return usage;
        }

        private static string Category(string type) =>
            type.StartsWith("image/") ? "photo"
            : type.StartsWith("video/") ? "video"
            : type.StartsWith("text/") || Regex.IsMatch(type, "pdf|msword|rtf|vnd\\.ms-|officedocument|opendocument") ? "doc"
            : "other";

        /// <summary>A request body: "metadata" JSON and a file part (multipart), else JSON metadata or (fileBody) the raw bytes.</summary>
        private sealed class Upload
        {
            public JsonNode Metadata;
            public string File, Md5;
            public long Size;

            public static async Task<Upload> Read(HttpRequest r, Store s, bool fileBody)
            {
                var upload = new Upload();
                if (!r.HasFormContentType || !r.ContentType.Contains("multipart/"))
                {
                    if (fileBody)
                        await upload.Keep(r.Body, s);
                    else
                        upload.Metadata = await Store.ReadJson(r.Body);
                    return upload;
                }
                var reader = new MultipartReader(HeaderUtilities.RemoveQuotes(MediaTypeHeaderValue.Parse(r.ContentType).Boundary).Value, r.Body);
                for (var section = await reader.ReadNextSectionAsync(); section != null; section = await reader.ReadNextSectionAsync())
                {
                    if (section.GetContentDispositionHeader()?.Name.Value?.Trim('"') == "metadata")
                        upload.Metadata = await Store.ReadJson(section.Body);
                    else if (upload.File == null)
                        await upload.Keep(section.Body, s);
                }
                return upload;
            }

            private async Task Keep(Stream body, Store s)
            {
                File = Path.Combine(s.Dir, "content", "upload-" + Guid.NewGuid().ToString("N"));
                using var md5 = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
                var buffer = new byte[81920];
                await using (var file = System.IO.File.Create(File))
                    for (int read; (read = await body.ReadAsync(buffer)) > 0; Size += read)
                    {
                        md5.AppendData(buffer, 0, read);
                        await file.WriteAsync(buffer.AsMemory(0, read));
                    }
                Md5 = Convert.ToHexString(md5.GetHashAndReset()).ToLowerInvariant();
            }

            public void Discard()
            {
                if (File != null)
                    System.IO.File.Delete(File);
            }
        }
    }
}
