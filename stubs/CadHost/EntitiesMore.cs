// Stand-in for the CAD host's .NET API: further drawing objects (groups, raster images, draw order, dimensions, leaders, solids, geolocation, contexts).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AnnotativeStates { NotApplicable = 0, False = 1, True = 2 }

    public class Group : DBObject
    {
        private List<ObjectId> members = new List<ObjectId>();
        private string name = "", description = "";
        private bool selectable = true;
        public Group() { }
        public Group(string description, bool selectable) { this.description = description; this.selectable = selectable; }
        public string Name => OwnerId.IsValid && OwnerId.GetObject(OpenMode.ForRead) is DBDictionary d ? d.NameOf(ObjectId) : name;
        public string Description { get => description; set => description = value; }
        public void Append(ObjectId id) { if (!members.Contains(id)) members.Add(id); }
        public void Append(ObjectIdCollection ids) { foreach (ObjectId id in ids) Append(id); }
        public void Clear() => members.Clear();
        public ObjectId[] GetAllEntityIds() => members.Where(id => id.IsValid && !id.IsErased).ToArray();
        public void SetLayer(string layer) { foreach (var id in GetAllEntityIds()) ((Entity)id.GetObject(OpenMode.ForWrite)).Layer = layer; }
        public void SetLayer(ObjectId layerId) { foreach (var id in GetAllEntityIds()) ((Entity)id.GetObject(OpenMode.ForWrite)).LayerId = layerId; }
    }

    /// <summary>The order in which the entities of a block are drawn.</summary>
    public class DrawOrderTable : DBObject
    {
        private List<ObjectId> order = new List<ObjectId>();
        private BlockTableRecord Block => (BlockTableRecord)OwnerId.GetObject(OpenMode.ForRead);
        private List<ObjectId> Current() { var all = Block.ToList(); return order.Where(all.Contains).Concat(all.Where(id => !order.Contains(id))).ToList(); }
        /// <summary>
        /// The mask is ignored in this stub, so the order returned never depends on it; the host
        /// uses it to decide which operations honour the draw order.
        /// </summary>
        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask) => new ObjectIdCollection(Current().ToArray());
        public void MoveToBottom(ObjectIdCollection ids) { var c = Current(); c.RemoveAll(ids.Contains); order = ids.Cast<ObjectId>().Concat(c).ToList(); }
        /// <summary>Puts the objects in the order given, in the places that they take together.</summary>
        public void SetRelativeDrawOrder(ObjectIdCollection ids)
        {
            var c = Current(); var slots = c.Select((id, i) => (id, i)).Where(x => ids.Contains(x.id)).Select(x => x.i).ToList();
            var given = ids.Cast<ObjectId>().Where(c.Contains).ToList();
            for (int k = 0; k < slots.Count; k++) c[slots[k]] = given[k];
            order = c;
        }
    }

    public class RasterImageDef : DBObject
    {
        private string sourceFileName = "";
        private bool loaded;
        private int width, height;
        public string SourceFileName { get => sourceFileName; set => sourceFileName = value; }
        public bool IsLoaded => loaded;
        public Vector2d Size => new Vector2d(width, height);
        /// <summary>Reads the image's size in pixels from its file.</summary>
        public void Load()
        {
            using var img = System.Drawing.Image.FromFile(sourceFileName);
            width = img.Width; height = img.Height; loaded = true;
        }
        public static ObjectId GetImageDictionary(Database db)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            return nod.Contains("ACAD_IMAGE_DICT") ? nod.GetAt("ACAD_IMAGE_DICT") : ObjectId.Null;
        }
        public static ObjectId CreateImageDictionary(Database db)
        {
            var id = GetImageDictionary(db);
            return id.IsNull ? ((DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead)).SetAt("ACAD_IMAGE_DICT", new DBDictionary()) : id;
        }
        /// <summary>The file's name without folder and extension, made a valid dictionary key.</summary>
        public static string SuggestName(DBDictionary imageDictionary, string filePath) => Regex.Replace(Path.GetFileNameWithoutExtension(filePath ?? ""), @"[<>/\\"":;?*|,=`]", "_");
    }

    public class RasterImage : Entity
    {
        private ObjectId imageDef;
        private Point3d origin;
        private Vector3d u = Vector3d.XAxis, v = Vector3d.YAxis;
        private double rotation;
        private bool transparency, show = true;
        private static bool reactors;
        public ObjectId ImageDefId { get => imageDef; set => imageDef = value; }
        public CoordinateSystem3d Orientation { get => new CoordinateSystem3d(origin, u, v); set { origin = value.Origin; u = value.Xaxis; v = value.Yaxis; } }
        public double Rotation { get => rotation; set => rotation = value; }
        public bool ImageTransparency { get => transparency; set => transparency = value; }
        public bool ShowImage { get => show; set => show = value; }
        public static void EnableReactors(bool enable) { reactors = enable; }
        public void AssociateRasterDef(RasterImageDef imageDef) { this.imageDef = imageDef.ObjectId; }
        internal override List<Point3d> Outline() => new List<Point3d> { origin, origin + u, origin + v, origin + u + v };
        internal override void Transform(Matrix3d m) { origin = m.Apply(origin); u = m.Apply(u); v = m.Apply(v); }
    }

    /// <summary>Geolocation of a drawing: its coordinate system and the design point that maps to the reference point.</summary>
    public class GeoLocationData : DBObject
    {
        private string coordinateSystem = "";
        private Point3d designPoint, referencePoint;
        private ObjectId block;
        public string CoordinateSystem { get => coordinateSystem; set => coordinateSystem = value ?? ""; }
    }

    /// <summary>A coordinate system given as well-known text; its EPSG code is read from the text's authority.</summary>
    public class GeoCoordinateSystem
    {
        private GeoCoordinateSystem(string wkt) { WktRepresentation = wkt; }
        public string WktRepresentation { get; }
        public int EPSGcode
        {
            get
            {
                var m = Regex.Match(WktRepresentation, @"AUTHORITY\[""EPSG"",\s*""?(\d+)""?\]\s*\]\s*$", RegexOptions.IgnoreCase);
                return m.Success ? int.Parse(m.Groups[1].Value) : 0;
            }
        }
        /// <summary>
        /// Only well-known text is accepted in this stub and any other input throws, while the host
        /// also accepts a coordinate system's library id.
        /// </summary>
        public static GeoCoordinateSystem Create(string coordSysIdOrFullDef)
        {
            var s = coordSysIdOrFullDef?.Trim() ?? "";
            if (!Regex.IsMatch(s, @"^(PROJCS|GEOGCS|GEOCCS|COMPD_CS)\[", RegexOptions.IgnoreCase)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "not a coordinate system definition");
            return new GeoCoordinateSystem(s);
        }
    }

    public abstract class Dimension : Entity
    {
        private string dimensionText = "";
        public string DimensionText { get => dimensionText; set => dimensionText = value ?? ""; }
        public abstract double Measurement { get; }
        /// <summary>The text shown: the measurement in place of "&lt;&gt;" (or alone when there is no text).</summary>
        public string FormatMeasurement(double measurement, string dimensionText)
        {
            var m = measurement.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(dimensionText) ? m : dimensionText.Replace("<>", m);
        }
    }

    public class MLeader : Entity
    {
        private List<Point3d> vertices = new List<Point3d>();
        [NonSerialized] private MText mtext;
        public MText MText { get => mtext; set => mtext = value; }
        internal override List<Point3d> Outline() => vertices.Concat(mtext?.Outline() ?? new List<Point3d>()).ToList();
        internal override void Transform(Matrix3d m) { vertices = vertices.Select(m.Apply).ToList(); mtext?.Transform(m); }
    }

    /// <summary>Shapes and traces keep their defining points.</summary>
    public class Shape : Entity
    {
        private Point3d position;
        public Point3d Position { get => position; set => position = value; }
        internal override List<Point3d> Outline() => new List<Point3d> { position };
        internal override void Transform(Matrix3d m) { position = m.Apply(position); }
    }
    public class Trace : CornerEntity { }

    /// <summary>Solids, surfaces and meshes: bodies that the stand-in holds only as a bounding box.</summary>
    public abstract class BoxEntity : Entity
    {
        private Point3d min, max;
        internal override List<Point3d> Outline() => new List<Point3d> { min, max };
        internal override void Transform(Matrix3d m) { var e = new Extents3d(min, max); e.TransformBy(m); min = e.MinPoint; max = e.MaxPoint; }
    }
    public class Solid3d : BoxEntity { }
    public class Surface : BoxEntity { }
    public class SubDMesh : BoxEntity { }
    public class PolygonMesh : BoxEntity { }
    public class PolyFaceMesh : BoxEntity { }

    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        private Point2d center;
        private double height = 1, width = 1, twist;
        private Point3d target;
        private Vector3d direction = Vector3d.ZAxis;
        public Point2d CenterPoint { get => center; set => center = value; }
        public double Height { get => height; set => height = value; }
        public double Width { get => width; set => width = value; }
        public Point3d Target { get => target; set => target = value; }
        public Vector3d ViewDirection { get => direction; set => direction = value; }
        public double ViewTwist { get => twist; set => twist = value; }
    }

    public class DatabaseIOEventArgs : EventArgs
    {
        internal DatabaseIOEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }
    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public class ObjectContext : RXObject
    {
        internal ObjectContext(string name) { Name = name; }
        public string Name { get; }
    }

    public class ObjectContextCollection
    {
        internal ObjectContextCollection(Database db) { this.db = db; }
        private readonly Database db;
        public ObjectContext CurrentContext => new ObjectContext(db.Cannoscale.Name);
    }

    public class ObjectContextManager
    {
        private readonly Database db;
        internal ObjectContextManager(Database db) { this.db = db; }
        public ObjectContextCollection GetContextCollection(string collectionName) => collectionName == "ACDB_ANNOTATIONSCALES" ? new ObjectContextCollection(db) : null;
    }
}

namespace Autodesk.AutoCAD.Geometry
{
    public class CircularArc3d : Curve3d
    {
        /// <summary>The arc through three points, flattened.</summary>
        public CircularArc3d(Point3d startPoint, Point3d pointOnArc, Point3d endPoint)
        {
            var c = DatabaseServices.Polyline.Circumcenter(startPoint, pointOnArc, endPoint);
            double a0 = Math.Atan2(startPoint.Y - c.Y, startPoint.X - c.X), am = Math.Atan2(pointOnArc.Y - c.Y, pointOnArc.X - c.X), a1 = Math.Atan2(endPoint.Y - c.Y, endPoint.X - c.X);
            double Ccw(double a) => Fmt.NormAngle(a - a0);
            double sweep = Ccw(am) < Ccw(a1) ? Ccw(a1) : Ccw(a1) - 2 * Math.PI;
            Center = c; Radius = c.DistanceTo(startPoint); Sweep = sweep;
            int n = Math.Max(2, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 64)));
            for (int i = 0; i <= n; i++) { double a = a0 + sweep * i / n; Points.Add(new Point3d(c.X + Radius * Math.Cos(a), c.Y + Radius * Math.Sin(a), startPoint.Z)); }
        }
        public Point3d Center { get; }
        public double Radius { get; }
        public Vector3d Normal => Sweep < 0 ? -Vector3d.ZAxis : Vector3d.ZAxis;
        public Vector3d ReferenceVector => Vector3d.XAxis;
        public double StartAngle { get { double a = Math.Atan2(StartPoint.Y - Center.Y, StartPoint.X - Center.X); return Fmt.NormAngle(Sweep < 0 ? -a : a); } }
        public double EndAngle => StartAngle + Math.Abs(Sweep);
        internal double Sweep;
    }
}

namespace Autodesk.AutoCAD.Internal
{
    public static class ObjectContexts
    {
        /// <summary>
        /// GetContexts always returns an empty list and AddContext does nothing, so contexts added
        /// to an object are never seen again; the host records them on the object.
        /// </summary>
        public static List<DatabaseServices.ObjectContext> GetContexts(DatabaseServices.DBObject obj, string collectionName) => new List<DatabaseServices.ObjectContext>();
        public static void AddContext(DatabaseServices.DBObject obj, DatabaseServices.ObjectContext context) { }
    }
}
