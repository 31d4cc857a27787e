// Stand-in for the CAD host's .NET API: geometry (points, vectors, matrices, tolerances, curves, intersections).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint) { EqualVector = equalVector; EqualPoint = equalPoint; }
        public double EqualVector { get; }
        public double EqualPoint { get; }
        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
    }

    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(double[] xy) : this(xy[0], xy[1]) { }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public double this[int i] => i == 0 ? X : Y;
        public double GetDistanceTo(Point2d p) => Math.Sqrt((X - p.X) * (X - p.X) + (Y - p.Y) * (Y - p.Y));
        public Vector2d GetVectorTo(Point2d p) => new Vector2d(p.X - X, p.Y - Y);
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance t) => GetDistanceTo(p) <= t.EqualPoint;
        public Point2d Add(Vector2d v) => new Point2d(X + v.X, Y + v.Y);
        public Point2d Subtract(Vector2d v) => new Point2d(X - v.X, Y - v.Y);
        public Point2d TransformBy(Matrix2d m) => m.Apply(this);
        public double[] ToArray() => new[] { X, Y };
        public static Point2d operator +(Point2d p, Vector2d v) => p.Add(v);
        public static Point2d operator -(Point2d p, Vector2d v) => p.Subtract(v);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);
        public bool Equals(Point2d p) => IsEqualTo(p);
        public override bool Equals(object o) => o is Point2d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y);
        public override string ToString() => "(" + Fmt.D(X) + "," + Fmt.D(Y) + ")";
    }

    public struct Vector2d
    {
        public Vector2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
        public double Angle => Fmt.NormAngle(Math.Atan2(Y, X));
        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);
        public Vector2d GetNormal() => Length == 0 ? this : new Vector2d(X / Length, Y / Length);
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public double GetAngleTo(Vector2d v) => Math.Acos(Math.Clamp(GetNormal().DotProduct(v.GetNormal()), -1, 1));
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);
        public static Vector2d operator *(Vector2d v, double d) => new Vector2d(v.X * d, v.Y * d);
        public static Vector2d operator *(double d, Vector2d v) => v * d;
        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => new Vector2d(-a.X, -a.Y);
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }
        /// <summary>
        /// Only the Z of the plane's origin is used and X and Y are copied as they are, whereas the
        /// host maps the 2D point through the plane's own axes and origin.
        /// </summary>
        public Point3d(Plane plane, Point2d p) : this(p.X, p.Y, plane?.Origin.Z ?? 0) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        /// <summary>
        /// The plane is ignored and the point's X and Y are returned unchanged, while the host
        /// expresses the point in the plane's coordinate system.
        /// </summary>
        public Point2d Convert2d(Plane plane) => new Point2d(X, Y);
        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance t) => DistanceTo(p) <= t.EqualPoint;
        public Point3d Add(Vector3d v) => new Point3d(X + v.X, Y + v.Y, Z + v.Z);
        public Point3d Subtract(Vector3d v) => new Point3d(X - v.X, Y - v.Y, Z - v.Z);
        public Point3d MultiplyBy(double d) => new Point3d(X * d, Y * d, Z * d);
        public Point3d DivideBy(double d) => new Point3d(X / d, Y / d, Z / d);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d RotateBy(double angle, Vector3d axis, Point3d center) => Matrix3d.Rotation(angle, axis, center).Apply(this);
        public double[] ToArray() => new[] { X, Y, Z };
        public static Point3d operator +(Point3d p, Vector3d v) => p.Add(v);
        public static Point3d operator -(Point3d p, Vector3d v) => p.Subtract(v);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);
        public bool Equals(Point3d p) => IsEqualTo(p);
        public override bool Equals(object o) => o is Point3d p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => "(" + Fmt.D(X) + "," + Fmt.D(Y) + "," + Fmt.D(Z) + ")";
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(double[] xyz) : this(xyz[0], xyz[1], xyz[2]) { }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);
        public Vector3d GetNormal() => GetNormal(Tolerance.Global);
        public Vector3d GetNormal(Tolerance t) => Length <= t.EqualVector ? this : this / Length;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetAngleTo(Vector3d v) => Math.Acos(Math.Clamp(GetNormal().DotProduct(v.GetNormal()), -1, 1));
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            double a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }
        public Vector3d GetPerpendicularVector() => Math.Abs(X) < 0.015625 && Math.Abs(Y) < 0.015625 ? new Vector3d(Z, 0, -X) : new Vector3d(-Y, X, 0);
        /// <summary>The angle of the vector, projected onto the plane, from the plane's X axis (0 to 2 pi).</summary>
        public double AngleOnPlane(Plane plane) { var v = Matrix3d.WorldToPlane(plane.Normal).Apply(this); return Fmt.NormAngle(Math.Atan2(v.Y, v.X)); }
        public bool IsCodirectionalTo(Vector3d v) => IsParallelTo(v) && DotProduct(v) > 0;
        /// <summary>Projection along a direction onto the plane with the given normal.</summary>
        public Vector3d ProjectTo(Vector3d planeNormal, Vector3d projectDirection)
        {
            double d = projectDirection.DotProduct(planeNormal);
            if (Math.Abs(d) <= Tolerance.Global.EqualVector) throw new InvalidOperationException("direction parallel to the plane");
            return this - projectDirection * (DotProduct(planeNormal) / d);
        }
        public bool IsParallelTo(Vector3d v) => CrossProduct(v).Length <= Tolerance.Global.EqualVector * Math.Max(1, Length * v.Length);
        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance t) => (this - v).Length <= t.EqualVector;
        public Vector3d MultiplyBy(double d) => this * d;
        public Vector3d DivideBy(double d) => this / d;
        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d ToPoint3d() => new Point3d(X, Y, Z);
        /// <summary>
        /// As with Point3d.Convert2d, the plane is ignored here and the vector simply drops its Z.
        /// </summary>
        public Vector2d Convert2d(Plane plane) => new Vector2d(X, Y);
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
        public static Vector3d operator *(double d, Vector3d v) => v * d;
        public static Vector3d operator /(Vector3d v, double d) => new Vector3d(v.X / d, v.Y / d, v.Z / d);
        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Matrix3d m, Vector3d v) => m.Apply(v);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);
        public bool Equals(Vector3d v) => IsEqualTo(v);
        public override bool Equals(object o) => o is Vector3d v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(X, Y, Z);
        public override string ToString() => "(" + Fmt.D(X) + "," + Fmt.D(Y) + "," + Fmt.D(Z) + ")";
    }

    public struct Matrix2d
    {
        internal Matrix3d M;
        internal Point2d Apply(Point2d p) { var q = M.Apply(new Point3d(p.X, p.Y, 0)); return new Point2d(q.X, q.Y); }
        public static Matrix2d Identity => new Matrix2d { M = Matrix3d.Identity };
    }

    public struct Matrix3d
    {
        private double[] m;
        public Matrix3d(double[] values) { m = (double[])values.Clone(); }
        private double[] V => m ?? (m = new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double this[int row, int col] => V[row * 4 + col];
        public static Matrix3d Identity => new Matrix3d(new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 });
        public double[] ToArray() => (double[])V.Clone();
        public CoordinateSystem3d CoordinateSystem3d => new CoordinateSystem3d(Apply(Point3d.Origin), Apply(Vector3d.XAxis), Apply(Vector3d.YAxis));
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d c)
        {
            var a = axis.GetNormal(); double co = Math.Cos(angle), s = Math.Sin(angle), t = 1 - co;
            var r = new Matrix3d(new double[] {
                t*a.X*a.X+co, t*a.X*a.Y-s*a.Z, t*a.X*a.Z+s*a.Y, 0,
                t*a.X*a.Y+s*a.Z, t*a.Y*a.Y+co, t*a.Y*a.Z-s*a.X, 0,
                t*a.X*a.Z-s*a.Y, t*a.Y*a.Z+s*a.X, t*a.Z*a.Z+co, 0, 0, 0, 0, 1 });
            return Displacement(c.GetAsVector()) * r * Displacement(-c.GetAsVector());
        }
        public static Matrix3d PlaneToWorld(Vector3d normal)
        {
            var z = normal.GetNormal();
            var x = Math.Abs(z.X) < 1.0 / 64 && Math.Abs(z.Y) < 1.0 / 64 ? Vector3d.YAxis.CrossProduct(z).GetNormal() : Vector3d.ZAxis.CrossProduct(z).GetNormal();
            return Basis(Point3d.Origin, x, z.CrossProduct(x), z);
        }
        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d PlaneToWorld(Plane plane) => Displacement(plane.Origin.GetAsVector()) * PlaneToWorld(plane.Normal);
        private static Matrix3d Basis(Point3d o, Vector3d x, Vector3d y, Vector3d z)
            => new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });
        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) for (int k = 0; k < 4; k++) r[i * 4 + j] += a.V[i * 4 + k] * b.V[k * 4 + j];
            return new Matrix3d(r);
        }
        public Matrix3d Inverse()
        {
            var a = (double[])V.Clone(); var inv = Identity.ToArray();
            for (int c = 0; c < 4; c++)
            {
                int p = c; for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r * 4 + c]) > Math.Abs(a[p * 4 + c])) p = r;
                for (int k = 0; k < 4; k++) { (a[c * 4 + k], a[p * 4 + k]) = (a[p * 4 + k], a[c * 4 + k]); (inv[c * 4 + k], inv[p * 4 + k]) = (inv[p * 4 + k], inv[c * 4 + k]); }
                double d = a[c * 4 + c];
                for (int k = 0; k < 4; k++) { a[c * 4 + k] /= d; inv[c * 4 + k] /= d; }
                for (int r = 0; r < 4; r++) if (r != c) { double f = a[r * 4 + c]; for (int k = 0; k < 4; k++) { a[r * 4 + k] -= f * a[c * 4 + k]; inv[r * 4 + k] -= f * inv[c * 4 + k]; } }
            }
            return new Matrix3d(inv);
        }
        internal Point3d Apply(Point3d p) { var a = V; return new Point3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z + a[3], a[4] * p.X + a[5] * p.Y + a[6] * p.Z + a[7], a[8] * p.X + a[9] * p.Y + a[10] * p.Z + a[11]); }
        internal Vector3d Apply(Vector3d p) { var a = V; return new Vector3d(a[0] * p.X + a[1] * p.Y + a[2] * p.Z, a[4] * p.X + a[5] * p.Y + a[6] * p.Z, a[8] * p.X + a[9] * p.Y + a[10] * p.Z); }
        internal double Scale => Apply(Vector3d.XAxis).Length;
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis => Xaxis.CrossProduct(Yaxis);
    }

    public class Plane
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }
        public Plane(Point3d origin, Vector3d normal) { Origin = origin; Normal = normal; }
        public Point3d Origin { get; }
        public Vector3d Normal { get; }
    }

    public class Point2dCollection : List<Point2d>
    {
        public Point2dCollection() { }
        public Point2dCollection(IEnumerable<Point2d> points) : base(points) { }
    }

    public class Point3dCollection : List<Point3d>
    {
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] points) : base(points) { }
    }

    public class DoubleCollection : List<double>
    {
        public DoubleCollection() { }
        public DoubleCollection(double[] values) : base(values) { }
    }

    public class IntegerCollection : List<int> { }

    public abstract class Entity3d : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>A curve as a chain of straight pieces (arcs are flattened finely).</summary>
    public class Curve3d : Entity3d
    {
        internal List<Point3d> Points = new List<Point3d>();
        internal Curve3d() { }
        internal Curve3d(IEnumerable<Point3d> points) { Points.AddRange(points); }
        public Point3d StartPoint => Points[0];
        public Point3d EndPoint => Points[^1];
        public bool IsClosed() => Points.Count > 2 && Points[0].IsEqualTo(Points[^1]);
        public PointOnCurve3d[] GetSamplePoints(int numSample)
        {
            double len = GetLength(0, 0, 0); var r = new PointOnCurve3d[numSample];
            for (int i = 0; i < numSample; i++) r[i] = new PointOnCurve3d(AtDistance(numSample == 1 ? 0 : len * i / (numSample - 1)));
            return r;
        }
        private Point3d AtDistance(double d)
        {
            for (int i = 1; i < Points.Count; i++) { double l = Points[i - 1].DistanceTo(Points[i]); if (d <= l || i == Points.Count - 1) return Points[i - 1] + (Points[i] - Points[i - 1]) * (l == 0 ? 0 : Math.Min(d / l, 1)); d -= l; }
            return Points[0];
        }
        /// <summary>
        /// Both parameters and the tolerance are ignored, so this is always the length of the whole
        /// chain of points; the host measures only between the two parameters.
        /// </summary>
        public double GetLength(double fromParam, double toParam, double tolerance)
        {
            double len = 0; for (int i = 1; i < Points.Count; i++) len += Points[i - 1].DistanceTo(Points[i]); return len;
        }
    }

    public class PointOnCurve3d
    {
        private readonly Point3d p;
        internal PointOnCurve3d(Point3d p) { this.p = p; }
        public Point3d GetPoint() => p;
    }

    public class LineSegment3d : Curve3d
    {
        public LineSegment3d(Point3d start, Point3d end) : base(new[] { start, end }) { }
        public double Length => StartPoint.DistanceTo(EndPoint);
        public Point3d MidPoint => StartPoint + (EndPoint - StartPoint) / 2;
    }

    public class LineSegment2d : Entity3d
    {
        public LineSegment2d(Point2d start, Point2d end) { StartPoint = start; EndPoint = end; }
        public Point2d StartPoint { get; }
        public Point2d EndPoint { get; }
        public double Length => StartPoint.GetDistanceTo(EndPoint);
        public bool IsOn(Point2d point) => IsOn(point, Tolerance.Global);
        public bool IsOn(Point2d point, Tolerance tolerance)
            => SegGeom.Closest(new Point3d(StartPoint.X, StartPoint.Y, 0), new Point3d(EndPoint.X, EndPoint.Y, 0), new Point3d(point.X, point.Y, 0), out _).DistanceTo(new Point3d(point.X, point.Y, 0)) <= tolerance.EqualPoint;
        public Point2d MidPoint => new Point2d((StartPoint.X + EndPoint.X) / 2, (StartPoint.Y + EndPoint.Y) / 2);
    }

    public class CurveCurveIntersector3d : Entity3d
    {
        private readonly List<Point3d> points = new List<Point3d>();
        private int overlaps;
        /// <summary>
        /// The plane normal is ignored in this stub and segments are intersected in the XY plane,
        /// whereas the host's intersector uses that normal to define the plane of the intersection.
        /// </summary>
        public CurveCurveIntersector3d(Curve3d curve1, Curve3d curve2, Vector3d planeNormal, Tolerance tolerance)
        {
            var a = curve1.Points; var b = curve2.Points;
            bool self = ReferenceEquals(curve1, curve2) || (a.Count == b.Count && a.Zip(b).All(p => p.First.IsEqualTo(p.Second)));
            bool closed = curve1.IsClosed();
            for (int i = 1; i < a.Count; i++)
                for (int j = self ? i + 1 : 1; j < b.Count; j++)
                {
                    if (self && (j == i + 1 || (closed && i == 1 && j == a.Count - 1))) continue;
                    int n = SegGeom.Intersect(a[i - 1], a[i], b[j - 1], b[j], tolerance.EqualPoint, out var p);
                    if (n == 2) overlaps++;
                    else if (n == 1 && !points.Any(q => q.IsEqualTo(p, tolerance))) points.Add(p);
                }
        }
        public int NumberOfIntersectionPoints => points.Count;
        public int OverlapCount() => overlaps;
        public Point3d GetIntersectionPoint(int i) => points[i];
    }

    internal static class SegGeom
    {
        /// <summary>0: none, 1: one point, 2: collinear overlap. Works in the XY plane with the Z of the first segment.</summary>
        internal static int Intersect(Point3d a0, Point3d a1, Point3d b0, Point3d b1, double tol, out Point3d p)
        {
            p = default;
            double rx = a1.X - a0.X, ry = a1.Y - a0.Y, sx = b1.X - b0.X, sy = b1.Y - b0.Y;
            double den = rx * sy - ry * sx, qx = b0.X - a0.X, qy = b0.Y - a0.Y;
            double lr = Math.Sqrt(rx * rx + ry * ry), ls = Math.Sqrt(sx * sx + sy * sy);
            if (lr <= tol || ls <= tol) return 0;
            if (Math.Abs(den) <= 1e-12 * lr * ls)
            {
                if (Math.Abs(qx * ry - qy * rx) / lr > tol) return 0;
                double t0 = (qx * rx + qy * ry) / (lr * lr), t1 = t0 + (sx * rx + sy * ry) / (lr * lr);
                double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(1, Math.Max(t0, t1));
                if (hi - lo > tol / lr) return 2;
                if (hi - lo >= -tol / lr) { p = new Point3d(a0.X + lo * rx, a0.Y + lo * ry, a0.Z); return 1; }
                return 0;
            }
            double t = (qx * sy - qy * sx) / den, u = (qx * ry - qy * rx) / den;
            if (t < -tol / lr || t > 1 + tol / lr || u < -tol / ls || u > 1 + tol / ls) return 0;
            p = new Point3d(a0.X + t * rx, a0.Y + t * ry, a0.Z + t * (a1.Z - a0.Z));
            return 1;
        }

        internal static Point3d Closest(Point3d a, Point3d b, Point3d p, out double t)
        {
            var d = b - a; double l2 = d.DotProduct(d);
            t = l2 == 0 ? 0 : Math.Clamp((p - a).DotProduct(d) / l2, 0, 1);
            return a + d * t;
        }
    }

    internal static class Fmt
    {
        internal static string D(double d) => d.ToString("0.##########", CultureInfo.InvariantCulture);
        internal static double NormAngle(double a) { a %= 2 * Math.PI; return a < 0 ? a + 2 * Math.PI : a; }
    }
}
