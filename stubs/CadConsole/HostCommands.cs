// Console stand-in for the CAD host program's command line: the host's own commands that give the plug-ins input and show their output.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;

namespace CadConsole
{
    internal static class HostCommands
    {
        private static Document Doc => Application.DocumentManager.MdiActiveDocument;
        private static Editor Ed => Doc.Editor;

        private static void Append(Entity e)
        {
            var db = Doc.Database;
            using (var tr = db.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
                e.SetDatabaseDefaults(db);
                space.AppendEntity(e);
                tr.AddNewlyCreatedDBObject(e, true);
                tr.Commit();
            }
        }

        /// <summary>Points until Enter (or a cancel); "C" closes once there are two.</summary>
        private static List<Point3d> Points(out bool closed)
        {
            var pts = new List<Point3d>(); closed = false;
            var first = Ed.GetPoint("\nSpecify start point:");
            if (first.Status != PromptStatus.OK) return pts;
            pts.Add(first.Value);
            while (true)
            {
                // Only Close is offered here. AutoCAD's LINE and PLINE also take Undo.
                var r = Ed.GetPoint(new PromptPointOptions("\nSpecify next point or [Close]:", "Close") { AllowNone = true, UseBasePoint = true, BasePoint = pts[^1] });
                if (r.Status == PromptStatus.Keyword && pts.Count >= 2) { closed = true; return pts; }
                if (r.Status == PromptStatus.OK) pts.Add(r.Value);
                else if (r.Status != PromptStatus.Keyword) return pts;
            }
        }

        [CommandMethod("LINE")]
        public static void Line()
        {
            var pts = Points(out bool closed);
            if (closed) pts.Add(pts[0]);
            for (int i = 1; i < pts.Count; i++) Append(new Line(pts[i - 1], pts[i]));
        }

        [CommandMethod("PLINE")]
        public static void Pline()
        {
            // Straight segments only. AutoCAD's PLINE also offers Arc, Width and more.
            var pts = Points(out bool closed);
            if (pts.Count < 2) return;
            var pl = new Polyline { Closed = closed, Elevation = pts[0].Z };
            for (int i = 0; i < pts.Count; i++) pl.AddVertexAt(i, new Point2d(pts[i].X, pts[i].Y), 0, 0, 0);
            Append(pl);
        }

        [CommandMethod("POINT")]
        public static void Point()
        {
            var r = Ed.GetPoint("\nSpecify a point:");
            if (r.Status == PromptStatus.OK) Append(new DBPoint(r.Value));
        }

        /// <summary>The civil extension's command that places a COGO point at a location.</summary>
        [CommandMethod("AECCCREATEPOINTMANUAL")]
        public static void CreatePointManual()
        {
            var r = Ed.GetPoint("\nSpecify location:");
            if (r.Status != PromptStatus.OK) return;
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                CivilDocument.GetCivilDocument(Doc.Database).CogoPoints.Add(r.Value, true);
                tr.Commit();
            }
        }

        [CommandMethod("CIRCLE")]
        public static void Circle()
        {
            // Center and radius only. AutoCAD's CIRCLE also offers 3P, 2P, Ttr and Diameter.
            var c = Ed.GetPoint("\nSpecify center point for circle:");
            if (c.Status != PromptStatus.OK) return;
            var r = Ed.GetDouble(new PromptDoubleOptions("\nSpecify radius of circle:") { AllowZero = false, AllowNegative = false });
            if (r.Status == PromptStatus.OK) Append(new Circle(c.Value, Vector3d.ZAxis, r.Value));
        }

        /// <summary>
        /// The last height is kept in this field, where AutoCAD uses TEXTSIZE. One line is read per
        /// command, while AutoCAD's TEXT goes on until an empty line.
        /// </summary>
        private static double textHeight = 0.2;

        [CommandMethod("TEXT")]
        public static void Text()
        {
            var p = Ed.GetPoint("\nSpecify start point of text:");
            if (p.Status != PromptStatus.OK) return;
            var h = Ed.GetDouble(new PromptDoubleOptions("\nSpecify height <" + Num(textHeight) + ">:") { UseDefaultValue = true, DefaultValue = textHeight, AllowZero = false, AllowNegative = false });
            if (h.Status != PromptStatus.OK) return;
            var a = Ed.GetDouble(new PromptDoubleOptions("\nSpecify rotation angle of text <0>:") { UseDefaultValue = true });
            if (a.Status != PromptStatus.OK) return;
            var s = Ed.GetString(new PromptStringOptions("\nEnter text:") { AllowSpaces = true });
            if (s.Status != PromptStatus.OK) return;
            textHeight = h.Value;
            Append(new DBText { Position = p.Value, Height = h.Value, Rotation = a.Value * Math.PI / 180, TextString = s.StringResult });
        }

        [CommandMethod("-LAYER")]
        public static void Layer()
        {
            while (true)
            {
                // Only Make and Set are offered. AutoCAD's -LAYER has many more options.
                var k = Ed.GetKeywords(new PromptKeywordOptions("\nEnter an option [Make/Set]:", "Make Set") { AllowNone = true });
                if (k.Status != PromptStatus.OK) return;
                bool make = k.StringResult == "Make";
                var n = Ed.GetString(new PromptStringOptions(make ? "\nEnter name for new layer (becomes the current layer):" : "\nEnter layer name to make current:") { AllowSpaces = true });
                if (n.Status != PromptStatus.OK || n.StringResult == "") continue;
                var db = Doc.Database;
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
                    if (!lt.Has(n.StringResult))
                    {
                        if (!make) { Ed.WriteMessage("\nCannot find layer \"" + n.StringResult + "\".\n"); continue; }
                        lt.UpgradeOpen();
                        var rec = new LayerTableRecord { Name = n.StringResult };
                        lt.Add(rec);
                        tr.AddNewlyCreatedDBObject(rec, true);
                    }
                    tr.Commit();
                }
                Application.SetSystemVariable("CLAYER", n.StringResult);
            }
        }

        /// <summary>The selected entities with their type, layer, handle, geometry and xdata.</summary>
        [CommandMethod("LIST")]
        public static void List()
        {
            var sel = Ed.GetSelection();
            if (sel.Status != PromptStatus.OK) return;
            var w = new StringBuilder();
            void Pt(string label, Point3d p) => w.Append($"  {label}  X={Num(p.X)}  Y={Num(p.Y)}  Z={Num(p.Z)}\n");
            void Val(string label, double v) => w.Append($"  {label}  {Num(v)}\n");
            using (var tr = Doc.Database.TransactionManager.StartTransaction())
            {
                foreach (var id in sel.Value.GetObjectIds())
                {
                    var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
                    w.Append($"\n{e.GetRXClass().DxfName}  Layer: \"{e.Layer}\"  Handle = {e.Handle}\n");
                    switch (e)
                    {
                        case Line l: Pt("from point", l.StartPoint); Pt("to point", l.EndPoint); Val("length", l.Length); break;
                        case Polyline pl:
                            w.Append(pl.Closed ? "  Closed\n" : "  Open\n");
                            for (int i = 0; i < pl.NumberOfVertices; i++) { Pt("at point", pl.GetPoint3dAt(i)); if (pl.GetBulgeAt(i) != 0) Val("bulge", pl.GetBulgeAt(i)); }
                            Val(pl.Closed ? "perimeter" : "length", pl.Length); if (pl.Closed) Val("area", pl.Area); break;
                        case Circle c: Pt("center point", c.Center); Val("radius", c.Radius); Val("area", c.Area); break;
                        case DBPoint p: Pt("at point", p.Position); break;
                        case DBText t: w.Append($"  text  \"{t.TextString}\"\n"); Pt("start point", t.Position); Val("height", t.Height); Val("rotation", t.Rotation * 180 / Math.PI); break;
                        default: if (e.Bounds is Extents3d x) { Pt("extents min", x.MinPoint); Pt("extents max", x.MaxPoint); } break;
                    }
                    var xd = e.XData?.AsArray();
                    if (xd != null) w.Append("  xdata").Append(string.Concat(xd.Select(tv => $" ({tv.TypeCode} . {LispText.Format(new[] { tv })})"))).Append('\n');
                }
                tr.Commit();
            }
            Ed.WriteMessage(w.ToString());
        }

        [CommandMethod("SAVEAS")]
        public static void SaveAs()
        {
            var r = Ed.GetString(new PromptStringOptions("\nSave drawing as:") { AllowSpaces = true });
            if (r.Status != PromptStatus.OK || r.StringResult == "") return;
            Doc.Database.SaveAs(Path.GetFullPath(r.StringResult), DwgVersion.Current);
            Doc.Name = Doc.Database.Filename;
            Ed.WriteMessage("\nSaved " + Doc.Database.Filename + "\n");
        }

        [CommandMethod("OPEN")]
        public static void Open()
        {
            var r = Ed.GetString(new PromptStringOptions("\nEnter name of drawing to open:") { AllowSpaces = true });
            if (r.Status == PromptStatus.OK && r.StringResult != "") Application.DocumentManager.Open(Path.GetFullPath(r.StringResult));
        }

        private static string Num(double v) => v.ToString("F" + Doc.Database.Luprec, CultureInfo.InvariantCulture);
    }
}
