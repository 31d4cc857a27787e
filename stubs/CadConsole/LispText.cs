// Console stand-in for the CAD host program's command line: LISP call text to typed values, and results back to LISP form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace CadConsole
{
    public static class LispText
    {
        private static TypedValue L(LispDataType t, object v = null) => new TypedValue((int)t, v);

        /// <summary>"(name arg ...)" as the function name (text) then its arguments: strings, integers, reals, nil, T, lists ('(..) or (..), dotted pairs;
        /// two or three reals make a point), and the entity calls (handent "h"), (entlast), (ssget ["X"]).</summary>
        public static TypedValue[] Parse(string text, Editor ed)
        {
            var tokens = Regex.Matches(text, @"""(?:\\.|[^""\\])*""|[()']|[^\s()']+").Select(m => m.Value).ToList();
            int i = 0;
            if (tokens.Count < 2 || tokens[i++] != "(") throw new FormatException("malformed list");
            var r = new List<TypedValue> { L(LispDataType.Text, tokens[i++]) };
            while (i < tokens.Count && tokens[i] != ")") r.AddRange(Arg(tokens, ref i, ed));
            if (i >= tokens.Count) throw new FormatException("malformed list on input");
            return r.ToArray();
        }

        private static IEnumerable<TypedValue> Arg(List<string> t, ref int i, Editor ed)
        {
            var s = t[i++];
            if (s == "'") return Arg(t, ref i, ed);
            if (s == "(")
            {
                switch (t[i].ToLowerInvariant())
                {
                    case "handent": i += 2; return One(ed.Document.Database.TryGetObjectId(new Handle(Convert.ToInt64(t[i - 1].Trim('"'), 16)), out var id) ? L(LispDataType.ObjectId, id) : L(LispDataType.Nil), t, ref i);
                    case "entlast": i++; var last = ((BlockTableRecord)ed.Document.Database.CurrentSpaceId.GetObject(OpenMode.ForRead)).LastOrDefault(); return One(last.IsNull ? L(LispDataType.Nil) : L(LispDataType.ObjectId, last), t, ref i);
                    case "ssget":
                        i++; var all = t[i] != ")"; if (all) i++;
                        var set = (all ? ed.SelectAll() : ed.GetSelection()).Value;
                        return One(set == null ? L(LispDataType.Nil) : L(LispDataType.SelectionSet, set), t, ref i);
                }
                var items = new List<TypedValue>(); bool dotted = false;
                while (i < t.Count && t[i] != ")")
                {
                    if (t[i] == ".") { dotted = true; i++; continue; }
                    items.AddRange(Arg(t, ref i, ed));
                }
                i++;
                if (!dotted && items.Count is 2 or 3 && items.All(v => v.TypeCode == (int)LispDataType.Double))
                    return new[] { items.Count == 2 ? L(LispDataType.Point2d, new Point2d((double)items[0].Value, (double)items[1].Value))
                        : L(LispDataType.Point3d, new Point3d((double)items[0].Value, (double)items[1].Value, (double)items[2].Value)) };
                return items.Prepend(L(LispDataType.ListBegin)).Append(L(dotted ? LispDataType.DottedPair : LispDataType.ListEnd));
            }
            if (s.StartsWith("\"")) return new[] { L(LispDataType.Text, Regex.Unescape(s.Substring(1, s.Length - 2))) };
            if (s.Equals("nil", StringComparison.OrdinalIgnoreCase)) return new[] { L(LispDataType.Nil) };
            if (s.Equals("T", StringComparison.OrdinalIgnoreCase)) return new[] { L(LispDataType.T_atom) };
            if (int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var n))
                return new[] { n >= short.MinValue && n <= short.MaxValue ? L(LispDataType.Int16, (short)n) : L(LispDataType.Int32, n) };
            if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return new[] { L(LispDataType.Double, d) };
            throw new FormatException("bad argument: " + s);
        }

        private static TypedValue[] One(TypedValue v, List<string> t, ref int i)
        {
            if (t[i++] != ")") throw new FormatException("too many arguments");
            return new[] { v };
        }

        /// <summary>The typed values of what a LISP function returned, as the host converts it.</summary>
        public static TypedValue[] ToValues(object r) => r switch
        {
            null => new TypedValue[0],
            ResultBuffer rb => rb.AsArray(),
            TypedValue tv => new[] { tv },
            bool b => new[] { L(b ? LispDataType.T_atom : LispDataType.Nil) },
            string s => new[] { L(LispDataType.Text, s) },
            short s => new[] { L(LispDataType.Int16, s) },
            int or long => new[] { L(LispDataType.Int32, Convert.ToInt32(r)) },
            double or float => new[] { L(LispDataType.Double, Convert.ToDouble(r)) },
            Point3d => new[] { L(LispDataType.Point3d, r) },
            Point2d => new[] { L(LispDataType.Point2d, r) },
            ObjectId => new[] { L(LispDataType.ObjectId, r) },
            SelectionSet => new[] { L(LispDataType.SelectionSet, r) },
            _ => new[] { L(LispDataType.Text, r.ToString()) }
        };

        /// <summary>Typed values in LISP form: none is nil, one value is itself, several are a list.</summary>
        public static string Format(IEnumerable<TypedValue> values)
        {
            var v = values.ToList(); int i = 0; var items = new List<string>();
            while (i < v.Count) items.Add(Item(v, ref i));
            return items.Count == 0 ? "nil" : items.Count == 1 ? items[0] : "(" + string.Join(" ", items) + ")";
        }

        private static string Item(List<TypedValue> v, ref int i)
        {
            var tv = v[i++];
            switch ((LispDataType)tv.TypeCode)
            {
                case LispDataType.ListBegin:
                    var items = new List<string>();
                    while (i < v.Count && v[i].TypeCode != (int)LispDataType.ListEnd && v[i].TypeCode != (int)LispDataType.DottedPair) items.Add(Item(v, ref i));
                    bool dotted = i < v.Count && v[i++].TypeCode == (int)LispDataType.DottedPair && items.Count > 1;
                    return "(" + (dotted ? string.Join(" ", items.Take(items.Count - 1)) + " . " + items[^1] : string.Join(" ", items)) + ")";
                case LispDataType.Nil: return "nil";
                case LispDataType.T_atom: return "T";
                case LispDataType.Text: return Atom(tv.Value?.ToString());
            }
            return Atom(tv.Value);
        }

        private static string Atom(object o) => o switch
        {
            null => "nil",
            string s => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"",
            double d => Real(d),
            Point3d p => "(" + Real(p.X) + " " + Real(p.Y) + " " + Real(p.Z) + ")",
            Point2d p => "(" + Real(p.X) + " " + Real(p.Y) + ")",
            ObjectId id => "<Entity name: " + id.Handle + ">",
            SelectionSet ss => "<Selection set: " + ss.Count + ">",
            bool b => b ? "T" : "nil",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => o.ToString()
        };

        private static string Real(double d)
        {
            var s = d.ToString("G6", CultureInfo.InvariantCulture);
            return s.Contains('.') || s.Contains('E') ? s : s + ".0";
        }
    }
}
