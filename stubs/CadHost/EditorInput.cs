// Stand-in for the CAD host's .NET API: the editor, its prompts (answered by a pluggable answer source), selection sets and filters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.EditorInput
{
    public enum PromptStatus { None = 5000, Modeless = 5027, Other = 5028, OK = 5100, Keyword = -5005, Cancel = -5002, Error = -5001 }

    public class Keyword
    {
        internal Keyword(string global, string local, string display) { GlobalName = global; LocalName = local; DisplayName = display; }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
    }

    public class KeywordCollection : IEnumerable<Keyword>
    {
        private readonly List<Keyword> list = new List<Keyword>();
        public void Add(string globalName) => Add(globalName, globalName, globalName);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName);
        public void Add(string globalName, string localName, string displayName) => list.Add(new Keyword(globalName, localName, displayName));
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled) => list.Add(new Keyword(globalName, localName, displayName) { Visible = visible, Enabled = enabled });
        public void Clear() => list.Clear();
        public int Count => list.Count;
        public Keyword this[int i] => list[i];
        public string Default { get; set; }
        internal string Display => list.Count == 0 ? "" : "[" + string.Join("/", list.Where(k => k.Visible).Select(k => k.DisplayName)) + "]";
        /// <summary>The global name of the keyword that the answer names (whole, as its start, or as its capitals: "X" for "eXit"), or null.</summary>
        internal string Match(string answer)
            => list.FirstOrDefault(k => k.Enabled && (string.Equals(k.GlobalName, answer, StringComparison.OrdinalIgnoreCase) || string.Equals(k.LocalName, answer, StringComparison.OrdinalIgnoreCase)))?.GlobalName
            ?? list.FirstOrDefault(k => k.Enabled && answer.Length > 0 && k.LocalName.StartsWith(answer, StringComparison.OrdinalIgnoreCase))?.GlobalName
            ?? list.FirstOrDefault(k => k.Enabled && answer.Length > 0 && string.Equals(string.Concat(k.LocalName.Where(char.IsUpper)), answer, StringComparison.OrdinalIgnoreCase))?.GlobalName;
        public IEnumerator<Keyword> GetEnumerator() => list.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        protected PromptOptions(string messageAndKeywords, string globalKeywords) { SetMessageAndKeywords(messageAndKeywords, globalKeywords); }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        private bool appendKeywords = true;
        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            var m = Regex.Match(messageAndKeywords ?? "", @"\[([^\]]*)\]");
            var locals = m.Success ? m.Groups[1].Value.Split('/') : new string[0];
            var globals = (globalKeywords ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < globals.Length; i++) Keywords.Add(globals[i], i < locals.Length ? locals[i] : globals[i]);
            appendKeywords = false;
        }
        internal string Text => Message + (appendKeywords && Keywords.Count > 0 ? " " + Keywords.Display : "");
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public PromptPointOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        /// <summary>
        /// The stub reads neither this nor UseDashedLine, so no rubber-band line is shown from the
        /// base point as the host shows it. The point answered comes back as typed, not relative to
        /// BasePoint.
        /// </summary>
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        public string DefaultValue { get; set; } = "";
        public bool UseDefaultValue { get; set; }
    }
    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { }
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : base(messageAndKeywords, globalKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }
    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue { get; set; }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
    }
    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue { get; set; }
    }
    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
    }
    public class PromptSaveFileOptions : PromptOptions
    {
        public PromptSaveFileOptions(string message) : base(message) { }
        public string Filter { get; set; }
        public bool AllowUrls { get; set; }
        public string InitialDirectory { get; set; }
        public string InitialFileName { get; set; }
    }
    public class PromptFileNameResult : PromptResult { internal PromptFileNameResult(PromptStatus st, string s) : base(st, s) { } }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; } = "Select objects:";
        public string MessageForRemoval { get; set; } = "Remove objects:";
        public bool SingleOnly { get; set; }
        public bool SinglePickInSpace { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsFromNonCurrentSpace { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public bool RejectPaperspaceViewport { get; set; }
        /// <summary>Keywords that the prompt offers beside picking; an answer naming one raises <see cref="KeywordInput"/> with its global name.</summary>
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public event SelectionTextInputEventHandler KeywordInput;
        internal void RaiseKeywordInput(string keyword) => KeywordInput?.Invoke(this, new SelectionTextInputEventArgs(keyword));
    }
    public class SelectionTextInputEventArgs : EventArgs { internal SelectionTextInputEventArgs(string input) { Input = input; } public string Input { get; } }
    public delegate void SelectionTextInputEventHandler(object sender, SelectionTextInputEventArgs e);

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string s) { Status = status; StringResult = s ?? ""; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }
    public class PromptPointResult : PromptResult { internal PromptPointResult(PromptStatus st, string s, Point3d v) : base(st, s) { Value = v; } public Point3d Value { get; } }
    public class PromptIntegerResult : PromptResult { internal PromptIntegerResult(PromptStatus st, string s, int v) : base(st, s) { Value = v; } public int Value { get; } }
    public class PromptDoubleResult : PromptResult { internal PromptDoubleResult(PromptStatus st, string s, double v) : base(st, s) { Value = v; } public double Value { get; } }
    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus st, string s, ObjectId id) : base(st, s) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }
    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus st, SelectionSet v) { Status = st; Value = v; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable, IDisposable
    {
        private readonly List<ObjectId> ids;
        private SelectionSet(IEnumerable<ObjectId> ids) { this.ids = ids.Distinct().ToList(); }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids);
        public int Count => ids.Count;
        public SelectedObject this[int index] => new SelectedObject(ids[index]);
        public ObjectId[] GetObjectIds() => ids.ToArray();
        public IEnumerator GetEnumerator() => ids.Select(i => new SelectedObject(i)).ToList().GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>A DXF group filter as selection uses it: groups, -4 operators (&lt;and &lt;or &lt;not &lt;xor, relational and bit tests), wildcard strings.</summary>
    public class SelectionFilter
    {
        private readonly TypedValue[] values;
        public SelectionFilter(TypedValue[] value) { values = value ?? new TypedValue[0]; }
        public TypedValue[] GetFilter() => values;

        internal bool Matches(Entity e) { int i = 0; return Group(e, ref i, "and"); }

        private bool Group(Entity e, ref int i, string op)
        {
            var results = new List<bool>();
            while (i < values.Length)
            {
                var tv = values[i];
                if (tv.TypeCode == -4 && tv.Value is string s)
                {
                    var ls = s.Trim().ToLowerInvariant(); i++;
                    if (ls is "<and" or "<or" or "<not" or "<xor") { results.Add(Group(e, ref i, ls.Substring(1))); continue; }
                    if (ls is "and>" or "or>" or "not>" or "xor>") break;
                    results.Add(i < values.Length && Test(e, values[i], ls)); i++;
                    continue;
                }
                results.Add(Test(e, tv, "=")); i++;
            }
            return op switch { "or" => results.Any(x => x), "not" => !results.All(x => x), "xor" => results.Count(x => x) == 1, _ => results.All(x => x) };
        }

        private static bool Test(Entity e, TypedValue tv, string rel)
        {
            if (rel == "*") return true;
            if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
            {
                var xd = e.XData?.AsArray() ?? new TypedValue[0];
                return xd.Any(x => x.TypeCode == tv.TypeCode && Wildcard.Match((string)x.Value, (string)tv.Value));
            }
            var v = e.Dxf(tv.TypeCode);
            if (v == null) return false;
            if (v is string sv)
            {
                bool m = Wildcard.Match(sv, Convert.ToString(tv.Value, CultureInfo.InvariantCulture));
                return rel is "!=" or "/=" or "<>" ? !m : m;
            }
            if (v is Point3d || tv.Value is Point3d) return rel == "=" && Equals(v, tv.Value);
            double a = Convert.ToDouble(v, CultureInfo.InvariantCulture), b = Convert.ToDouble(tv.Value, CultureInfo.InvariantCulture);
            return rel switch
            {
                "=" => a == b, "!=" or "/=" or "<>" => a != b, "<" => a < b, "<=" => a <= b, ">" => a > b, ">=" => a >= b,
                "&" => ((long)a & (long)b) != 0, "&=" => ((long)a & (long)b) == (long)b, _ => false
            };
        }
    }

    /// <summary>The host's wildcards: * ? # @ . ~ [..] [~..] ` and comma-separated alternatives, without regard to case.</summary>
    public static class Wildcard
    {
        public static bool Match(string text, string pattern)
        {
            foreach (var alt in Split(pattern ?? ""))
            {
                bool neg = alt.StartsWith("~"); var p = neg ? alt.Substring(1) : alt;
                var rx = new System.Text.StringBuilder("^");
                for (int i = 0; i < p.Length; i++)
                {
                    char c = p[i];
                    switch (c)
                    {
                        case '*': rx.Append(".*"); break;
                        case '?': rx.Append('.'); break;
                        case '#': rx.Append("[0-9]"); break;
                        case '@': rx.Append("[A-Za-z]"); break;
                        case '.': rx.Append("[^A-Za-z0-9]"); break;
                        case '`': if (i + 1 < p.Length) rx.Append(Regex.Escape(p[++i].ToString())); break;
                        case '[':
                            int end = p.IndexOf(']', i + 1); if (end < 0) { rx.Append("\\["); break; }
                            var set = p.Substring(i + 1, end - i - 1); i = end;
                            rx.Append(set.StartsWith("~") ? "[^" + Regex.Escape(set.Substring(1)).Replace("\\-", "-") + "]" : "[" + Regex.Escape(set).Replace("\\-", "-") + "]"); break;
                        default: rx.Append(Regex.Escape(c.ToString())); break;
                    }
                }
                bool m = Regex.IsMatch(text ?? "", rx.Append('$').ToString(), RegexOptions.IgnoreCase | RegexOptions.Singleline);
                if (m != neg) return true;
            }
            return false;
        }
        private static IEnumerable<string> Split(string pattern)
        {
            var cur = new System.Text.StringBuilder();
            for (int i = 0; i < pattern.Length; i++)
            {
                if (pattern[i] == '`' && i + 1 < pattern.Length) { cur.Append(pattern[i]).Append(pattern[++i]); continue; }
                if (pattern[i] == ',') { yield return cur.ToString(); cur.Clear(); continue; }
                cur.Append(pattern[i]);
            }
            yield return cur.ToString();
        }
    }


    /// <summary>
    /// The editor of a document. Prompts take their answers from <see cref="AnswerSource"/>: given the prompt text it returns the
    /// answer line, null for a cancel (Esc). An empty line is Enter. Points are "x,y[,z]"; a selection is "ALL", "L" (last) or handles.
    /// </summary>
    public class Editor
    {
        public static Func<string, string> AnswerSource { get; set; } = prompt => { Console.Write(prompt + " "); return Console.ReadLine(); };
        private readonly Document doc;
        private List<ObjectId> implied = new List<ObjectId>();
        private List<ObjectId> previous = new List<ObjectId>();
        internal Editor(Document doc) { this.doc = doc; }
        public Document Document => doc;
        public bool IsQuiescent => doc.CommandInProgress == "";
        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        /// <summary>
        /// Writes to the console rather than the host's command line, and never adds a line break
        /// of its own.
        /// </summary>
        public void WriteMessage(string message) => Console.Write(message);
        public void WriteMessage(string message, params object[] parameter) => Console.Write(parameter == null || parameter.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, parameter));
        /// <summary>
        /// Does nothing in this stub; the host regenerates the drawing display.
        /// </summary>
        public void Regen() { }
        /// <summary>
        /// Does nothing in this stub; the host redraws the screen.
        /// </summary>
        public void UpdateScreen() { }

        private string Ask(string prompt) => AnswerSource?.Invoke(prompt);
        private PromptStatus? Common(string answer, PromptOptions o, out string keyword)
        {
            keyword = null;
            if (answer == null) return PromptStatus.Cancel;
            if (o.Keywords.Count > 0 && (keyword = o.Keywords.Match(answer.Trim())) != null) return PromptStatus.Keyword;
            return null;
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));
        public PromptPointResult GetCorner(string message, Point3d basePoint) => GetPoint(new PromptPointOptions(message) { UseBasePoint = true, BasePoint = basePoint });
        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                var st = Common(a, options, out var kw);
                if (st != null) return new PromptPointResult(st.Value, kw, default);
                if (a.Trim() == "") { if (options.AllowNone) return new PromptPointResult(PromptStatus.None, "", default); continue; }
                if (TryPoint(a, out var p)) { PointMonitor?.Invoke(this, new PointMonitorEventArgs(p)); return new PromptPointResult(PromptStatus.OK, "", p); }
                if (options.AllowArbitraryInput) return new PromptPointResult(PromptStatus.Keyword, a, default);
                WriteMessage("\nInvalid point.\n");
            }
        }

        internal static bool TryPoint(string s, out Point3d p)
        {
            var parts = s.Split(',').Select(x => double.TryParse(x.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
            p = parts.Length is 2 or 3 && parts.All(d => !double.IsNaN(d)) ? new Point3d(parts[0], parts[1], parts.Length == 3 ? parts[2] : 0) : default;
            return parts.Length is 2 or 3 && parts.All(d => !double.IsNaN(d));
        }

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));
        public PromptResult GetString(PromptStringOptions options)
        {
            var a = Ask(options.Text);
            if (a == null) return new PromptResult(PromptStatus.Cancel, "");
            if (!options.AllowSpaces) a = a.Trim().Split(' ')[0];
            if (a == "" && options.UseDefaultValue) a = options.DefaultValue;
            return new PromptResult(PromptStatus.OK, a);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            var o = new PromptKeywordOptions(message); foreach (var k in globalKeywords) o.Keywords.Add(k); return GetKeywords(o);
        }
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                if (a == null) return new PromptResult(PromptStatus.Cancel, "");
                a = a.Trim();
                if (a == "") { if (options.Keywords.Default != null) return new PromptResult(PromptStatus.OK, options.Keywords.Default); if (options.AllowNone) return new PromptResult(PromptStatus.None, ""); continue; }
                var kw = options.Keywords.Match(a);
                if (kw != null) return new PromptResult(PromptStatus.OK, kw);
                if (options.AllowArbitraryInput) return new PromptResult(PromptStatus.OK, a);
                WriteMessage("\nInvalid option keyword.\n");
            }
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));
        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                var st = Common(a, options, out var kw);
                if (st != null) return new PromptIntegerResult(st.Value, kw, 0);
                if (a.Trim() == "") { if (options.UseDefaultValue) return new PromptIntegerResult(PromptStatus.OK, "", options.DefaultValue); if (options.AllowNone) return new PromptIntegerResult(PromptStatus.None, "", 0); continue; }
                if (int.TryParse(a.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) && (v != 0 || options.AllowZero) && (v >= 0 || options.AllowNegative) && v >= options.LowerLimit && v <= options.UpperLimit)
                    return new PromptIntegerResult(PromptStatus.OK, "", v);
                WriteMessage("\nRequires an integer value.\n");
            }
        }

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));
        public PromptDoubleResult GetDouble(PromptDoubleOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                var st = Common(a, options, out var kw);
                if (st != null) return new PromptDoubleResult(st.Value, kw, 0);
                if (a.Trim() == "") { if (options.UseDefaultValue) return new PromptDoubleResult(PromptStatus.OK, "", options.DefaultValue); if (options.AllowNone) return new PromptDoubleResult(PromptStatus.None, "", 0); continue; }
                if (double.TryParse(a.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && (v != 0 || options.AllowZero) && (v >= 0 || options.AllowNegative))
                    return new PromptDoubleResult(PromptStatus.OK, "", v);
                WriteMessage("\nRequires a numeric value.\n");
            }
        }

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var a = Ask(options.Text);
                var st = Common(a, options, out var kw);
                if (st != null) return new PromptEntityResult(st.Value, kw, ObjectId.Null);
                if (a.Trim() == "") { if (options.AllowNone) return new PromptEntityResult(PromptStatus.None, "", ObjectId.Null); continue; }
                var ids = Resolve(a);
                if (ids.Count == 1)
                return new PromptEntityResult(PromptStatus.OK, "", ids[0]);
                WriteMessage("\nNothing selected.\n");
            }
        }

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            if (implied.Count > 0 && doc.CommandInProgress != "") return Done(implied.Where(id => Accept(id, filter)), true);
            var picked = new List<ObjectId>();
            while (true)
            {
                var a = Ask(options.MessageForAdding + (options.Keywords.Count > 0 ? " " + options.Keywords.Display : ""));
                if (a == null) return new PromptSelectionResult(PromptStatus.Cancel, null);
                a = a.Trim();
                if (a == "") break;
                if (options.Keywords.Match(a) is string keyword) { options.RaiseKeywordInput(keyword); continue; }
                var named = Resolve(a);
                var added = named.Where(id => Accept(id, filter) && !picked.Contains(id)).Distinct().ToArray();
                if (added.Length > 0)
                {
                    var e = new SelectionAddedEventArgs(SelectionSet.FromObjectIds(added));
                    SelectionAdded?.Invoke(this, e);
                    added = added.Where((id, i) => !e.Removed.Contains(i)).ToArray();
                }
                picked.AddRange(added);
                if (options.SingleOnly) break;
            }
            return Done(picked, true);
        }
        private PromptSelectionResult Done(IEnumerable<ObjectId> ids, bool remember)
        {
            var l = ids.ToList(); if (remember && l.Count > 0) previous = l;
            return l.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(l.ToArray()));
        }
        private static bool Accept(ObjectId id, SelectionFilter filter) => id.IsValid && !id.IsErased && id.Obj is Entity e && (filter == null || filter.Matches(e));

        /// <summary>The entities of the current space that an answer names: ALL, L (last), P (previous) or handles.</summary>
        private List<ObjectId> Resolve(string answer)
        {
            var space = ((BlockTableRecord)doc.Database.CurrentSpaceId.Obj).ToList();
            var r = new List<ObjectId>();
            foreach (var t in answer.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (t.Equals("ALL", StringComparison.OrdinalIgnoreCase)) r.AddRange(space);
                else if (t.Equals("L", StringComparison.OrdinalIgnoreCase)) { if (space.Count > 0) r.Add(space[^1]); }
                else if (t.Equals("P", StringComparison.OrdinalIgnoreCase)) r.AddRange(previous);
                else if (long.TryParse(t, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var h) && doc.Database.TryGetObjectId(new Handle(h), out var id) && !id.IsErased) r.Add(id);
            }
            return r;
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            var db = doc.Database; var bt = (BlockTable)db.BlockTableId.Obj;
            var ids = bt.Where(b => ((BlockTableRecord)b.Obj).IsLayout).SelectMany(b => (BlockTableRecord)b.Obj);
            return Done(ids.Where(id => Accept(id, filter)), false);
        }
        public PromptSelectionResult SelectImplied() => Done(implied, false);
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2) => SelectCrossingWindow(pt1, pt2, null);
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter) => SelectBox(pt1, pt2, filter, true);
        private PromptSelectionResult SelectBox(Point3d a, Point3d b, SelectionFilter filter, bool crossing)
        {
            var box = Extents3d.Of(new[] { a, b });
            bool In(ObjectId id)
            {
                if (!((Entity)id.Obj).TryExtents(out var e)) return false;
                return crossing ? e.MinPoint.X <= box.MaxPoint.X && e.MaxPoint.X >= box.MinPoint.X && e.MinPoint.Y <= box.MaxPoint.Y && e.MaxPoint.Y >= box.MinPoint.Y
                    : e.MinPoint.X >= box.MinPoint.X && e.MaxPoint.X <= box.MaxPoint.X && e.MinPoint.Y >= box.MinPoint.Y && e.MaxPoint.Y <= box.MaxPoint.Y;
            }
            return Done(((BlockTableRecord)doc.Database.CurrentSpaceId.Obj).Where(id => Accept(id, filter) && In(id)), false);
        }
        public void SetImpliedSelection(ObjectId[] selectedObjects) { implied = (selectedObjects ?? new ObjectId[0]).ToList(); }
        public void SetImpliedSelection(SelectionSet selectionSet) => SetImpliedSelection(selectionSet?.GetObjectIds());

        /// <summary>Runs a command with its answers through the host program's command runner.</summary>
        public void Command(params object[] parameter) => ApplicationServices.Core.Application.CommandRunner?.Invoke(doc, parameter.Select(Format).ToArray());
        private static string Format(object o) => o switch
        {
            null => "", Point3d p => FormattableString.Invariant($"{p.X},{p.Y},{p.Z}"), Point2d p => FormattableString.Invariant($"{p.X},{p.Y}"),
            ObjectId id => id.Handle.ToString(), IFormattable f => f.ToString(null, CultureInfo.InvariantCulture), _ => o.ToString()
        };

        public PromptFileNameResult GetFileNameForSave(PromptSaveFileOptions options)
        {
            var a = Ask(options.Message);
            if (a == null) return new PromptFileNameResult(PromptStatus.Cancel, "");
            a = a.Trim();
            if (a == "") a = options.InitialFileName == null ? "" : System.IO.Path.Combine(options.InitialDirectory ?? "", options.InitialFileName);
            return new PromptFileNameResult(a == "" ? PromptStatus.None : PromptStatus.OK, a);
        }

        /// <summary>The screen point of a drawing point: the current view's height fills the screen's height in pixels (SCREENSIZE), whatever the view's size.</summary>
        public System.Windows.Point PointToScreen(Point3d pt, int viewportNumber)
            => new System.Windows.Point((pt.X - view.CenterPoint.X + view.Width / 2) * ScreenScale, (view.CenterPoint.Y + view.Height / 2 - pt.Y) * ScreenScale);
        /// <summary>
        /// The viewport number passed to PointToScreen plays no part in this stub, which always
        /// maps through the one current view; the host maps through the viewport that the number
        /// names.
        /// </summary>
        private double ScreenScale => ((Point2d)ApplicationServices.Core.Application.GetSystemVariable("SCREENSIZE")).Y / view.Height;

        /// <summary>The smallest closed curve of the current space around the point, as a new closed polyline.</summary>
        public DBObjectCollection TraceBoundary(Point3d seedPoint, bool detectIslands = false)
        {
            // The detectIslands argument is ignored, so no island boundaries are ever returned,
            // while the host given true also traces the islands inside the outer boundary.
            var r = new DBObjectCollection();
            var best = ((BlockTableRecord)doc.Database.CurrentSpaceId.Obj).Select(id => id.Obj).OfType<Curve>().Where(c => c.Closed && Inside(c.Path.Flatten(), seedPoint)).OrderBy(c => c.Area).FirstOrDefault();
            if (best == null) return r;
            var path = best.Path;
            if (path.P.Count > 2 && path.P[0].IsEqualTo(path.P[^1])) path.P.RemoveAt(path.P.Count - 1);
            var boundary = Polyline.FromPath(path, best);
            boundary.Closed = true;
            r.Add(boundary);
            return r;
        }
        private static bool Inside(List<Point3d> pts, Point3d p)
        {
            bool inside = false;
            for (int i = 0, j = pts.Count - 1; i < pts.Count; j = i++)
                if ((pts[i].Y > p.Y) != (pts[j].Y > p.Y) && p.X < (pts[j].X - pts[i].X) * (p.Y - pts[i].Y) / (pts[j].Y - pts[i].Y) + pts[i].X) inside = !inside;
            return inside;
        }

        private ViewTableRecord view = new ViewTableRecord { Height = 10, Width = 10 };
        public ViewTableRecord GetCurrentView() => view;
        public void SetCurrentView(ViewTableRecord value) { view = new ViewTableRecord { CenterPoint = value.CenterPoint, Height = value.Height, Width = value.Width, Target = value.Target, ViewDirection = value.ViewDirection }; doc.RaiseViewChanged(); }

        public event PointMonitorEventHandler PointMonitor;
        public event EventHandler EnteringQuiescentState;
        /// <summary>The host program raises EnteringQuiescentState when the command line is free again.</summary>
        public void RaiseEnteringQuiescentState() => EnteringQuiescentState?.Invoke(this, EventArgs.Empty);
        public event SelectionAddedEventHandler SelectionAdded;
    }

    public class InputPointContext { internal InputPointContext(Point3d p) { RawPoint = p; } public Point3d RawPoint { get; } }
    public class PointMonitorEventArgs : EventArgs { internal PointMonitorEventArgs(Point3d p) { Context = new InputPointContext(p); } public InputPointContext Context { get; } }
    public delegate void PointMonitorEventHandler(object sender, PointMonitorEventArgs e);
    public class SelectionAddedEventArgs : EventArgs
    {
        internal SelectionAddedEventArgs(SelectionSet added) { AddedObjects = added; }
        public SelectionSet AddedObjects { get; }
        internal readonly HashSet<int> Removed = new HashSet<int>();
        /// <summary>Takes the added object at this index out of the selection; indexes do not shift.</summary>
        public void Remove(int index) => Removed.Add(index);
    }
    public delegate void SelectionAddedEventHandler(object sender, SelectionAddedEventArgs e);
}
