// Replacement of the map and portal REST server for local runs: the data kept in memory (seed.json, then what is sent), versions, where clauses, envelopes and blank images.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace MapServer
{
    /// <summary>A branch version of a service: its own copy of the rows, the rows changed in it, and its sessions.</summary>
    public sealed class Ver
    {
        public string Name, Description, Access = "public", Owner;
        public Guid Guid = Guid.NewGuid();
        public long Created = Store.Now(), Modified = Store.Now(), Reconciled;
        public bool IsDefault;
        public readonly Dictionary<long, JsonArray> Rows = new Dictionary<long, JsonArray>();
        public readonly HashSet<(long Layer, long Oid)> Changed = new HashSet<(long, long)>();
        public readonly HashSet<string> Readers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public string Editor, LockOwner;
        public Dictionary<long, JsonArray> Saved;
        public HashSet<(long, long)> SavedChanged;
    }

    public sealed class Store
    {
        public const string CurrentVersion = "11.1";
        public static readonly Guid DefaultGuid = new Guid("BD3F4817-9A00-41AC-B0CC-58F78DBAE0A1");
        public JsonObject Root { get; }
        private readonly Dictionary<string, (string User, long Expires)> _tokens = new Dictionary<string, (string, long)>();
        private readonly Dictionary<JsonObject, List<Ver>> _versions = new Dictionary<JsonObject, List<Ver>>();

        public Store(string seedFile)
        {
            // All data stays in this parsed tree, so edits are never written back to the seed file
            // and are lost on restart, unlike the server it replaces, which keeps them.
            Root = JsonNode.Parse(File.ReadAllText(seedFile), null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }).AsObject();
        }

        public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        public static string NewId() => Guid.NewGuid().ToString("N");
        public JsonObject Org => Root["org"].AsObject();
        public JsonArray Items => Root["items"].AsArray();
        public JsonObject ServiceMap => Root["services"].AsObject();

        public static IEnumerable<JsonObject> Objects(JsonNode array) => (array as JsonArray)?.OfType<JsonObject>() ?? Enumerable.Empty<JsonObject>();
        public static string Str(JsonNode node, string key) => node?[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : node?[key]?.ToString();

        public JsonObject FindUser(string name) => Objects(Root["users"]).FirstOrDefault(u => Str(u, "username").Is(name));
        public JsonObject FindItem(string id) => Objects(Items).FirstOrDefault(i => Str(i, "id") == id);
        public JsonObject FindGroup(string id) => Objects(Root["groups"]).FirstOrDefault(g => Str(g, "id") == id);

        public JsonObject FindService(string name) =>
            ServiceMap.FirstOrDefault(kv => kv.Key.Is(name)).Value as JsonObject;

        public string IssueToken(JsonObject user, int minutes)
        {
            var token = NewId() + NewId();
            _tokens[token] = (Str(user, "username"), Now() + minutes * 60000L);
            return token;
        }

        public long Expiry(string token) => _tokens[token].Expires;

        public JsonObject UserOfToken(string token) =>
            token != null && _tokens.TryGetValue(token, out var t) && t.Expires > Now() ? FindUser(t.User) : null;

        /// <summary>A copy without the keys kept for the store's own use (rows, passwords, shares, item data...).</summary>
        public static JsonObject Public(JsonObject o, params string[] hidden)
        {
            var copy = o.DeepClone().AsObject();
            foreach (var key in hidden) copy.Remove(key);
            return copy;
        }

        /// <summary>A copy with each whole number written as an integer (2000.0 as 2000), as a server answers its integer properties.</summary>
        public static JsonNode Whole(JsonNode node) => node switch
        {
            JsonObject o => new JsonObject(o.Select(kv => KeyValuePair.Create(kv.Key, Whole(kv.Value)))),
            JsonArray a => new JsonArray(a.Select(Whole).ToArray()),
            JsonValue v when v.GetValueKind() == JsonValueKind.Number && Num(v) is double d && d == Math.Floor(d) && Math.Abs(d) < 1e15 => JsonValue.Create((long)d),
            _ => node?.DeepClone()
        };

        public static long Oid(JsonObject row, string oidField) => (long)Num(Attr(row["attributes"] as JsonObject, oidField));

        public static JsonNode Attr(JsonObject attributes, string name) =>
            attributes?.FirstOrDefault(kv => kv.Key.Is(name)).Value;

        /// <summary>The number a JSON value holds (or a string that reads as one); null otherwise.</summary>
        public static double? Num(JsonNode node) => node is JsonValue v && double.TryParse(v.GetValueKind() == JsonValueKind.Number ? v.ToJsonString() : v.ToString(),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null;

        /// <summary>A number as double, anything else as string, JSON null as null: what where clauses and sorting compare.</summary>
        public static object Scalar(JsonNode node) => node is JsonValue v ? (v.GetValueKind() == JsonValueKind.Number ? Num(v) : v.ToString()) : null;

        #region versions
        public List<Ver> Versions(JsonObject service)
        {
            if (!_versions.TryGetValue(service, out var list))
                _versions[service] = list = new List<Ver> { new Ver { Name = "sde.DEFAULT", Guid = DefaultGuid, IsDefault = true, Owner = "sde", Description = "Default version" } };
            return list;
        }

        public Ver FindVersion(JsonObject service, string nameOrGuid) =>
            Versions(service).FirstOrDefault(v => v.Name.Is(nameOrGuid) || v.Name.Substring(v.Name.IndexOf('.') + 1).Is(nameOrGuid)
                                                  || Guid.TryParse(nameOrGuid, out var g) && g == v.Guid);

        /// <summary>The rows of a layer in the version named (the layer's own rows for none or the default).</summary>
        public JsonArray Rows(JsonObject service, JsonObject layer, Ver version)
        {
            var own = layer["features"] as JsonArray ?? (JsonArray)(layer["features"] = new JsonArray());
            if (version == null || version.IsDefault) return own;
            var id = (long)Num(layer["id"]);
            // The version's copy of a layer is taken the first time that layer is read in the
            // version, not when the version is made. Default edits made in between therefore show
            // up in the version.
            if (!version.Rows.TryGetValue(id, out var rows)) version.Rows[id] = rows = own.DeepClone().AsArray();
            return rows;
        }

        public IEnumerable<JsonObject> Layers(JsonObject service) => Objects(service["layers"]).Concat(Objects(service["tables"]));

        /// <summary>Takes the default's rows that the version did not change.</summary>
        public void Reconcile(JsonObject service, Ver version)
        {
            // Rows the version changed always win here and no conflict is reported, unlike a real
            // reconcile, which detects conflicts with edits posted to the default in the meantime.
            foreach (var layer in Layers(service))
            {
                var id = (long)Num(layer["id"]);
                var oidField = Str(layer, "objectIdField");
                var rows = Rows(service, layer, version);
                var mine = rows.OfType<JsonObject>().Where(r => version.Changed.Contains((id, Oid(r, oidField)))).ToList();
                rows.Clear();
                foreach (var row in Rows(service, layer, null).OfType<JsonObject>().Where(r => !version.Changed.Contains((id, Oid(r, oidField))))) rows.Add(row.DeepClone());
                foreach (var row in mine) rows.Add(row);
            }
            version.Reconciled = Now();
        }

        /// <summary>Writes the rows the version changed (or deleted) into the default.</summary>
        public void Post(JsonObject service, Ver version)
        {
            // Posting needs no prior reconcile here. Each changed row simply replaces the
            // default's row, even if the default changed that row since.
            foreach (var layer in Layers(service))
            {
                var id = (long)Num(layer["id"]);
                var oidField = Str(layer, "objectIdField");
                var target = Rows(service, layer, null);
                var source = Rows(service, layer, version).OfType<JsonObject>().ToList();
                foreach (var (_, oid) in version.Changed.Where(c => c.Layer == id))
                {
                    var old = target.OfType<JsonObject>().FirstOrDefault(r => Oid(r, oidField) == oid);
                    if (old != null) target.Remove(old);
                    var row = source.FirstOrDefault(r => Oid(r, oidField) == oid);
                    if (row != null) target.Add(row.DeepClone());
                }
                version.Changed.RemoveWhere(c => c.Layer == id);
            }
            version.Modified = Now();
        }
        #endregion

        #region envelopes
        /// <summary>xmin, ymin, xmax, ymax of any geometry JSON (points, multipoints, paths, rings, curves, envelopes); null when empty.</summary>
        public static double[] Box(JsonNode geometry)
        {
            var b = new[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
            void Add(double? x, double? y)
            {
                if (x == null || y == null) return;
                b[0] = Math.Min(b[0], x.Value); b[1] = Math.Min(b[1], y.Value); b[2] = Math.Max(b[2], x.Value); b[3] = Math.Max(b[3], y.Value);
            }
            void Walk(JsonNode n)
            {
                if (n is JsonObject o)
                {
                    Add(Num(o["x"]), Num(o["y"]));
                    Add(Num(o["xmin"]), Num(o["ymin"]));
                    Add(Num(o["xmax"]), Num(o["ymax"]));
                    foreach (var kv in o.Where(kv => kv.Key != "spatialReference")) Walk(kv.Value);
                }
                else if (n is JsonArray a)
                {
                    if (a.Count >= 2 && Num(a[0]) != null) Add(Num(a[0]), Num(a[1]));
                    else foreach (var child in a) Walk(child);
                }
            }
            Walk(geometry);
            return b[0] > b[2] ? null : b;
        }

        /// <summary>A geometry parameter: "x,y", "xmin,ymin,xmax,ymax" or geometry JSON.</summary>
        public static double[] ParseBox(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (text.TrimStart().StartsWith("{")) return Box(JsonNode.Parse(text));
            var n = text.Split(',').Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            return n.Length == 2 ? new[] { n[0], n[1], n[0], n[1] } : n.Length == 4 ? new[] { Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]) } : throw new FormatException("Invalid geometry: " + text);
        }

        public static bool Intersects(double[] a, double[] b, double tolerance = 0) =>
            a != null && b != null && a[0] - tolerance <= b[2] && b[0] <= a[2] + tolerance && a[1] - tolerance <= b[3] && b[1] <= a[3] + tolerance;

        public static JsonObject Extent(double[] b, JsonNode spatialReference) => b == null ? null : new JsonObject
        {
            ["xmin"] = b[0], ["ymin"] = b[1], ["xmax"] = b[2], ["ymax"] = b[3], ["spatialReference"] = spatialReference?.DeepClone()
        };
        #endregion

        /// <summary>A blank PNG of the size asked: transparent, or white when not transparent.</summary>
        public static byte[] Png(int width, int height, bool transparent)
        {
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            {
                var line = Enumerable.Repeat(transparent ? (byte)0 : (byte)255, 1 + width * 4).ToArray();
                line[0] = 0;
                for (var y = 0; y < height; y++) z.Write(line);
            }
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, width);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
            header[8] = 8; header[9] = 6;
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var head = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(head, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            png.Write(head);
            png.Write(data);
            var crc = 0xFFFFFFFFu;
            foreach (var b in head.Skip(4).Concat(data))
            {
                crc ^= b;
                for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            var tail = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(tail, ~crc);
            png.Write(tail);
        }
    }

    /// <summary>
    /// Evaluates a where clause on the attributes of a row: comparisons (=, &lt;&gt;, !=, &lt;, &gt;, &lt;=, &gt;=), [NOT] LIKE,
    /// [NOT] IN, [NOT] BETWEEN, IS [NOT] NULL, AND, OR, NOT, parentheses, numbers, 'strings', DATE/TIMESTAMP 'literals'.
    /// </summary>
    public sealed class Where
    {
        private static readonly Regex TokenRx = new Regex(@"\s*(?:('(?:[^']|'')*')|(\d+(?:\.\d+)?(?:[eE][-+]?\d+)?)|([A-Za-z_][\w.]*)|(<>|<=|>=|!=|[=<>(),*+-]))", RegexOptions.Compiled);
        private readonly List<string> _t = new List<string>();
        private readonly ICollection<string> _fields;
        private int _i;

        private Where(string sql, ICollection<string> fields)
        {
            _fields = fields;
            var at = 0;
            for (var m = TokenRx.Match(sql); m.Success && m.Index == at && m.Length > 0; m = m.NextMatch())
            {
                _t.Add(m.Groups[0].Value.Trim());
                at += m.Length;
            }
            if (sql.Substring(at).Trim().Length > 0) throw new FormatException("Invalid where clause: " + sql);
        }

        public static Func<JsonObject, bool> Parse(string sql, ICollection<string> fields)
        {
            var w = new Where(sql ?? "1=1", fields);
            var result = w.Or();
            if (w._i < w._t.Count) throw new FormatException("Invalid where clause near: " + w._t[w._i]);
            return result;
        }

        private string Peek => _i < _t.Count ? _t[_i] : null;
        private string Next() => _i < _t.Count ? _t[_i++] : throw new FormatException("Where clause ends too early.");
        private bool Eat(string word) { if (!Peek.Is(word)) return false; _i++; return true; }
        private void Expect(string word) { if (!Eat(word)) throw new FormatException($"'{word}' expected in where clause."); }

        private Func<JsonObject, bool> Or()
        {
            var left = And();
            while (Eat("OR")) { var a = left; var b = And(); left = f => a(f) || b(f); }
            return left;
        }

        private Func<JsonObject, bool> And()
        {
            var left = Not();
            while (Eat("AND")) { var a = left; var b = Not(); left = f => a(f) && b(f); }
            return left;
        }

        private Func<JsonObject, bool> Not()
        {
            if (Eat("NOT")) { var a = Not(); return f => !a(f); }
            if (Eat("(")) { var e = Or(); Expect(")"); return e; }
            return Predicate();
        }

        private Func<JsonObject, bool> Predicate()
        {
            var left = Operand();
            var negate = Eat("NOT");
            if (Eat("LIKE"))
            {
                var pattern = Operand();
                return f => left(f) is object v && pattern(f) is object p && negate != Regex.IsMatch(Text(v),
                    "^" + Regex.Escape(Text(p)).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            }
            if (Eat("IN"))
            {
                Expect("(");
                var list = new List<Func<JsonObject, object>> { Operand() };
                while (Eat(",")) list.Add(Operand());
                Expect(")");
                return f => left(f) is object v && negate != list.Any(x => x(f) is object o && Compare(v, o) == 0);
            }
            if (Eat("BETWEEN"))
            {
                var low = Operand();
                Expect("AND");
                var high = Operand();
                return f => left(f) is object v && low(f) is object l && high(f) is object h && negate != (Compare(v, l) >= 0 && Compare(v, h) <= 0);
            }
            if (negate) throw new FormatException("LIKE, IN or BETWEEN expected after NOT.");
            if (Eat("IS"))
            {
                var not = Eat("NOT");
                Expect("NULL");
                return f => (left(f) == null) != not;
            }
            var op = Next();
            var right = Operand();
            Func<int, bool> test = op switch
            {
                "=" => c => c == 0,
                "<>" or "!=" => c => c != 0,
                "<" => c => c < 0,
                ">" => c => c > 0,
                "<=" => c => c <= 0,
                ">=" => c => c >= 0,
                _ => throw new FormatException("Unknown operator in where clause: " + op)
            };
            return f => left(f) is object a && right(f) is object b && test(Compare(a, b));
        }

        private Func<JsonObject, object> Operand()
        {
            var t = Next();
            if (t.StartsWith("'"))
            {
                var s = t.Substring(1, t.Length - 2).Replace("''", "'");
                return _ => s;
            }
            if (t == "-") { var n = -double.Parse(Next(), CultureInfo.InvariantCulture); return _ => n; }
            if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return _ => d;
            if ((t.Is("DATE") || t.Is("TIMESTAMP")) && Peek?.StartsWith("'") == true)
            {
                var s = Next().Trim('\'');
                double ms = DateTimeOffset.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal).ToUnixTimeMilliseconds();
                return _ => ms;
            }
            if (t.Is("NULL")) return _ => null;
            var field = _fields.FirstOrDefault(x => x.Is(t)) ?? throw new FormatException($"Invalid field in where clause: {t}");
            return f => Store.Scalar(Store.Attr(f, field));
        }

        private static string Text(object value) => value is double d ? d.ToString(CultureInfo.InvariantCulture) : value.ToString();

        public static int Compare(object a, object b)
        {
            if (a is double x && (b is double y || double.TryParse(b.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out y))) return x.CompareTo(y);
            if (b is double y2 && double.TryParse(a.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var x2)) return x2.CompareTo(y2);
            return string.Compare(a.ToString(), b.ToString(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
