// Stand-in for the map runtime: geometry types, spatial references and the geometry engine (ProjNET and NetTopologySuite do the work).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;
using Newtonsoft.Json.Linq;
using Nts = NetTopologySuite.Geometries;

namespace Esri.ArcGISRuntime.Geometry
{
    public class Unit
    {
        internal Unit(int wkid, string name) { Wkid = wkid; Name = name; }
        public int Wkid { get; }
        public string Name { get; }
    }

    public sealed class LinearUnit : Unit
    {
        internal LinearUnit(int wkid, string name, double metersPerUnit) : base(wkid, name) { MetersPerUnit = metersPerUnit; }
        public double MetersPerUnit { get; }
        public double ConvertTo(LinearUnit outputUnit, double value) => value * MetersPerUnit / outputUnit.MetersPerUnit;
    }

    public sealed class AngularUnit : Unit
    {
        internal AngularUnit(int wkid, string name) : base(wkid, name) { }
    }

    /// <summary>A coordinate system known by its WKID or read from its WKT (ProjNET).</summary>
    public sealed class SpatialReference : IEquatable<SpatialReference>
    {
        private static readonly CoordinateSystemFactory Factory = new CoordinateSystemFactory();
        internal CoordinateSystem System { get; }

        private SpatialReference(int wkid, int verticalWkid, CoordinateSystem cs)
        {
            Wkid = wkid;
            VerticalWkid = verticalWkid;
            System = cs;
        }

        public int Wkid { get; }
        public int VerticalWkid { get; }
        public string WkText => System.WKT;
        public bool IsGeographic => System is GeographicCoordinateSystem;
        public bool IsProjected => System is ProjectedCoordinateSystem;

        public Unit Unit => System is ProjectedCoordinateSystem pcs
            ? new LinearUnit(AuthorityCode(pcs.LinearUnit), pcs.LinearUnit.Name, pcs.LinearUnit.MetersPerUnit)
            : (Unit)new AngularUnit(AuthorityCode(((GeographicCoordinateSystem)System).AngularUnit), ((GeographicCoordinateSystem)System).AngularUnit.Name);

        private static int AuthorityCode(IInfo info) => info.AuthorityCode > 0 && info.AuthorityCode < int.MaxValue ? (int)info.AuthorityCode : 0;

        /// <summary>
        /// This stub knows only WGS 84, Web Mercator and the WGS 84 UTM zones, so every other WKID
        /// counts as invalid and Create throws for it. The runtime accepts every WKID in its
        /// coordinate system catalogue.
        /// </summary>
        private static CoordinateSystem FromWkid(int wkid)
        {
            if (wkid == 4326) return GeographicCoordinateSystem.WGS84;
            if (wkid == 3857 || wkid == 102100 || wkid == 102113) return ProjectedCoordinateSystem.WebMercator;
            if (wkid > 32600 && wkid <= 32660) return ProjectedCoordinateSystem.WGS84_UTM(wkid - 32600, true);
            if (wkid > 32700 && wkid <= 32760) return ProjectedCoordinateSystem.WGS84_UTM(wkid - 32700, false);
            return null;
        }

        public static SpatialReference Create(int wkid) => Create(wkid, 0);

        public static SpatialReference Create(int wkid, int verticalWkid)
        {
            var cs = FromWkid(wkid) ?? throw new ArgumentException($"Invalid WKID {wkid}.", nameof(wkid));
            return new SpatialReference(wkid, verticalWkid, cs);
        }

        public static SpatialReference Create(string wkText)
        {
            CoordinateSystem cs;
            try { cs = Factory.CreateFromWkt(wkText); }
            catch (Exception e) { throw new ArgumentException("Invalid WKT.", nameof(wkText), e); }
            if (cs == null) throw new ArgumentException("Invalid WKT.", nameof(wkText));
            var wkid = AuthorityCode(cs);
            return new SpatialReference(FromWkid(wkid) != null ? wkid : 0, 0, cs);
        }

        public static bool IsValidWkid(int wkid) => FromWkid(wkid) != null;

        public static bool IsValidWkt(string wkText)
        {
            if (string.IsNullOrWhiteSpace(wkText)) return false;
            try { return Factory.CreateFromWkt(wkText) != null; }
            catch { return false; }
        }

        public bool IsEqual(SpatialReference other) => Equals(other);

        public bool Equals(SpatialReference other) =>
            other != null && VerticalWkid == other.VerticalWkid &&
            (Wkid != 0 && other.Wkid != 0 ? Wkid == other.Wkid || System.EqualParams(other.System) : System.EqualParams(other.System));

        public override bool Equals(object obj) => Equals(obj as SpatialReference);
        public override int GetHashCode() => Wkid != 0 ? Wkid : System.Name?.GetHashCode() ?? 0;
        public override string ToString() => Wkid != 0 ? Wkid.ToString() : WkText;
    }

    public static class SpatialReferences
    {
        public static SpatialReference Wgs84 => SpatialReference.Create(4326);
        public static SpatialReference WebMercator => SpatialReference.Create(3857);
    }

    /// <summary>One step of a datum transformation, kept as its WKT.</summary>
    public sealed class GeographicTransformationStep
    {
        public GeographicTransformationStep(int wkid)
        {
            // The stand-in has no transformation catalogue, so a step can only be read from its WKT.
            throw new ArgumentException($"Unknown transformation WKID {wkid}.", nameof(wkid));
        }

        public GeographicTransformationStep(string wkText)
        {
            if (string.IsNullOrWhiteSpace(wkText) || !wkText.TrimStart().StartsWith("GEOGTRAN[", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid transformation WKT.", nameof(wkText));
            WkText = wkText;
            var match = Regex.Match(wkText, @"AUTHORITY\[\s*""[^""]*""\s*,\s*""?(\d+)""?\s*\]\s*\]\s*$");
            Wkid = match.Success ? int.Parse(match.Groups[1].Value) : 0;
        }

        public int Wkid { get; }
        public string WkText { get; }
    }

    public enum GeometryType { Unknown, Point, Envelope, Polyline, Polygon, Multipoint }

    public abstract class Geometry
    {
        protected Geometry(SpatialReference spatialReference) { SpatialReference = spatialReference; }

        public SpatialReference SpatialReference { get; }
        public abstract GeometryType GeometryType { get; }
        internal abstract IEnumerable<MapPoint> AllPoints { get; }
        public bool IsEmpty => !AllPoints.Any();

        public Envelope Extent
        {
            get
            {
                var points = AllPoints.ToList();
                if (points.Count == 0) return new Envelope(double.NaN, double.NaN, double.NaN, double.NaN, SpatialReference);
                return new Envelope(points.Min(p => p.X), points.Min(p => p.Y), points.Max(p => p.X), points.Max(p => p.Y), SpatialReference);
            }
        }

        internal abstract Geometry Map(Func<MapPoint, MapPoint> f, SpatialReference sr);
    }

    public sealed class MapPoint : Geometry
    {
        public MapPoint(double x, double y, SpatialReference spatialReference = null) : this(x, y, double.NaN, spatialReference) { }

        public MapPoint(double x, double y, double z, SpatialReference spatialReference = null) : base(spatialReference)
        {
            X = x; Y = y; Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public bool HasZ => !double.IsNaN(Z);
        public override GeometryType GeometryType => GeometryType.Point;
        internal override IEnumerable<MapPoint> AllPoints { get { if (!double.IsNaN(X)) yield return this; } }
        internal override Geometry Map(Func<MapPoint, MapPoint> f, SpatialReference sr) { var p = f(this); return new MapPoint(p.X, p.Y, p.Z, sr); }
    }

    public sealed class Envelope : Geometry
    {
        public Envelope(double x1, double y1, double x2, double y2, SpatialReference spatialReference = null) : base(spatialReference)
        {
            XMin = Math.Min(x1, x2); XMax = Math.Max(x1, x2);
            YMin = Math.Min(y1, y2); YMax = Math.Max(y1, y2);
        }

        public Envelope(MapPoint corner1, MapPoint corner2) : this(corner1.X, corner1.Y, corner2.X, corner2.Y, corner1.SpatialReference) { }

        public double XMin { get; }
        public double YMin { get; }
        public double XMax { get; }
        public double YMax { get; }
        public double Width => XMax - XMin;
        public double Height => YMax - YMin;
        public MapPoint GetCenter() => new MapPoint((XMin + XMax) / 2, (YMin + YMax) / 2, SpatialReference);
        public override GeometryType GeometryType => GeometryType.Envelope;

        internal override IEnumerable<MapPoint> AllPoints
        {
            get
            {
                if (double.IsNaN(XMin)) yield break;
                yield return new MapPoint(XMin, YMin, SpatialReference);
                yield return new MapPoint(XMax, YMax, SpatialReference);
            }
        }

        /// <summary>The border densified to 64 points a side, as the projected border of an envelope is curved.</summary>
        internal IEnumerable<MapPoint> Border()
        {
            const int n = 64;
            for (int i = 0; i < n; i++) yield return new MapPoint(XMin + Width * i / n, YMin);
            for (int i = 0; i < n; i++) yield return new MapPoint(XMax, YMin + Height * i / n);
            for (int i = 0; i < n; i++) yield return new MapPoint(XMax - Width * i / n, YMax);
            for (int i = 0; i <= n; i++) yield return new MapPoint(XMin, YMax - Height * i / n);
        }

        internal override Geometry Map(Func<MapPoint, MapPoint> f, SpatialReference sr) =>
            IsEmpty ? new Envelope(double.NaN, double.NaN, double.NaN, double.NaN, sr) : new Polygon(new[] { Border().Select(f) }, sr).Extent;
    }

    public abstract class Multipart : Geometry
    {
        protected Multipart(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference) : base(spatialReference)
        {
            Parts = parts.Select(p => (IReadOnlyList<MapPoint>)p.ToList()).ToList();
        }

        public IReadOnlyList<IReadOnlyList<MapPoint>> Parts { get; }
        internal override IEnumerable<MapPoint> AllPoints => Parts.SelectMany(p => p);
    }

    public sealed class Polyline : Multipart
    {
        public Polyline(IEnumerable<MapPoint> points, SpatialReference spatialReference = null) : this(new[] { points }, spatialReference) { }
        public Polyline(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference = null) : base(parts, spatialReference) { }
        public override GeometryType GeometryType => GeometryType.Polyline;
        internal override Geometry Map(Func<MapPoint, MapPoint> f, SpatialReference sr) => new Polyline(Parts.Select(p => p.Select(f)), sr);
    }

    public sealed class Polygon : Multipart
    {
        public Polygon(IEnumerable<MapPoint> points, SpatialReference spatialReference = null) : this(new[] { points }, spatialReference) { }
        public Polygon(IEnumerable<IEnumerable<MapPoint>> parts, SpatialReference spatialReference = null) : base(parts, spatialReference) { }
        public override GeometryType GeometryType => GeometryType.Polygon;
        internal override Geometry Map(Func<MapPoint, MapPoint> f, SpatialReference sr) => new Polygon(Parts.Select(p => p.Select(f)), sr);
    }

    public sealed class Multipoint : Geometry
    {
        public Multipoint(IEnumerable<MapPoint> points, SpatialReference spatialReference = null) : base(spatialReference) { Points = points.ToList(); }
        public IReadOnlyList<MapPoint> Points { get; }
        public override GeometryType GeometryType => GeometryType.Multipoint;
        internal override IEnumerable<MapPoint> AllPoints => Points;
        internal override Geometry Map(Func<MapPoint, MapPoint> f, SpatialReference sr) => new Multipoint(Points.Select(f), sr);
    }

    public static class GeometryEngine
    {
        private static readonly CoordinateTransformationFactory Transformations = new CoordinateTransformationFactory();
        private static readonly Nts.GeometryFactory Nts = new Nts.GeometryFactory();

        /// <summary>
        /// The latitude where Mercator maps end (the Web Mercator world is square), which it cannot pass: the poles lie at infinity.
        /// A projection is cut off there toward every pole that it cannot take (both of Mercator's, a conic's far one).
        /// </summary>
        private const double MercatorLimit = 85.0511287798066;

        /// <summary>
        /// The longitudes either side of its central meridian where a transverse Mercator holds (its points project back to
        /// within a ten-thousandth of a degree): beyond, its eastings run away, half a world off to hundreds of millions of metres.
        /// </summary>
        private const double TransverseMercatorLimit = 15;

        /// <summary>
        /// Projects every vertex with ProjNET through its geographic coordinates; a geometry without a spatial reference cannot be
        /// projected. There latitudes are kept to the poles, toward a pole where the projection fails to the Mercator limit, and
        /// longitudes into a transverse Mercator to its limit.
        /// </summary>
        public static Geometry Project(Geometry geometry, SpatialReference outputSpatialReference)
        {
            if (geometry == null) throw new ArgumentNullException(nameof(geometry));
            if (outputSpatialReference == null) throw new ArgumentNullException(nameof(outputSpatialReference));
            if (geometry.SpatialReference == null) throw new ArgumentException("The geometry has no spatial reference.", nameof(geometry));
            if (geometry.SpatialReference.Equals(outputSpatialReference)) return geometry.Map(p => p, outputSpatialReference);
            var source = geometry.SpatialReference.System as ProjectedCoordinateSystem;
            var toGeographic = source == null ? null : Transformations.CreateFromCoordinateSystems(source, source.GeographicCoordinateSystem).MathTransform;
            var transform = Transformations.CreateFromCoordinateSystems(source?.GeographicCoordinateSystem ?? geometry.SpatialReference.System, outputSpatialReference.System).MathTransform;
            double Limit(double pole)
            {
                if (!outputSpatialReference.IsProjected) return 90;
                try { var (x, y) = transform.Transform(0, pole); return double.IsFinite(x) && double.IsFinite(y) ? 90 : MercatorLimit; }
                catch (Exception) { return MercatorLimit; }
            }
            var (south, north) = (-Limit(-90), Limit(90));
            var meridian = outputSpatialReference.System is ProjectedCoordinateSystem { Projection: var projection } && projection.ClassName.Contains("Transverse", StringComparison.OrdinalIgnoreCase)
                ? projection.GetParameter("central_meridian")?.Value ?? 0 : double.NaN;
            return geometry.Map(p =>
            {
                var (lon, lat) = toGeographic?.Transform(p.X, p.Y) ?? (p.X, p.Y);
                var (x, y) = transform.Transform(double.IsNaN(meridian) ? lon : Math.Clamp(lon, meridian - TransverseMercatorLimit, meridian + TransverseMercatorLimit), Math.Clamp(lat, south, north));
                return new MapPoint(x, y, p.Z);
            }, outputSpatialReference);
        }

        public static Geometry Union(Geometry geometry1, Geometry geometry2) =>
            FromNts(ToNts(geometry1).Union(ToNts(geometry2)), SameReference(geometry1, geometry2));

        public static Geometry Intersection(Geometry geometry1, Geometry geometry2) =>
            FromNts(ToNts(geometry1).Intersection(ToNts(geometry2)), SameReference(geometry1, geometry2));

        private static SpatialReference SameReference(Geometry a, Geometry b)
        {
            if (a == null || b == null) throw new ArgumentNullException(a == null ? nameof(a) : nameof(b));
            if (a.SpatialReference != null && b.SpatialReference != null && !a.SpatialReference.Equals(b.SpatialReference))
                throw new ArgumentException("The geometries have different spatial references.");
            return a.SpatialReference ?? b.SpatialReference;
        }

        private static Nts.Coordinate[] Coordinates(IEnumerable<MapPoint> points) => points.Select(p => new Nts.Coordinate(p.X, p.Y)).ToArray();

        private static Nts.Coordinate[] Ring(IEnumerable<MapPoint> points)
        {
            var c = Coordinates(points).ToList();
            if (c.Count > 0 && !c[0].Equals2D(c[c.Count - 1])) c.Add(c[0]);
            return c.ToArray();
        }

        internal static Nts.Geometry ToNts(Geometry g)
        {
            switch (g)
            {
                case MapPoint p: return g.IsEmpty ? Nts.CreatePoint() : Nts.CreatePoint(new Nts.Coordinate(p.X, p.Y));
                case Envelope e: return e.IsEmpty ? Nts.CreatePolygon() : Nts.ToGeometry(new Nts.Envelope(e.XMin, e.XMax, e.YMin, e.YMax));
                case Multipoint m: return Nts.CreateMultiPointFromCoords(Coordinates(m.Points));
                case Polyline l: return Nts.CreateMultiLineString(l.Parts.Select(p => Nts.CreateLineString(Coordinates(p))).ToArray());
                // Rings are combined by symmetric difference, so a ring inside another becomes its hole.
                case Polygon pg: return pg.Parts.Select(r => (Nts.Geometry)Nts.CreatePolygon(Ring(r))).Aggregate((Nts.Geometry)Nts.CreatePolygon(), (a, r) => a.SymmetricDifference(r));
                default: throw new ArgumentException("Unsupported geometry.");
            }
        }

        internal static Geometry FromNts(Nts.Geometry g, SpatialReference sr)
        {
            IEnumerable<MapPoint> Pts(Nts.Geometry part) => part.Coordinates.Select(c => new MapPoint(c.X, c.Y, sr));
            IEnumerable<Nts.Geometry> Items(Nts.Geometry c) => Enumerable.Range(0, c.NumGeometries).Select(c.GetGeometryN).Where(x => !x.IsEmpty);
            switch (g)
            {
                case Nts.Point p: return p.IsEmpty ? new MapPoint(double.NaN, double.NaN, sr) : new MapPoint(p.X, p.Y, sr);
                case Nts.MultiPoint mp: return new Multipoint(Pts(mp), sr);
                case Nts.LineString _:
                case Nts.MultiLineString _: return new Polyline(Items(g).Select(Pts), sr);
                default:
                    var polygons = Items(g).OfType<Nts.Polygon>().ToList();
                    return new Polygon(polygons.SelectMany(p => new[] { p.ExteriorRing }.Concat(p.InteriorRings)).Select(Pts), sr);
            }
        }
    }

    /// <summary>Reads the REST JSON forms of spatial references and geometries.</summary>
    internal static class GeometryJson
    {
        internal static SpatialReference ReadSpatialReference(JToken json)
        {
            if (!(json is JObject sr)) return null;
            foreach (var key in new[] { "latestWkid", "wkid" })
                if ((int?)sr[key] is int wkid && SpatialReference.IsValidWkid(wkid)) return SpatialReference.Create(wkid);
            var wkt = (string)sr["wkt"];
            return SpatialReference.IsValidWkt(wkt) ? SpatialReference.Create(wkt) : null;
        }

        internal static Envelope ReadEnvelope(JToken json) =>
            json is JObject e && e["xmin"]?.Type is JTokenType.Float or JTokenType.Integer
                ? new Envelope((double)e["xmin"], (double)e["ymin"], (double)e["xmax"], (double)e["ymax"], ReadSpatialReference(e["spatialReference"]))
                : null;

        internal static GeometryType ReadGeometryType(string restType) => restType switch
        {
            "esriGeometryPoint" => GeometryType.Point,
            "esriGeometryMultipoint" => GeometryType.Multipoint,
            "esriGeometryPolyline" => GeometryType.Polyline,
            "esriGeometryPolygon" => GeometryType.Polygon,
            "esriGeometryEnvelope" => GeometryType.Envelope,
            _ => GeometryType.Unknown
        };

        internal static Geometry ReadGeometry(JObject json, SpatialReference sr)
        {
            if (json == null) return null;
            sr = ReadSpatialReference(json["spatialReference"]) ?? sr;
            MapPoint Point(JToken p) => new MapPoint((double)p[0], (double)p[1], p.Count() > 2 && p[2].Type != JTokenType.Null ? (double)p[2] : double.NaN, sr);
            IEnumerable<IEnumerable<MapPoint>> Parts(JToken parts) => parts.Select(part => part.Where(p => p is JArray).Select(Point));
            if (json["x"] != null)
                return json["x"].Type == JTokenType.Null ? null : new MapPoint((double)json["x"], (double)json["y"], (double?)json["z"] ?? double.NaN, sr);
            if (json["points"] is JArray points) return new Multipoint(points.Select(Point), sr);
            if (json["paths"] is JArray paths) return new Polyline(Parts(paths), sr);
            if (json["rings"] is JArray rings) return new Polygon(Parts(rings), sr);
            return ReadEnvelope(json);
        }
    }
}
