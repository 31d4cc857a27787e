// Replacement of the map and portal REST server for local runs: the services (.../rest/services/{name}/FeatureServer|MapServer|ImageServer|GeocodeServer|VersionManagementServer).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace MapServer
{
    public static class Services
    {
        private static readonly string[] HiddenLayerKeys = { "features", "attachments", "nextObjectId" };

        public static object Handle(Store s, Req r, string[] p)
        {
            if (p.Length == 0)
                return new JsonObject
                {
                    ["currentVersion"] = Store.CurrentVersion, ["folders"] = new JsonArray(),
                    ["services"] = new JsonArray(s.ServiceMap.SelectMany(kv => kv.Value["servers"].AsArray()
                        .Select(t => (JsonNode)new JsonObject { ["name"] = kv.Key, ["type"] = t.ToString() })).ToArray())
                };
            var k = Array.FindIndex(p, x => x.EndsWith("Server", StringComparison.OrdinalIgnoreCase));
            var service = k > 0 ? s.FindService(string.Join("/", p.Take(k))) : null;
            var kind = k > 0 ? p[k] : null;
            if (service == null || service["servers"].AsArray().All(x => !x.ToString().Is(kind)))
                return Program.Error(404, "Service not found", string.Join("/", p));
            var rest = p.Skip(k + 1).ToArray();
            var op = rest.FirstOrDefault()?.ToLowerInvariant();
            switch (kind.ToLowerInvariant())
            {
                case "geocodeserver": return Geocode(service, r, op);
                case "imageserver": return Image(service, r, op);
                case "versionmanagementserver": return Versions(s, r, service, rest);
            }
            if (op == null) return ServiceInfo(s, r, service, kind);
            switch (op)
            {
                case "layers":
                    return new JsonObject
                    {
                        ["layers"] = new JsonArray(Store.Objects(service["layers"]).Select(l => (JsonNode)LayerInfo(s, service, l)).ToArray()),
                        ["tables"] = new JsonArray(Store.Objects(service["tables"]).Select(l => (JsonNode)LayerInfo(s, service, l)).ToArray())
                    };
                case "applyedits" when kind.Is("FeatureServer"):
                    var version = Version(s, service, r, out var error);
                    if (error != null) return error;
                    return new JsonArray(Store.Objects(JsonNode.Parse(r["edits"] ?? "[]")).Select(e =>
                    {
                        var layer = FindLayer(s, service, Store.Str(e, "id"));
                        if (layer == null) return (JsonNode)Program.Error(400, "Invalid layer id " + Store.Str(e, "id"));
                        var result = ApplyEdits(s, r, service, layer, version, e["adds"]?.ToJsonString(), e["updates"]?.ToJsonString(), e["deletes"]?.ToJsonString());
                        result["id"] = e["id"]?.DeepClone();
                        return result;
                    }).ToArray());
                case "addtodefinition" when kind.Is("FeatureServer"):
                    return AddToDefinition(s, service, JsonNode.Parse(r["addToDefinition"] ?? "{}"));
                case "export" when kind.Is("MapServer"):
                    return Export(service, r);
                case "identify" when kind.Is("MapServer"):
                    return Identify(s, service, r);
            }
            var lyr = FindLayer(s, service, rest[0]);
            if (lyr == null) return Program.Error(400, "Invalid URL", string.Join("/", p));
            return Layer(s, r, service, lyr, kind.Is("FeatureServer"), rest.Skip(1).ToArray());
        }

        private static JsonObject FindLayer(Store s, JsonObject service, string id) =>
            s.Layers(service).FirstOrDefault(l => Store.Str(l, "id") == id);

        private static JsonObject ServiceInfo(Store s, Req r, JsonObject service, string kind)
        {
            var info = Store.Public(service, "servers", "layers", "tables", "addresses", "versions");
            var extent = Store.Extent(Store.Box(new JsonArray(s.Layers(service).Select(l => (JsonNode)Store.Extent(Box(s, service, l), null)).Where(e => e != null).ToArray())), service["spatialReference"]);
            info["currentVersion"] ??= Store.CurrentVersion;
            info["initialExtent"] ??= extent?.DeepClone();
            info["fullExtent"] ??= extent?.DeepClone();
            info["maxRecordCount"] ??= 2000;
            info["capabilities"] ??= kind.Is("MapServer") ? "Map,Query,Data" : "Create,Delete,Query,Update,Editing";
            info["supportedQueryFormats"] ??= "JSON";
            info["hasVersionedData"] = service["servers"].AsArray().Any(x => x.ToString() == "VersionManagementServer");
            if (kind.Is("MapServer"))
            {
                info["mapName"] ??= "Layers";
                info["singleFusedMapCache"] = false;
                info["supportedImageFormatTypes"] = "PNG32,PNG24,PNG";
                info["maxImageWidth"] = 4096;
                info["maxImageHeight"] = 4096;
            }
            else
            {
                info["supportsTrueCurve"] ??= true;
                info["supportedCurveTypes"] ??= new JsonArray("esriGeometryCircularArc", "esriGeometryEllipticArc", "esriGeometryBezier3Curve");
                info["allowGeometryUpdates"] ??= true;
            }
            info["layers"] = new JsonArray(Store.Objects(service["layers"]).Select(l => (JsonNode)LayerInfo(s, service, l)).ToArray());
            info["tables"] = new JsonArray(Store.Objects(service["tables"]).Select(l => (JsonNode)LayerInfo(s, service, l)).ToArray());
            return info;
        }

        private static double[] Box(Store s, JsonObject service, JsonObject layer) =>
            Store.Box(new JsonArray(s.Rows(service, layer, null).OfType<JsonObject>().Select(f => f["geometry"]?.DeepClone()).Where(g => g != null).ToArray()));

        /// <summary>What the layer was given (seed or addToDefinition) with the usual defaults and its current extent.</summary>
        private static JsonObject LayerInfo(Store s, JsonObject service, JsonObject layer)
        {
            var info = Store.Public(layer, HiddenLayerKeys);
            info["currentVersion"] ??= Store.CurrentVersion;
            info["type"] ??= layer["geometryType"] == null ? "Table" : "Feature Layer";
            info["displayField"] ??= Store.Str(layer, "objectIdField");
            info["maxRecordCount"] ??= service["maxRecordCount"]?.DeepClone() ?? 2000;
            info["capabilities"] ??= service["capabilities"]?.DeepClone() ?? "Create,Delete,Query,Update,Editing";
            info["hasAttachments"] ??= false;
            info["hasZ"] ??= false;
            info["hasM"] ??= false;
            info["supportsApplyEditsWithGlobalIds"] ??= false;
            info["supportedQueryFormats"] ??= "JSON";
            info["advancedQueryCapabilities"] ??= new JsonObject { ["supportsPagination"] = true, ["supportsOrderBy"] = true, ["supportsDistinct"] = false, ["supportsReturningQueryExtent"] = true };
            info["relationships"] ??= new JsonArray();
            info["types"] ??= new JsonArray();
            info["templates"] ??= new JsonArray();
            info["isDataVersioned"] = service["servers"].AsArray().Any(x => x.ToString() == "VersionManagementServer");
            info["isDataBranchVersioned"] = info["isDataVersioned"].DeepClone();
            if (layer["geometryType"] != null)
            {
                info["extent"] = Store.Extent(Box(s, service, layer), service["spatialReference"]) ?? service["initialExtent"]?.DeepClone();
                info["sourceSpatialReference"] ??= service["spatialReference"]?.DeepClone();
            }
            return info;
        }

        private static Ver Version(Store s, JsonObject service, Req r, out JsonObject error)
        {
            error = null;
            var name = r["gdbVersion"];
            if (name == null) return null;
            var v = s.FindVersion(service, name);
            if (v == null) error = Program.Error(400, "Version not found: " + name);
            return v;
        }

        private static object Layer(Store s, Req r, JsonObject service, JsonObject layer, bool editable, string[] p)
        {
            if (p.Length == 0) return LayerInfo(s, service, layer);
            var version = Version(s, service, r, out var error);
            if (error != null) return error;
            var op = p[0].ToLowerInvariant();
            if (op == "query") return Query(s, r, service, layer, version);
            // Related records are never looked up here, so the answer is always empty; the real
            // server returns the rows linked through the relationship.
            if (op == "queryrelatedrecords") return new JsonObject { ["relatedRecordGroups"] = new JsonArray() };
            if (!editable) return Program.Error(400, "Invalid URL");
            switch (op)
            {
                case "applyedits": return ApplyEdits(s, r, service, layer, version, r["adds"], r["updates"], r["deletes"]);
                case "addfeatures": return ApplyEdits(s, r, service, layer, version, r["features"], null, null);
                case "updatefeatures": return ApplyEdits(s, r, service, layer, version, null, r["features"], null);
                case "deletefeatures":
                    // Only objectIds or where pick the rows to delete here; the geometry filter
                    // that the real deleteFeatures also accepts is ignored.
                    var ids = r["objectIds"] ?? string.Join(",", s.Rows(service, layer, version).OfType<JsonObject>()
                        .Where(Where.Parse(r["where"] ?? "1=0", FieldNames(layer)) is var w ? f => w(f["attributes"].AsObject()) : null)
                        .Select(f => Store.Oid(f, Store.Str(layer, "objectIdField"))));
                    return ApplyEdits(s, r, service, layer, version, null, null, ids);
            }
            if (!long.TryParse(p[0], out var oid)) return Program.Error(400, "Invalid URL");
            return Attachments(s, r, service, layer, version, oid, p.Skip(1).ToArray());
        }

        private static List<string> FieldNames(JsonObject layer) => Store.Objects(layer["fields"]).Select(f => Store.Str(f, "name")).ToList();

        /// <summary>where, objectIds, geometry (envelope test), outFields, returnGeometry, returnIdsOnly, returnCountOnly, orderByFields, paging.</summary>
        private static JsonObject Query(Store s, Req r, JsonObject service, JsonObject layer, Ver version)
        {
            var oidField = Store.Str(layer, "objectIdField");
            var where = Where.Parse(r["where"] ?? "1=1", FieldNames(layer));
            var ids = r["objectIds"]?.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => long.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToHashSet();
            var box = Store.ParseBox(r["geometry"]);
            var distance = double.TryParse(r["distance"], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
            // Features are matched by envelope only here, and inSR, spatialRel, the distance
            // units, outSR and outStatistics are ignored; the real server tests the geometry
            // itself, projects to outSR and computes statistics.
            var hits = s.Rows(service, layer, version).OfType<JsonObject>()
                .Where(f => (ids == null || ids.Contains(Store.Oid(f, oidField))) && where(f["attributes"].AsObject())
                            && (box == null || Store.Intersects(box, Store.Box(f["geometry"]), distance))).ToList();
            if (r.Flag("returnIdsOnly", false))
                return new JsonObject { ["objectIdFieldName"] = oidField, ["objectIds"] = new JsonArray(hits.Select(f => (JsonNode)Store.Oid(f, oidField)).ToArray()) };
            if (r.Flag("returnCountOnly", false)) return new JsonObject { ["count"] = hits.Count };
            if (r["orderByFields"] is string order)
            {
                // Only the first field of orderByFields sorts here; the real server sorts by every
                // field listed, each in its own direction.
                var parts = order.Split(',')[0].Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                hits = hits.OrderBy(f => Store.Scalar(Store.Attr(f["attributes"].AsObject(), parts[0])) ?? "",
                    Comparer<object>.Create(Where.Compare)).ToList();
                if (parts.Length > 1 && parts[1].Is("DESC")) hits.Reverse();
            }
            var max = (int)(Store.Num(LayerInfo(s, service, layer)["maxRecordCount"]) ?? 2000);
            var offset = int.TryParse(r["resultOffset"], out var o) ? o : 0;
            var count = int.TryParse(r["resultRecordCount"], out var c) && c > 0 ? Math.Min(c, max) : max;
            var page = hits.Skip(offset).Take(count).ToList();
            var outFields = (r["outFields"] ?? oidField).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var fields = Store.Objects(layer["fields"]).Where(f => outFields.Contains("*") || outFields.Any(x => x.Is(Store.Str(f, "name")))).ToList();
            var geometry = r.Flag("returnGeometry", true) && layer["geometryType"] != null;
            var answer = new JsonObject
            {
                ["objectIdFieldName"] = oidField, ["globalIdFieldName"] = Store.Str(layer, "globalIdField") ?? "",
                ["geometryType"] = layer["geometryType"]?.DeepClone(), ["spatialReference"] = service["spatialReference"]?.DeepClone(),
                ["fields"] = new JsonArray(fields.Select(f => (JsonNode)f.DeepClone()).ToArray()),
                ["features"] = new JsonArray(page.Select(f =>
                {
                    var attributes = new JsonObject();
                    foreach (var field in fields)
                        attributes[Store.Str(field, "name")] = Store.Attr(f["attributes"].AsObject(), Store.Str(field, "name"))?.DeepClone();
                    var feature = new JsonObject { ["attributes"] = attributes };
                    if (geometry) feature["geometry"] = f["geometry"]?.DeepClone();
                    return (JsonNode)feature;
                }).ToArray())
            };
            if (offset + page.Count < hits.Count) answer["exceededTransferLimit"] = true;
            return answer;
        }

        private static JsonObject Failure(long? oid, int code, string description) => new JsonObject
        {
            ["objectId"] = oid, ["success"] = false, ["error"] = new JsonObject { ["code"] = code, ["description"] = description }
        };

        /// <summary>adds, updates and deletes on the rows of the version asked; unknown fields are dropped, edit tracking fields set.</summary>
        private static JsonObject ApplyEdits(Store s, Req r, JsonObject service, JsonObject layer, Ver version, string adds, string updates, string deletes)
        {
            // rollbackOnFailure is ignored here, so a missing row fails on its own and the other
            // edits stay; by default the real server undoes the whole call when one edit fails.
            var rows = s.Rows(service, layer, version);
            var layerId = (long)Store.Num(layer["id"]);
            var oidField = Store.Str(layer, "objectIdField");
            var gidField = Store.Str(layer, "globalIdField");
            var names = FieldNames(layer);
            var tracking = layer["editFieldsInfo"] as JsonObject;
            var user = Store.Str(r.User, "username") ?? "";
            JsonObject Find(long oid) => rows.OfType<JsonObject>().FirstOrDefault(f => Store.Oid(f, oidField) == oid);
            void Stamp(JsonObject attributes, bool created)
            {
                foreach (var (key, value) in new (string, JsonNode)[] { ("editDateField", Store.Now()), ("editorField", user), ("creationDateField", Store.Now()), ("creatorField", user) }.Take(created ? 4 : 2))
                    if (Store.Str(tracking, key) is string field) attributes[field] = value;
            }
            JsonObject Clean(JsonObject attributes) => new JsonObject((attributes ?? new JsonObject())
                .Where(kv => names.Any(n => n.Is(kv.Key)) && !kv.Key.Is(oidField) && !kv.Key.Is(gidField))
                .Select(kv => KeyValuePair.Create(names.First(n => n.Is(kv.Key)), kv.Value?.DeepClone())));

            var addResults = new JsonArray();
            foreach (var add in Store.Objects(adds == null ? null : JsonNode.Parse(adds)))
            {
                var oid = (long)(Store.Num(layer["nextObjectId"]) ?? s.Rows(service, layer, null).OfType<JsonObject>().Select(f => Store.Oid(f, oidField)).DefaultIfEmpty(0).Max() + 1);
                layer["nextObjectId"] = oid + 1;
                var attributes = Clean(add["attributes"] as JsonObject);
                attributes[oidField] = oid;
                var gid = gidField == null ? null : "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                if (gid != null) attributes[gidField] = gid;
                Stamp(attributes, true);
                rows.Add(new JsonObject { ["attributes"] = attributes, ["geometry"] = add["geometry"]?.DeepClone() });
                version?.Changed.Add((layerId, oid));
                addResults.Add(new JsonObject { ["objectId"] = oid, ["globalId"] = gid, ["success"] = true });
            }
            var updateResults = new JsonArray();
            foreach (var update in Store.Objects(updates == null ? null : JsonNode.Parse(updates)))
            {
                var oid = (long?)Store.Num(Store.Attr(update["attributes"] as JsonObject, oidField));
                var row = oid == null ? null : Find(oid.Value);
                if (row == null) { updateResults.Add(Failure(oid, 1019, "Object is missing.")); continue; }
                var attributes = row["attributes"].AsObject();
                foreach (var kv in Clean(update["attributes"] as JsonObject).ToList()) attributes[kv.Key] = kv.Value?.DeepClone();
                Stamp(attributes, false);
                if (update["geometry"] != null) row["geometry"] = update["geometry"].DeepClone();
                version?.Changed.Add((layerId, oid.Value));
                updateResults.Add(new JsonObject { ["objectId"] = oid, ["globalId"] = Store.Attr(attributes, gidField ?? "")?.DeepClone(), ["success"] = true });
            }
            var deleteResults = new JsonArray();
            foreach (var id in (deletes ?? "").Trim('[', ']').Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var oid = long.Parse(id, CultureInfo.InvariantCulture);
                var row = Find(oid);
                if (row == null) { deleteResults.Add(Failure(oid, 1019, "Object is missing.")); continue; }
                rows.Remove(row);
                version?.Changed.Add((layerId, oid));
                deleteResults.Add(new JsonObject { ["objectId"] = oid, ["globalId"] = Store.Attr(row["attributes"].AsObject(), gidField ?? "")?.DeepClone(), ["success"] = true });
            }
            return new JsonObject { ["addResults"] = addResults, ["updateResults"] = updateResults, ["deleteResults"] = deleteResults };
        }

        /// <summary>{oid}/attachments[/{id}], {oid}/addAttachment (multipart "attachment"), {oid}/deleteAttachments (attachmentIds).</summary>
        private static object Attachments(Store s, Req r, JsonObject service, JsonObject layer, Ver version, long oid, string[] p)
        {
            var row = s.Rows(service, layer, version).OfType<JsonObject>().FirstOrDefault(f => Store.Oid(f, Store.Str(layer, "objectIdField")) == oid);
            if (row == null || p.Length == 0) return Program.Error(404, "Feature not found: " + oid);
            var all = layer["attachments"] as JsonArray ?? (JsonArray)(layer["attachments"] = new JsonArray());
            var mine = Store.Objects(all).Where(a => (long)Store.Num(a["parentObjectId"]) == oid).ToList();
            var gid = Store.Attr(row["attributes"].AsObject(), Store.Str(layer, "globalIdField") ?? "")?.DeepClone();
            switch (p[0].ToLowerInvariant())
            {
                case "attachments" when p.Length == 1:
                    return new JsonObject { ["attachmentInfos"] = new JsonArray(mine.Select(a => (JsonNode)Store.Public(a, "data", "parentObjectId")).ToArray()) };
                case "attachments":
                    var one = mine.FirstOrDefault(a => Store.Str(a, "id") == p[1]);
                    return one == null ? Program.Error(404, "Attachment not found") : new Blob(Convert.FromBase64String(Store.Str(one, "data")), Store.Str(one, "contentType"));
                case "addattachment":
                    if (r.File == null) return Program.Error(400, "Unable to add attachment.", "No file was sent.");
                    using (var stream = new System.IO.MemoryStream())
                    {
                        r.File.CopyTo(stream);
                        var id = Store.Objects(all).Select(a => (long)Store.Num(a["id"])).DefaultIfEmpty(0).Max() + 1;
                        var aGid = "{" + Guid.NewGuid().ToString().ToUpperInvariant() + "}";
                        all.Add(new JsonObject
                        {
                            ["id"] = id, ["globalId"] = aGid, ["parentGlobalId"] = gid, ["parentObjectId"] = oid, ["name"] = r["name"] ?? r.File.FileName,
                            ["contentType"] = r.File.ContentType ?? "application/octet-stream", ["size"] = stream.Length, ["data"] = Convert.ToBase64String(stream.ToArray())
                        });
                        return new JsonObject { ["addAttachmentResult"] = new JsonObject { ["objectId"] = id, ["globalId"] = aGid, ["success"] = true } };
                    }
                case "deleteattachments":
                    return new JsonObject
                    {
                        ["deleteAttachmentResults"] = new JsonArray((r["attachmentIds"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(id =>
                        {
                            var a = mine.FirstOrDefault(x => Store.Str(x, "id") == id);
                            if (a != null) all.Remove(a);
                            return a == null ? Failure(long.Parse(id, CultureInfo.InvariantCulture), 1019, "Attachment is missing.") : (JsonNode)new JsonObject { ["objectId"] = a["id"].DeepClone(), ["globalId"] = a["globalId"].DeepClone(), ["success"] = true };
                        }).ToArray())
                    };
            }
            return Program.Error(400, "Invalid URL");
        }

        /// <summary>Adds the layers of an addToDefinition request; a layer whose id is taken gets the next free one.</summary>
        private static JsonObject AddToDefinition(Store s, JsonObject service, JsonNode definition)
        {
            var added = new JsonArray();
            foreach (var layer in Store.Objects(Store.Whole(definition["layers"])).Select(l => l.DeepClone().AsObject()))
            {
                var taken = s.Layers(service).Select(l => (long)Store.Num(l["id"])).ToList();
                if (taken.Contains((long)(Store.Num(layer["id"]) ?? 0)) || layer["id"] == null) layer["id"] = taken.DefaultIfEmpty(-1).Max() + 1;
                layer["objectIdField"] ??= Store.Objects(layer["fields"]).Select(f => Store.Str(f, "name")).FirstOrDefault() ?? "OBJECTID";
                if (Store.Objects(layer["fields"]).FirstOrDefault(f => Store.Str(f, "type") == "esriFieldTypeGlobalID") is JsonObject g) layer["globalIdField"] ??= Store.Str(g, "name");
                layer["features"] = new JsonArray();
                var list = layer["geometryType"] == null ? "tables" : "layers";
                (service[list] as JsonArray ?? (JsonArray)(service[list] = new JsonArray())).Add(layer);
                added.Add(new JsonObject { ["name"] = layer["name"]?.DeepClone(), ["id"] = layer["id"].DeepClone() });
            }
            return new JsonObject { ["success"] = true, ["layers"] = added };
        }

        private static JsonNode SpatialReference(string text, JsonNode fallback) =>
            string.IsNullOrWhiteSpace(text) ? fallback?.DeepClone() : text.TrimStart().StartsWith("{") ? JsonNode.Parse(text) : new JsonObject { ["wkid"] = int.Parse(text, CultureInfo.InvariantCulture) };

        /// <summary>The coordinate system of a REST spatial reference: WGS 84, Web Mercator and the WGS 84 UTM zones by wkid, others by wkt; null when unknown.</summary>
        private static CoordinateSystem CoordinateSystemOf(JsonNode sr)
        {
            var wkid = (int)(Store.Num(sr?["latestWkid"]) ?? Store.Num(sr?["wkid"]) ?? 0);
            if (wkid == 4326) return GeographicCoordinateSystem.WGS84;
            if (wkid is 3857 or 102100 or 102113) return ProjectedCoordinateSystem.WebMercator;
            if (wkid is > 32600 and <= 32660 or > 32700 and <= 32760) return ProjectedCoordinateSystem.WGS84_UTM(wkid % 100, wkid < 32700);
            try { return Store.Str(sr, "wkt") is string wkt ? new CoordinateSystemFactory().CreateFromWkt(wkt) : null; }
            catch (Exception) { return null; }
        }

        /// <summary>From one REST spatial reference to another with ProjNET (unchanged when they are equal); null when either is unknown.</summary>
        private static Func<double, double, (double X, double Y)> Transformation(JsonNode from, JsonNode to)
        {
            CoordinateSystem source = CoordinateSystemOf(from), target = CoordinateSystemOf(to);
            if (source == null || target == null) return null;
            if (source.EqualParams(target)) return (x, y) => (x, y);
            var transform = new CoordinateTransformationFactory().CreateFromCoordinateSystems(source, target).MathTransform;
            return (x, y) => transform.Transform(x, y);
        }

        /// <summary>export / exportImage: a blank PNG of the size asked; f=json tells its extent (widened to the image's aspect) and where to get it.</summary>
        private static object Export(JsonObject service, Req r)
        {
            var size = (r["size"] ?? "400,400").Split(',').Select(x => int.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();
            if (size.Length != 2 || size[0] <= 0 || size[1] <= 0) return Program.Error(400, "Invalid size: " + r["size"]);
            int w = Math.Min(size[0], 4096), h = Math.Min(size[1], 4096);
            // The image is always blank here; the real server draws the layers, or the raster for
            // exportImage, into it.
            if (r["f"].Is("image")) return new Blob(Store.Png(w, h, r.Flag("transparent", false)), "image/png");
            var box = Store.ParseBox(r["bbox"]) ?? Store.Box(service["initialExtent"]) ?? new double[] { 0, 0, 1, 1 };
            double bw = box[2] - box[0], bh = box[3] - box[1], cx = (box[0] + box[2]) / 2, cy = (box[1] + box[3]) / 2;
            if (bw * h > bh * w) bh = bw * h / w; else bw = bh * w / h;
            var extent = new[] { cx - bw / 2, cy - bh / 2, cx + bw / 2, cy + bh / 2 };
            var href = $"{r.Base}{string.Join("", r.Segs.Select(x => "/" + Uri.EscapeDataString(x)))}?f=image&size={w},{h}&transparent={r.Flag("transparent", false)}";
            var dpi = int.TryParse(r["dpi"], out var dd) && dd > 0 ? dd : 96;
            return new JsonObject
            {
                ["href"] = href, ["width"] = w, ["height"] = h,
                ["extent"] = Store.Extent(extent, SpatialReference(r["imageSR"] ?? r["bboxSR"], service["spatialReference"])),
                ["scale"] = bw / w * dpi / 0.0254
            };
        }

        /// <summary>
        /// Features of the layers asked whose envelope meets the geometry, widened by the tolerance in pixels of the map display;
        /// the geometry and the map extent are in sr (an unknown one is taken as the service's), the widened box taken from there.
        /// </summary>
        private static JsonObject Identify(Store s, JsonObject service, Req r)
        {
            var box = Store.ParseBox(r["geometry"]) ?? throw new FormatException("geometry is required");
            var extent = Store.ParseBox(r["mapExtent"]);
            var display = (r["imageDisplay"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
            var tolerance = (double.TryParse(r["tolerance"], NumberStyles.Float, CultureInfo.InvariantCulture, out var t) ? t : 0)
                            * (extent != null && display.Length > 0 && display[0] > 0 ? (extent[2] - extent[0]) / display[0] : 0);
            var toService = Transformation(SpatialReference(r["sr"], service["spatialReference"]), service["spatialReference"]) ?? ((x, y) => (x, y));
            var corners = new[] { toService(box[0] - tolerance, box[1] - tolerance), toService(box[0] - tolerance, box[3] + tolerance), toService(box[2] + tolerance, box[1] - tolerance), toService(box[2] + tolerance, box[3] + tolerance) };
            box = new[] { corners.Min(c => c.X), corners.Min(c => c.Y), corners.Max(c => c.X), corners.Max(c => c.Y) };
            var layersParam = r["layers"] ?? "all";
            var only = layersParam.Contains(':') ? layersParam.Substring(layersParam.IndexOf(':') + 1).Split(',', StringSplitOptions.RemoveEmptyEntries).ToList() : null;
            var results = new JsonArray();
            foreach (var layer in Store.Objects(service["layers"]).Where(l => only == null || only.Contains(Store.Str(l, "id"))))
            {
                var display_ = Store.Str(layer, "displayField") ?? Store.Str(layer, "objectIdField");
                // Features meet the box by their envelope only here; the real server tests the
                // geometry itself.
                foreach (var f in s.Rows(service, layer, null).OfType<JsonObject>().Where(f => Store.Intersects(box, Store.Box(f["geometry"]))))
                {
                    var result = new JsonObject
                    {
                        ["layerId"] = layer["id"].DeepClone(), ["layerName"] = layer["name"]?.DeepClone(), ["displayFieldName"] = display_,
                        ["value"] = Store.Attr(f["attributes"].AsObject(), display_)?.ToString() ?? "",
                        ["attributes"] = f["attributes"].DeepClone(), ["geometryType"] = layer["geometryType"]?.DeepClone()
                    };
                    if (r.Flag("returnGeometry", true)) result["geometry"] = f["geometry"]?.DeepClone();
                    results.Add(result);
                }
                if (layersParam.StartsWith("top", StringComparison.OrdinalIgnoreCase) && results.Count > 0) break;
            }
            return new JsonObject { ["results"] = results };
        }

        private static object Image(JsonObject service, Req r, string op)
        {
            if (op == "exportimage") return Export(service, r);
            if (op != null) return Program.Error(400, "Invalid URL");
            var info = Store.Public(service, "servers");
            info["currentVersion"] ??= Store.CurrentVersion;
            info["extent"] ??= service["initialExtent"]?.DeepClone();
            info["fullExtent"] ??= service["initialExtent"]?.DeepClone();
            info["allowRasterFunction"] ??= true;
            info["rasterFunctionInfos"] ??= new JsonArray(new JsonObject { ["name"] = "None", ["description"] = "", ["help"] = "" });
            info["capabilities"] ??= "Image,Metadata";
            return info;
        }

        #region geocode
        private static IEnumerable<JsonObject> Addresses(JsonObject service) => Store.Objects(service["addresses"]);

        private static string[] AddressFields(JsonObject service) =>
            Addresses(service).SelectMany(a => a.Select(kv => kv.Key)).Where(k => k != "x" && k != "y").Distinct().ToArray();

        private static string Label(JsonObject service, JsonObject address) =>
            string.Join(", ", AddressFields(service).Select(f => Store.Str(address, f)).Where(v => !string.IsNullOrEmpty(v)));

        private static string[] Words(string text) => Regex.Split(text.ToLowerInvariant(), @"[^\p{L}\p{N}]+").Where(w => w.Length > 0).ToArray();

        private static object Geocode(JsonObject service, Req r, string op)
        {
            var sr = service["spatialReference"];
            var fields = AddressFields(service);
            JsonObject Field(string name) => new JsonObject { ["name"] = name, ["type"] = name is "Score" or "X" or "Y" ? "esriFieldTypeDouble" : "esriFieldTypeString", ["alias"] = name, ["required"] = false, ["length"] = 100 };
            switch (op)
            {
                case null:
                    return new JsonObject
                    {
                        ["currentVersion"] = Store.CurrentVersion, ["serviceDescription"] = Store.Str(service, "serviceDescription") ?? "",
                        ["addressFields"] = new JsonArray(fields.Select(f => (JsonNode)Field(f)).ToArray()),
                        ["singleLineAddressField"] = Field("SingleLine"),
                        ["candidateFields"] = new JsonArray(new[] { "Match_addr", "LongLabel", "Addr_type", "Score", "X", "Y" }.Concat(fields).Select(f => (JsonNode)Field(f)).ToArray()),
                        ["spatialReference"] = sr?.DeepClone(),
                        ["locatorProperties"] = new JsonObject { ["MaxBatchSize"] = 1000, ["SuggestedBatchSize"] = 150, ["MaxResultSize"] = 50, ["LoadBalancerTimeOut"] = 60 },
                        ["capabilities"] = "Geocode,Suggest"
                    };
                case "suggest":
                    var text = (r["text"] ?? "").Trim();
                    var max = int.TryParse(r["maxSuggestions"], out var ms) && ms > 0 ? ms : 5;
                    return new JsonObject
                    {
                        ["suggestions"] = new JsonArray(Addresses(service).Select((a, i) => (a, i)).Where(x => text.Length > 0 && Label(service, x.a).Contains(text, StringComparison.OrdinalIgnoreCase))
                            .Take(max).Select(x => (JsonNode)new JsonObject { ["text"] = Label(service, x.a), ["magicKey"] = x.i.ToString(CultureInfo.InvariantCulture), ["isCollection"] = false }).ToArray())
                    };
                case "findaddresscandidates":
                    var query = r["SingleLine"] ?? string.Join(" ", fields.Select(f => r[f]).Where(v => v != null));
                    var words = Words(query);
                    var area = Store.ParseBox(r["searchExtent"]);
                    var areaSr = r["searchExtent"]?.StartsWith("{") == true ? JsonNode.Parse(r["searchExtent"])["spatialReference"] : null;
                    if (areaSr != null && !new[] { "wkid", "latestWkid" }.Any(k => areaSr["wkid"]?.ToString() == sr?[k]?.ToString()))
                        area = null; // no projection here: an area in another spatial reference does not filter
                    var outFields = (r["outFields"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                    var outSr = SpatialReference(r["outSR"], sr);
                    var toOut = Transformation(sr, outSr);
                    if (toOut == null) // an unknown outSR: the answer stays in the service's spatial reference and says so
                    {
                        outSr = sr;
                        toOut = (x, y) => (x, y);
                    }
                    // A score here is the share of query words found in the label, with none of
                    // the fuzzy or partial matching of the real locator.
                    var candidates = Addresses(service).Select((a, i) => (a, score: r["magicKey"] != null
                            ? (r["magicKey"] == i.ToString(CultureInfo.InvariantCulture) ? 100.0 : 0)
                            : words.Length == 0 ? 0 : Math.Round(100.0 * words.Count(w => Words(Label(service, a)).Contains(w)) / words.Length, 2)))
                        .Where(x => x.score > 0 && (area == null || Store.Intersects(area, new[] { (double)Store.Num(x.a["x"]), (double)Store.Num(x.a["y"]), (double)Store.Num(x.a["x"]), (double)Store.Num(x.a["y"]) })))
                        .OrderByDescending(x => x.score).Take(int.TryParse(r["maxLocations"], out var ml) && ml > 0 ? ml : 50);
                    return new JsonObject
                    {
                        ["spatialReference"] = outSr?.DeepClone(),
                        ["candidates"] = new JsonArray(candidates.Select(x =>
                        {
                            var label = Label(service, x.a);
                            double px = (double)Store.Num(x.a["x"]), py = (double)Store.Num(x.a["y"]);
                            var ((ox, oy), (x1, y1), (x2, y2)) = (toOut(px, py), toOut(px - 50, py - 50), toOut(px + 50, py + 50));
                            var all = new JsonObject { ["Match_addr"] = label, ["LongLabel"] = label, ["Addr_type"] = "PointAddress", ["Score"] = x.score, ["X"] = ox, ["Y"] = oy };
                            foreach (var f in fields) all[f] = x.a[f]?.DeepClone();
                            var attributes = new JsonObject(all.Where(kv => outFields.Contains("*") || outFields.Any(o => o.Is(kv.Key))).Select(kv => KeyValuePair.Create(kv.Key, kv.Value?.DeepClone())));
                            return (JsonNode)new JsonObject
                            {
                                ["address"] = label, ["location"] = new JsonObject { ["x"] = ox, ["y"] = oy }, ["score"] = x.score, ["attributes"] = attributes,
                                ["extent"] = new JsonObject { ["xmin"] = x1, ["ymin"] = y1, ["xmax"] = x2, ["ymax"] = y2 }
                            };
                        }).ToArray())
                    };
            }
            return Program.Error(400, "Invalid URL");
        }
        #endregion

        #region versions
        private static JsonObject VersionInfo(Ver v, bool details)
        {
            var info = new JsonObject
            {
                ["versionName"] = v.Name, ["versionGuid"] = "{" + v.Guid.ToString().ToUpperInvariant() + "}", ["description"] = v.Description, ["access"] = v.Access,
                ["creationDate"] = v.Created, ["modifiedDate"] = v.Modified, ["reconcileDate"] = v.Reconciled == 0 ? null : v.Reconciled
            };
            if (!details) return info;
            info["isBeingEdited"] = v.Editor != null;
            info["isBeingRead"] = v.Readers.Count > 0;
            info["hasConflicts"] = false;
            info["hasUninspectedConflicts"] = false;
            info["isLocked"] = v.Editor != null || v.Readers.Count > 0;
            info["lockOwner"] = v.LockOwner;
            info["success"] = true;
            return info;
        }

        private static JsonObject Done(bool success, string message = null, JsonObject more = null)
        {
            var answer = more ?? new JsonObject();
            answer["success"] = success;
            if (!success) answer["error"] = new JsonObject { ["extendedCode"] = -2147217407, ["message"] = message, ["details"] = new JsonArray() };
            return answer;
        }

        /// <summary>versionInfos, versions/{guid}, create, delete, purgeLock, versions/{guid}/startReading|stopReading|startEditing|stopEditing|reconcile|post.</summary>
        private static object Versions(Store s, Req r, JsonObject service, string[] p)
        {
            var all = s.Versions(service);
            var user = Store.Str(r.User, "username");
            switch (p.FirstOrDefault()?.ToLowerInvariant())
            {
                case null:
                    return new JsonObject
                    {
                        ["currentVersion"] = Store.CurrentVersion, ["capabilities"] = "Versioning", ["defaultVersionName"] = all[0].Name,
                        ["defaultVersionGuid"] = "{" + Store.DefaultGuid.ToString().ToUpperInvariant() + "}"
                    };
                case "versioninfos":
                    return Done(true, more: new JsonObject { ["versions"] = new JsonArray(all.Select(v => (JsonNode)VersionInfo(v, false)).ToArray()) });
                case "create":
                    if (user == null) return Program.Error(499, "Token Required");
                    if (string.IsNullOrWhiteSpace(r["versionName"])) return Done(false, "The version name is required.");
                    var name = user + "." + r["versionName"];
                    if (s.FindVersion(service, name) != null) return Done(false, "Version already exists.");
                    var created = new Ver { Name = name, Owner = user, Description = r["description"] ?? "", Access = (r["accessPermission"] ?? "public").ToLowerInvariant() };
                    foreach (var layer in s.Layers(service)) s.Rows(service, layer, created);
                    all.Add(created);
                    return Done(true, more: new JsonObject { ["versionInfo"] = VersionInfo(created, false) });
                case "delete":
                case "purgelock":
                    var named = s.FindVersion(service, r["versionName"] ?? "");
                    if (named == null) return Done(false, "Version not found.");
                    if (p[0].Is("purgeLock")) { named.Readers.Clear(); named.Editor = named.LockOwner = null; return Done(true); }
                    if (named.IsDefault || named.Readers.Count > 0 || named.Editor != null) return Done(false, "The version is the default or is in use.");
                    all.Remove(named);
                    return Done(true);
                case "versions" when p.Length >= 2:
                    var v = Guid.TryParse(p[1], out var guid) ? all.FirstOrDefault(x => x.Guid == guid) : null;
                    if (v == null) return Done(false, "Version not found.");
                    if (p.Length == 2) return VersionInfo(v, true);
                    var session = r["sessionId"] ?? "";
                    switch (p[2].ToLowerInvariant())
                    {
                        case "startreading":
                            v.Readers.Add(session);
                            return Done(true);
                        case "stopreading":
                            return Done(v.Readers.Remove(session), "The session is not reading the version.");
                        case "startediting":
                            if (!v.Readers.Contains(session)) return Done(false, "Start reading the version with this session first.");
                            if (v.Editor != null && v.Editor != session) return Done(false, "The version is being edited by another session.");
                            if (!v.IsDefault && v.Access != "public" && v.Owner != user) return Done(false, "Only the owner can edit a protected or private version.");
                            v.Editor = session;
                            v.LockOwner = user;
                            v.Saved = s.Layers(service).ToDictionary(l => (long)Store.Num(l["id"]), l => s.Rows(service, l, v).DeepClone().AsArray());
                            v.SavedChanged = new HashSet<(long, long)>(v.Changed);
                            return Done(true);
                        case "stopediting":
                            if (v.Editor != session) return Done(false, "The session is not editing the version.");
                            if (!r.Flag("saveEdits", true))
                            {
                                foreach (var layer in s.Layers(service))
                                {
                                    var rows = s.Rows(service, layer, v);
                                    rows.Clear();
                                    foreach (var row in v.Saved[(long)Store.Num(layer["id"])].ToList()) rows.Add(row.DeepClone());
                                }
                                v.Changed.Clear();
                                v.Changed.UnionWith(v.SavedChanged);
                            }
                            v.Editor = v.LockOwner = null;
                            v.Modified = Store.Now();
                            return Done(true);
                        case "reconcile":
                        case "post":
                            if (v.IsDefault || v.Editor != session) return Done(false, "Reconcile and post need an edit session on a named version.");
                            var post = p[2].Is("post") || r.Flag("withPost", false);
                            // Reconcile finds no conflicts here and the answer always says so; the
                            // real server detects and reports conflicts.
                            if (p[2].Is("reconcile")) s.Reconcile(service, v);
                            if (post) s.Post(service, v);
                            return Done(true, more: p[2].Is("post") ? new JsonObject { ["moment"] = Store.Now() }
                                : new JsonObject { ["hasConflicts"] = false, ["moment"] = Store.Now(), ["didPost"] = post });
                    }
                    break;
            }
            return Program.Error(400, "Invalid URL");
        }
        #endregion
    }
}
