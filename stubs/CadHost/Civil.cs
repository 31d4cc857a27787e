// Stand-in for the CAD host's .NET API: the civil extension (civil document, COGO points, point groups, user-defined properties, unit settings).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;

namespace Autodesk.Civil
{
    public enum LinearUnitType { Meter = 1, Kilometer = 2, Foot = 3, Inch = 4, Yard = 5, Mile = 6, Millimeter = 7, Centimeter = 8, Decimeter = 9 }
    public enum AreaUnitType { SquareMeter = 1, SquareFoot = 2, Hectare = 3, Acre = 4, SquareYard = 5, SquareKilometer = 6, SquareMile = 7 }
    public enum VolumeUnitType { CubicMeter = 1, CubicFoot = 2, CubicYard = 3 }
    public enum DrawingUnitType { Feet = 1, Meters = 2 }
}

namespace Autodesk.Civil.Settings
{
    public class UnitValue<T> { internal UnitValue(T v) { Value = v; } public T Value { get; } }
    public class AmbientUnitSettings<T> { internal AmbientUnitSettings(T v) { Unit = new UnitValue<T>(v); } public UnitValue<T> Unit { get; } }

    /// <summary>Civil unit settings follow the drawing's units: metric drawings measure in meters, others in feet.</summary>
    public class SettingsAmbient
    {
        private readonly bool metric;
        internal SettingsAmbient(bool metric) { this.metric = metric; }
        private AmbientUnitSettings<LinearUnitType> Linear => new AmbientUnitSettings<LinearUnitType>(metric ? LinearUnitType.Meter : LinearUnitType.Foot);
        public AmbientUnitSettings<LinearUnitType> Distance => Linear;
        public AmbientUnitSettings<LinearUnitType> Elevation => Linear;
        public AmbientUnitSettings<LinearUnitType> Station => Linear;
        public AmbientUnitSettings<LinearUnitType> Coordinate => Linear;
        public AmbientUnitSettings<LinearUnitType> Dimension => Linear;
        public AmbientUnitSettings<AreaUnitType> Area => new AmbientUnitSettings<AreaUnitType>(metric ? AreaUnitType.SquareMeter : AreaUnitType.SquareFoot);
        public AmbientUnitSettings<VolumeUnitType> Volume => new AmbientUnitSettings<VolumeUnitType>(metric ? VolumeUnitType.CubicMeter : VolumeUnitType.CubicFoot);
    }
    public class SettingsUnitZone { internal SettingsUnitZone(bool metric) { DrawingUnits = metric ? DrawingUnitType.Meters : DrawingUnitType.Feet; } public DrawingUnitType DrawingUnits { get; } }
    public class SettingsDrawing
    {
        internal SettingsDrawing(bool metric) { UnitZoneSettings = new SettingsUnitZone(metric); AmbientSettings = new SettingsAmbient(metric); }
        public SettingsUnitZone UnitZoneSettings { get; }
        public SettingsAmbient AmbientSettings { get; }
    }
    public class SettingsRoot { internal SettingsRoot(bool metric) { DrawingSettings = new SettingsDrawing(metric); } public SettingsDrawing DrawingSettings { get; } }
}

namespace Autodesk.Civil.ApplicationServices
{
    /// <summary>The civil side of a drawing: its point groups and point styles live in the named object dictionary, its COGO points in model space.</summary>
    public class CivilDocument : AutoCAD.Runtime.DisposableWrapper
    {
        private static readonly ConditionalWeakTable<Database, CivilDocument> docs = new ConditionalWeakTable<Database, CivilDocument>();
        private readonly Database db;
        private CivilDocument(Database db) { this.db = db; }
        public static CivilDocument GetCivilDocument(Database db) => db == null ? null : docs.GetValue(db, d => new CivilDocument(d));
        public static CivilDocument GetCivilDocument() => GetCivilDocument(AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument?.Database);
        internal DBDictionary Dict(string name)
        {
            var nod = (DBDictionary)db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead);
            return nod.Contains(name) ? (DBDictionary)nod.GetAt(name).GetObject(OpenMode.ForRead) : (DBDictionary)nod.SetAt(name, new DBDictionary()).GetObject(OpenMode.ForRead);
        }
        public PointGroupCollection PointGroups => new PointGroupCollection(this);
        public CogoPointCollection CogoPoints => new CogoPointCollection(db);
        public StylesRoot Styles => new StylesRoot(this);
        public UDPCollection PointUDPs { get; } = new UDPCollection();
        public SettingsRoot Settings => new SettingsRoot(db.Insunits is UnitsValue.Meters or UnitsValue.Millimeters or UnitsValue.Centimeters or UnitsValue.Kilometers or UnitsValue.Decimeters);
    }

    public class StylesRoot
    {
        private readonly CivilDocument doc;
        internal StylesRoot(CivilDocument doc) { this.doc = doc; }
        public ObjectIdCollection PointStyles => new ObjectIdCollection(doc.Dict("AECC_POINT_STYLES").Select(e => e.Value).ToArray());
    }
}

namespace Autodesk.Civil.DatabaseServices.Styles
{
    public class PointStyle : DBObject
    {
        private string name = "";
        public string Name { get => name; set => name = value; }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    public enum AttributeTypeInfoDoubleDataType
    {
        GeneralNumeric = 0, Distance = 1, Elevation = 2, Area = 3, Volume = 4, Coordinate = 5, Station = 6, Dimension = 7, DecimalArea = 8,
        Imperial = 9, Metric = 10, DecimalDegrees = 11, Percentage = 12, DegreesDecimalMinutesSecondsPrecision00 = 13,
        DegreesDecimalMinutesSecondsPrecision0 = 14, DegreesMinutesSecondsRounded = 15
    }

    public abstract class UDP
    {
        protected UDP(string name) { Name = name; }
        public string Name { get; }
    }
    public class UDPString : UDP { public UDPString(string name) : base(name) { } }
    public class UDPInteger : UDP { public UDPInteger(string name) : base(name) { } }
    public class UDPDouble : UDP
    {
        public UDPDouble(string name, AttributeTypeInfoDoubleDataType dataType) : base(name) { DataType = dataType; }
        public AttributeTypeInfoDoubleDataType DataType { get; }
    }
    public class UDPCollection : List<UDP> { }

    /// <summary>A surveyed point with its number, description and user-defined property values.</summary>
    public class CogoPoint : Entity
    {
        private Point3d location, labelLocation;
        private uint pointNumber;
        private string rawDescription = "";
        private double markerRotation;
        private bool labelPinned;
        private ObjectId style;
        private SortedDictionary<string, string> udps = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Point3d Location { get => location; set => location = value; }
        public double Easting { get => location.X; set => location = new Point3d(value, location.Y, location.Z); }
        public double Northing { get => location.Y; set => location = new Point3d(location.X, value, location.Z); }
        public double Elevation { get => location.Z; set => location = new Point3d(location.X, location.Y, value); }
        public double GridEasting => Easting;
        public double GridNorthing => Northing;
        public double Latitude => throw new AutoCAD.Runtime.Exception(AutoCAD.Runtime.ErrorStatus.NotApplicable, "the drawing has no coordinate system");
        public double Longitude => Latitude;
        public Point3d LabelLocation { get => labelPinned ? labelLocation : location; set { labelLocation = value; labelPinned = true; } }
        public bool IsLabelPinned => labelPinned;
        public uint PointNumber { get => pointNumber; set => pointNumber = value; }
        public string RawDescription { get => rawDescription; set => rawDescription = value ?? ""; }
        public double MarkerRotation { get => markerRotation; set => markerRotation = value; }
        public ObjectId StyleId { get => style; set => style = value; }
        public void RecordGraphicsModified(bool setModified) { }
        public double GetUDPValue(UDPDouble udp) => udps.TryGetValue(udp.Name, out var v) ? double.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
        public int GetUDPValue(UDPInteger udp) => udps.TryGetValue(udp.Name, out var v) ? int.Parse(v, System.Globalization.CultureInfo.InvariantCulture) : 0;
        public string GetUDPValue(UDPString udp) => udps.TryGetValue(udp.Name, out var v) ? v : "";
        public void SetUDPValue(UDPDouble udp, double value) => udps[udp.Name] = value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        public void SetUDPValue(UDPInteger udp, int value) => udps[udp.Name] = value.ToString(System.Globalization.CultureInfo.InvariantCulture);
        public void SetUDPValue(UDPString udp, string value) => udps[udp.Name] = value ?? "";
        internal override List<Point3d> Outline() => new List<Point3d> { location };
        internal override void Transform(Matrix3d m) { location = m.Apply(location); labelLocation = m.Apply(labelLocation); }
        internal override object Dxf(int code) => code == 0 ? "AECC_COGO_POINT" : base.Dxf(code);
    }

    public class CogoPointCollection : IEnumerable<ObjectId>
    {
        private readonly Database db;
        internal CogoPointCollection(Database db) { this.db = db; }
        private BlockTableRecord Model => (BlockTableRecord)((BlockTable)db.BlockTableId.GetObject(OpenMode.ForRead))[BlockTableRecord.ModelSpace].GetObject(OpenMode.ForRead);
        private IEnumerable<CogoPoint> Points => Model.Select(id => id.GetObject(OpenMode.ForRead)).OfType<CogoPoint>();
        public int Count => Points.Count();
        /// <summary>A new point with the next free number, in model space on the current layer.</summary>
        public ObjectId Add(Point3d location, bool useNextPointNumberSetting)
        {
            // useNextPointNumberSetting is ignored here: the number is always one above the
            // highest number among the points in model space. For example, points 1, 4 and 6 give
            // 7 next, and an empty drawing gives 1.
            var p = new CogoPoint { Location = location, PointNumber = Points.Select(x => x.PointNumber).DefaultIfEmpty(0u).Max() + 1 };
            p.SetDatabaseDefaults(db);
            var id = Model.AppendEntity(p);
            db.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(p, true);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Points.Select(p => p.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PointGroupQuery { }
    public class StandardPointGroupQuery : PointGroupQuery
    {
        public string IncludeRawDescriptions { get; set; } = "";
        public string QueryString => string.IsNullOrEmpty(IncludeRawDescriptions) ? "" : "(RawDescription='" + IncludeRawDescriptions + "')";
    }

    public class PointGroup : DBObject
    {
        private string name = "", rawDescriptions = "";
        public string Name { get => name; set => name = value; }
        public void SetQuery(PointGroupQuery query) => rawDescriptions = ((StandardPointGroupQuery)query).IncludeRawDescriptions;
        public PointGroupQuery GetQuery() => new StandardPointGroupQuery { IncludeRawDescriptions = rawDescriptions };
    }

    public class PointGroupCollection : IEnumerable<ObjectId>
    {
        private readonly ApplicationServices.CivilDocument doc;
        internal PointGroupCollection(ApplicationServices.CivilDocument doc) { this.doc = doc; }
        /// <summary>
        /// This dictionary starts empty, so a new drawing has no point groups here, unlike Civil
        /// 3D, where every drawing has the _All Points group.
        /// </summary>
        private DBDictionary Dict => doc.Dict("AECC_POINT_GROUPS");
        public int Count => Dict.Count;
        public bool Contains(string name) => Dict.Contains(name);
        public ObjectId this[string name] => Dict.GetAt(name);
        public ObjectId Add(string name)
        {
            var d = Dict; d.UpgradeOpen();
            var g = new PointGroup { Name = name };
            var id = d.SetAt(name, g);
            d.Database.TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(g, true);
            return id;
        }
        public IEnumerator<ObjectId> GetEnumerator() => Dict.Select(e => e.Value).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Autodesk.Aec.DatabaseServices
{
    /// <summary>An architectural object: an entity with a description.</summary>
    public abstract class Entity : AutoCAD.DatabaseServices.Entity
    {
        private string description = "";
        public string Description { get => description; set => description = value ?? ""; }
    }
}

namespace Autodesk.Civil.DatabaseServices
{
    /// <summary>A feature line: a chain of 3d points whose base curve is a 3d polyline.</summary>
    public class FeatureLine : AutoCAD.DatabaseServices.Curve
    {
        private List<Point3d> points = new List<Point3d>();
        public AutoCAD.DatabaseServices.Curve BaseCurve => new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(points.ToArray()), false);
        internal override CPath Path { get { var p = new CPath(0, 0); p.P.AddRange(points.Count == 0 ? new List<Point3d> { Point3d.Origin } : points); p.B.AddRange(p.P.Skip(1).Select(_ => 0.0)); p.E = p.N; return p; } }
        internal override void Transform(Matrix3d m) { points = points.Select(m.Apply).ToList(); }
    }
}
