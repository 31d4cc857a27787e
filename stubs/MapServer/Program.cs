// Replacement of the map and portal REST server for local runs: start-up, request parameters, dispatch and answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace MapServer
{
    /// <summary>Binary answer (export images, thumbnails, attachments).</summary>
    public sealed record Blob(byte[] Data, string ContentType);

    /// <summary>One request: its parameters (query string and form), path segments and the signed-in user.</summary>
    public sealed class Req
    {
        public Dictionary<string, string> P { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string[] Segs { get; private set; }
        public string Base { get; private set; }
        public string Prefix { get; set; }
        public IFormFile File { get; private set; }
        public JsonObject User { get; set; }
        public string Token { get; private set; }

        public string this[string key] => P.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

        public bool Flag(string key, bool fallback) => this[key] is string v ? v.Equals("true", StringComparison.OrdinalIgnoreCase) : fallback;

        public static async Task<Req> ReadAsync(HttpContext ctx)
        {
            var r = new Req
            {
                Segs = ctx.Request.Path.Value.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray(),
                Base = $"{ctx.Request.Scheme}://{ctx.Request.Host}"
            };
            foreach (var q in ctx.Request.Query) r.P[q.Key] = q.Value.ToString();
            if (ctx.Request.HasFormContentType)
            {
                var form = await ctx.Request.ReadFormAsync();
                foreach (var kv in form) r.P[kv.Key] = kv.Value.ToString();
                r.File = form.Files.FirstOrDefault();
            }
            var header = ctx.Request.Headers["X-Esri-Authorization"].ToString();
            if (header.Length == 0) header = ctx.Request.Headers.Authorization.ToString();
            r.Token = r["token"] ?? (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : null);
            return r;
        }
    }

    public static class Program
    {
        private static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private static readonly JsonSerializerOptions Pretty = new JsonSerializerOptions(Plain) { WriteIndented = true };

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            var app = builder.Build();
            var store = new Store(Path.Combine(AppContext.BaseDirectory, "seed.json"));
            app.Map("{**path}", ctx => HandleAsync(ctx, store));
            app.Run();
        }

        private static async Task HandleAsync(HttpContext ctx, Store store)
        {
            var req = await Req.ReadAsync(ctx);
            object answer;
            // One lock over the store runs every request one at a time here, unlike the real
            // server, which serves requests side by side.
            lock (store)
            {
                req.User = store.UserOfToken(req.Token);
                try { answer = Route(store, req); }
                catch (Exception e) { answer = Error(e is FormatException or JsonException ? 400 : 500, "Unable to complete operation.", e.Message); }
            }
            switch (answer)
            {
                case Blob blob:
                    ctx.Response.ContentType = blob.ContentType;
                    await ctx.Response.Body.WriteAsync(blob.Data);
                    break;
                case JsonNode node:
                    ctx.Response.ContentType = "application/json; charset=utf-8";
                    // Every answer is JSON here, indented only for f=pjson; the real server
                    // answers HTML when f is left out.
                    await ctx.Response.WriteAsync(node.ToJsonString(req["f"] == "pjson" ? Pretty : Plain));
                    break;
                default:
                    ctx.Response.StatusCode = StatusCodes.Status404NotFound;
                    break;
            }
        }

        /// <summary>Finds ".../sharing/rest/..." (portal) or ".../rest/[admin/]services/..." and ".../rest/info" (server) under any prefix, else the portal's pages under /portal.</summary>
        private static object Route(Store store, Req req)
        {
            var s = req.Segs;
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i].Equals("sharing", StringComparison.OrdinalIgnoreCase) && i + 1 < s.Length && s[i + 1].Equals("rest", StringComparison.OrdinalIgnoreCase))
                {
                    req.Prefix = "/" + string.Join("/", s.Take(i));
                    return Portal.Handle(store, req, s.Skip(i + 2).ToArray());
                }
                if (!s[i].Equals("rest", StringComparison.OrdinalIgnoreCase)) continue;
                var rest = s.Skip(i + 1).SkipWhile(x => x.Equals("admin", StringComparison.OrdinalIgnoreCase)).ToArray();
                if (rest.Length == 1 && rest[0].Equals("info", StringComparison.OrdinalIgnoreCase))
                    return new JsonObject
                    {
                        ["currentVersion"] = Store.CurrentVersion,
                        ["owningSystemUrl"] = req.Base + "/portal",
                        ["authInfo"] = new JsonObject { ["isTokenBasedSecurity"] = true, ["tokenServicesUrl"] = req.Base + "/portal/sharing/rest/generateToken" }
                    };
                if (rest.Length > 0 && rest[0].Equals("services", StringComparison.OrdinalIgnoreCase))
                    return Services.Handle(store, req, rest.Skip(1).ToArray());
            }
            return s.Length > 0 && s[0].Is("portal") ? Portal.Page(store, req, s.Skip(1).ToArray()) : null;
        }

        public static JsonObject Error(int code, string message, params string[] details) => new JsonObject
        {
            ["error"] = new JsonObject { ["code"] = code, ["message"] = message, ["details"] = new JsonArray(details.Select(d => (JsonNode)d).ToArray()) }
        };

        public static bool Is(this string value, string other) => string.Equals(value, other, StringComparison.OrdinalIgnoreCase);
    }
}
