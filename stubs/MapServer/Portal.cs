// Replacement of the map and portal REST server for local runs: the portal (.../sharing/rest): self, tokens, users, groups, content, search, sharing, createService; its home and item pages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MapServer
{
    public static class Portal
    {
        private static readonly string[] HiddenItemKeys = { "data", "groups" };

        public static object Handle(Store s, Req r, string[] p)
        {
            if (p.Length == 0) return new JsonObject { ["currentVersion"] = Store.CurrentVersion };
            var at = p.Length > 1 ? p[1] : null;
            switch (p[0].ToLowerInvariant())
            {
                case "info":
                    return new JsonObject
                    {
                        ["owningSystemUrl"] = r.Base + r.Prefix.TrimEnd('/'),
                        ["authInfo"] = new JsonObject { ["isTokenBasedSecurity"] = true, ["tokenServicesUrl"] = $"{r.Base}{r.Prefix.TrimEnd('/')}/sharing/rest/generateToken" }
                    };
                case "generatetoken":
                    return GenerateToken(s, r);
                case "portals" when p.Length == 3 && p[2].Is("isServiceNameAvailable"):
                    return new JsonObject { ["available"] = r["name"] != null && s.FindService(r["name"]) == null };
                case "portals" when p.Length == 2 && (p[1].Is("self") || p[1] == Store.Str(s.Org, "id")):
                    return Self(s, r);
                case "community" when at.Is("self"):
                    return r.User == null ? Program.Error(499, "Token Required") : UserJson(s, r.User);
                case "community" when at.Is("users") && p.Length == 3:
                    return s.FindUser(p[2]) is JsonObject u ? UserJson(s, u) : Program.Error(400, "User not found");
                case "community" when at.Is("users") && p.Length > 3 && p[3].Is("info"):
                case "content" when p.Length > 3 && p[1].Is("items") && p[3].Is("info"):
                    return new Blob(Store.Png(200, 133, true), "image/png");
                case "community" when at.Is("groups"):
                    if (p.Length == 3) return s.FindGroup(p[2]) is JsonObject g ? Store.Public(g, "users") : Program.Error(400, "Group not found");
                    return Search(r, Store.Objects(s.Root["groups"]).Where(g => Visible(s, r, g)), g => Store.Public(g, "users"), (g, f, v) => Matches(g, f, v));
                case "search":
                    return Search(r, Store.Objects(s.Items).Where(i => Visible(s, r, i)), i => ItemJson(r, i),
                        (i, f, v) => f.Is("group") ? (i["groups"] as JsonArray)?.Any(g => v.Contains(g.ToString())) == true : Matches(i, f, v));
                case "content" when at.Is("items") && p.Length >= 3:
                    return Item(s, r, s.FindItem(p[2]), p.Skip(3).ToArray());
                case "content" when at.Is("users") && p.Length >= 3:
                    return UserContent(s, r, p[2], p.Skip(3).ToArray());
            }
            return Program.Error(400, "Invalid URL", string.Join("/", p));
        }

        /// <summary>
        /// The portal's web pages, plain HTML: home (the portal's URL, home/, home/index.html) and an item's page (home/item.html?id=), which
        /// like the real one answers for any id and tells in its text whether the item is there for the caller.
        /// </summary>
        public static object Page(Store s, Req r, string[] p)
        {
            string title;
            if (p.Length == 0 || p[0].Is("home") && (p.Length == 1 || p.Length == 2 && p[1].Is("index.html"))) title = Store.Str(s.Org, "portalName");
            else if (p.Length == 2 && p[0].Is("home") && p[1].Is("item.html"))
                title = s.FindItem(r["id"] ?? "") is JsonObject item && Visible(s, r, item) ? Store.Str(item, "title") : "Item does not exist or is inaccessible.";
            else return null;
            title = System.Net.WebUtility.HtmlEncode(title);
            return new Blob(System.Text.Encoding.UTF8.GetBytes($"<!DOCTYPE html><html><head><title>{title}</title></head><body><h1>{title}</h1></body></html>"), "text/html; charset=utf-8");
        }

        private static object GenerateToken(Store s, Req r)
        {
            var user = s.FindUser(r["username"]);
            if (user == null || Store.Str(user, "password") != r["password"])
                return Program.Error(400, "Unable to generate token.", "Invalid username or password.");
            var minutes = int.TryParse(r["expiration"], out var m) && m > 0 ? m : 60;
            var token = s.IssueToken(user, minutes);
            return new JsonObject { ["token"] = token, ["expires"] = s.Expiry(token), ["ssl"] = false };
        }

        private static JsonObject Self(Store s, Req r)
        {
            var self = Store.Public(s.Org);
            var server = r.Base + "/server/rest/services/";
            self["portalHostname"] = new Uri(r.Base).Authority + r.Prefix.TrimEnd('/');
            self["helperServices"] = new JsonObject
            {
                ["geocode"] = new JsonArray(s.ServiceMap.Where(kv => kv.Value["servers"].AsArray().Any(x => x.ToString() == "GeocodeServer"))
                    .Select(kv => (JsonNode)new JsonObject { ["url"] = server + kv.Key + "/GeocodeServer", ["name"] = kv.Key }).ToArray())
            };
            if (r.User != null) self["user"] = UserJson(s, r.User);
            return self;
        }

        private static JsonObject UserJson(Store s, JsonObject user)
        {
            var json = Store.Public(user, "password");
            var name = Store.Str(user, "username");
            json["orgId"] = Store.Str(s.Org, "id");
            json["groups"] = new JsonArray(Store.Objects(s.Root["groups"]).Where(g => Member(g, name)).Select(g => (JsonNode)Store.Public(g, "users")).ToArray());
            return json;
        }

        private static bool Member(JsonObject group, string user) =>
            Store.Str(group, "owner").Is(user) || (group["users"] as JsonArray)?.Any(u => u.ToString().Is(user)) == true;

        /// <summary>What the caller may see: public things, and the org's things for a signed-in user, and their own.</summary>
        private static bool Visible(Store s, Req r, JsonObject o)
        {
            var access = Store.Str(o, "access");
            var name = Store.Str(r.User, "username");
            return access.Is("public") || name != null && (access.Is("org") || Member(o, name)
                || (o["groups"] as JsonArray)?.Any(g => s.FindGroup(g.ToString()) is JsonObject group && Member(group, name)) == true);
        }

        private static JsonObject ItemJson(Req r, JsonObject item)
        {
            var json = Store.Public(item, HiddenItemKeys);
            if (Store.Str(item, "url") is string url && url.StartsWith("/")) json["url"] = r.Base + url;
            return json;
        }

        /// <summary>
        /// Search with the query language of the portal, in part: field:value and field:(values joined by OR) terms must all hold
        /// (a term that starts with NOT is not evaluated), other words must occur in title, tags, snippet, description or type.
        /// </summary>
        private static JsonObject Search(Req r, IEnumerable<JsonObject> all, Func<JsonObject, JsonObject> toJson, Func<JsonObject, string, List<string>, bool> match)
        {
            var q = r["q"] ?? "";
            var terms = Regex.Matches(q, @"(\w+)\s*:\s*(\((?>[^()]+|\((?<d>)|\)(?<-d>))*(?(d)(?!))\)|""[^""]*""|[^\s()]+)");
            var rest = Regex.Replace(q, terms.Count > 0 ? string.Join("|", terms.Select(t => Regex.Escape(t.Value))) : "$^", " ");
            var hits = all.Where(o => terms.All(t =>
            {
                var value = t.Groups[2].Value.Trim('(', ')', ' ');
                if (value.StartsWith("NOT", StringComparison.Ordinal)) return true;
                var values = Regex.Matches(value, @"(?<!NOT\s+)(?:""([^""]*)""|([^\s""()+]+))")
                    .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).Where(v => v != "OR" && v != "AND" && v != "NOT").ToList();
                return values.Count == 0 || match(o, t.Groups[1].Value, values);
            }) && Regex.Matches(rest, @"[^\s()""]+").Select(m => m.Value).Where(w => w != "AND" && w != "OR").All(w =>
                new[] { "title", "tags", "snippet", "description", "type" }.Any(f => o[f]?.ToJsonString().Contains(w, StringComparison.OrdinalIgnoreCase) == true))).ToList();
            var field = r["sortField"];
            if (field != null)
            {
                hits = hits.OrderBy(o => o[field]?.ToString(), StringComparer.OrdinalIgnoreCase).ToList();
                if (r["sortOrder"].Is("desc")) hits.Reverse();
            }
            var start = int.TryParse(r["start"], out var st) && st > 0 ? st : 1;
            var num = int.TryParse(r["num"], out var n) && n >= 0 ? Math.Min(n, 100) : 10;
            var page = hits.Skip(start - 1).Take(num).Select(o => (JsonNode)toJson(o)).ToArray();
            return new JsonObject
            {
                ["query"] = q, ["total"] = hits.Count, ["start"] = start, ["num"] = num,
                ["nextStart"] = start - 1 + num < hits.Count ? start + num : -1, ["results"] = new JsonArray(page)
            };
        }

        private static bool Matches(JsonObject o, string field, List<string> values)
        {
            var key = field.Is("orgid") ? "orgId" : o.Select(kv => kv.Key).FirstOrDefault(k => k.Is(field));
            if (key == null) return false;
            var node = o[key];
            var have = node is JsonArray a ? a.Select(x => x?.ToString()) : new[] { node?.ToString() };
            var words = new[] { "title", "tags", "snippet", "description" }.Contains(key);
            return have.Any(h => values.Any(v => v.Is(h) || words && h?.Contains(v, StringComparison.OrdinalIgnoreCase) == true));
        }

        private static object Item(Store s, Req r, JsonObject item, string[] p)
        {
            if (item == null || !Visible(s, r, item)) return Program.Error(400, "Item does not exist or is inaccessible.");
            if (p.Length == 0) return ItemJson(r, item);
            if (p[0].Is("data")) return item["data"]?.DeepClone() ?? new JsonObject();
            if (r.User == null) return Program.Error(499, "Token Required");
            return ItemOperation(s, r, item, p[0]);
        }

        /// <summary>content/users/{user}[/{folderId}][/createFolder|createService|items/{id}/{operation}]; the token must be the user's.</summary>
        private static object UserContent(Store s, Req r, string userName, string[] p)
        {
            var user = s.FindUser(userName);
            if (user == null) return Program.Error(400, "User not found");
            if (r.User != user) return Program.Error(r.User == null ? 499 : 403, r.User == null ? "Token Required" : "You do not have permissions to access this resource or perform this operation.");
            var folders = s.Root["folders"].AsArray();
            var folder = p.Length > 0 ? Store.Objects(folders).FirstOrDefault(f => Store.Str(f, "id") == p[0] && Store.Str(f, "username").Is(userName)) : null;
            if (folder != null) p = p.Skip(1).ToArray();
            var folderId = Store.Str(folder, "id");
            if (p.Length == 0)
            {
                var items = Store.Objects(s.Items).Where(i => Store.Str(i, "owner").Is(userName) && Store.Str(i, "ownerFolder") == folderId).Select(i => (JsonNode)ItemJson(r, i)).ToArray();
                return new JsonObject
                {
                    ["username"] = userName, ["total"] = items.Length, ["start"] = 1, ["num"] = items.Length, ["nextStart"] = -1,
                    ["currentFolder"] = folder == null ? null : Store.Public(folder),
                    ["items"] = new JsonArray(items),
                    ["folders"] = folder != null ? new JsonArray() : new JsonArray(Store.Objects(folders).Where(f => Store.Str(f, "username").Is(userName)).Select(f => (JsonNode)Store.Public(f)).ToArray())
                };
            }
            if (p[0].Is("createFolder"))
            {
                var title = r["title"];
                if (string.IsNullOrWhiteSpace(title) || Store.Objects(folders).Any(f => Store.Str(f, "username").Is(userName) && Store.Str(f, "title").Is(title)))
                    return Program.Error(400, "Unable to create folder.", "Folder title is empty or already used.");
                var created = new JsonObject { ["username"] = userName, ["id"] = Store.NewId(), ["title"] = title, ["created"] = Store.Now() };
                folders.Add(created);
                return new JsonObject { ["success"] = true, ["folder"] = created.DeepClone() };
            }
            if (p[0].Is("createService")) return CreateService(s, r, userName, folderId);
            if (p.Length == 3 && p[0].Is("items"))
            {
                var item = s.FindItem(p[1]);
                return item == null || !Store.Str(item, "owner").Is(userName) ? Program.Error(400, "Item does not exist or is inaccessible.") : ItemOperation(s, r, item, p[2]);
            }
            return Program.Error(400, "Invalid URL");
        }

        /// <summary>share, unshare, delete, move and update of an item.</summary>
        private static object ItemOperation(Store s, Req r, JsonObject item, string operation)
        {
            var id = Store.Str(item, "id");
            var owner = Store.Str(item, "owner");
            var isOwner = Store.Str(r.User, "username").Is(owner);
            var groups = item["groups"] as JsonArray ?? (JsonArray)(item["groups"] = new JsonArray());
            var asked = (r["groups"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            switch (operation.ToLowerInvariant())
            {
                // Unlike the portal, which lets only an item's owner or an administrator share it,
                // this stub lets any signed-in caller who can see the item add it to groups that
                // caller belongs to. Only the owner may change access.
                case "share":
                    var notShared = asked.Where(g => s.FindGroup(g) is not JsonObject group || !Member(group, Store.Str(r.User, "username"))).ToList();
                    foreach (var g in asked.Except(notShared).Where(g => groups.All(x => x.ToString() != g))) groups.Add(g);
                    if (isOwner && (r["everyone"] != null || r["org"] != null))
                        item["access"] = r.Flag("everyone", false) ? "public" : r.Flag("org", false) ? "org" : groups.Count > 0 ? "shared" : "private";
                    else if (Store.Str(item, "access").Is("private") && groups.Count > 0) item["access"] = "shared";
                    return new JsonObject { ["notSharedWith"] = new JsonArray(notShared.Select(g => (JsonNode)g).ToArray()), ["itemId"] = id };
                // Unlike the portal, this stub lets any caller who reaches it remove the item from
                // any of the named groups. It always reports an empty notUnsharedFrom.
                case "unshare":
                    foreach (var g in groups.Where(x => asked.Contains(x.ToString())).ToList()) groups.Remove(g);
                    if (Store.Str(item, "access").Is("shared") && groups.Count == 0) item["access"] = "private";
                    return new JsonObject { ["notUnsharedFrom"] = new JsonArray(), ["itemId"] = id };
            }
            if (!isOwner) return Program.Error(403, "You do not have permissions to access this resource or perform this operation.");
            switch (operation.ToLowerInvariant())
            {
                case "delete":
                    s.Items.Remove(item);
                    if ((item["typeKeywords"] as JsonArray)?.Any(k => k.ToString() == "Hosted Service") == true && Store.Str(item, "serviceName") is string name)
                        s.ServiceMap.Remove(s.ServiceMap.First(kv => kv.Key.Is(name)).Key);
                    return new JsonObject { ["success"] = true, ["itemId"] = id };
                case "move":
                    var target = r["folder"];
                    if (target == "/" || target == null) item.Remove("ownerFolder");
                    else if (Store.Objects(s.Root["folders"]).Any(f => Store.Str(f, "id") == target && Store.Str(f, "username").Is(owner))) item["ownerFolder"] = target;
                    else return Program.Error(400, "Folder not found for - " + target);
                    return new JsonObject { ["success"] = true, ["itemId"] = id, ["owner"] = owner, ["folder"] = Store.Str(item, "ownerFolder") };
                case "update":
                    foreach (var key in new[] { "title", "snippet", "description", "url", "accessInformation", "licenseInfo" }.Where(k => r.P.ContainsKey(k))) item[key] = r.P[key];
                    foreach (var key in new[] { "tags", "typeKeywords" }.Where(k => r.P.ContainsKey(k)))
                        item[key] = new JsonArray(r.P[key].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(t => (JsonNode)t).ToArray());
                    if (r["text"] != null) item["data"] = JsonNode.Parse(r["text"]);
                    item["modified"] = Store.Now();
                    return new JsonObject { ["success"] = true, ["id"] = id };
            }
            return Program.Error(400, "Invalid URL");
        }

        /// <summary>Creates an empty hosted feature service (layers come with addToDefinition) and its item.</summary>
        private static object CreateService(Store s, Req r, string userName, string folderId)
        {
            var parameters = Store.Whole(JsonNode.Parse(r["createParameters"] ?? "{}")).AsObject();
            var name = Store.Str(parameters, "name");
            if (string.IsNullOrWhiteSpace(name) || !Regex.IsMatch(name, @"^\w+$"))
                return Program.Error(400, "Unable to create service.", "Invalid service name: " + name);
            if (s.FindService(name) != null)
                return Program.Error(409, $"Service name '{name}' already exists for '{Store.Str(s.Org, "id")}'");
            var itemId = Store.NewId();
            var service = Store.Public(parameters, "name");
            service["servers"] = new JsonArray("FeatureServer");
            service["layers"] = new JsonArray();
            s.ServiceMap[name] = service;
            var path = $"/server/rest/services/{name}/FeatureServer";
            var tags = r["tags"] ?? string.Join(",", (parameters["tags"] as JsonArray ?? new JsonArray()).Select(t => t.ToString()));
            var item = new JsonObject
            {
                ["id"] = itemId, ["owner"] = userName, ["orgId"] = Store.Str(s.Org, "id"), ["title"] = name, ["type"] = "Feature Service",
                ["typeKeywords"] = new JsonArray("ArcGIS Server", "Data", "Feature Access", "Feature Service", "Service", "Hosted Service"),
                ["description"] = Store.Str(parameters, "description"), ["snippet"] = Store.Str(parameters, "serviceDescription"),
                ["tags"] = new JsonArray(tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(t => (JsonNode)t).ToArray()),
                ["url"] = path, ["access"] = "private", ["created"] = Store.Now(), ["modified"] = Store.Now(), ["serviceName"] = name
            };
            if (folderId != null || r["folder"] != null) item["ownerFolder"] = folderId ?? r["folder"];
            s.Items.Add(item);
            return new JsonObject
            {
                ["encodedServiceURL"] = r.Base + path, ["itemId"] = itemId, ["name"] = name, ["serviceItemId"] = itemId,
                ["serviceurl"] = r.Base + path, ["size"] = -1, ["success"] = true, ["type"] = "Feature Service", ["isView"] = false
            };
        }
    }
}
