using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using NetTopologySuite.Geometries;
using NetTopologySuite.Triangulate;
using System.Collections.Generic;
using System.Linq;

namespace IndoorsForAutoCAD.Common
{
    /// <summary>
    /// Polygon rules on light polylines, mostly on their vertex lists (bulges are not followed).
    /// </summary>
    public static class PolylineExtension
    {
        public static List<Point2d> GetVertices(this Polyline polyline)
        {
            return Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint2dAt).ToList();
        }

        public static bool Contains(this Polyline polyline, Point2d point, List<Point2d> vertices)
        {
            return point.IsInPolygon(vertices);
        }

        /// <summary>
        /// Area centroid of the polygon; the origin when it has no area.
        /// </summary>
        public static Point2d GetMathematicalCentroid(this List<Point2d> vertices)
        {
            double area = 0, x = 0, y = 0;
            for (int i = 0; i < vertices.Count; i++)
            {
                Point2d p = vertices[i], q = vertices[(i + 1) % vertices.Count];
                double cross = p.X * q.Y - q.X * p.Y;
                area += cross;
                x += (p.X + q.X) * cross;
                y += (p.Y + q.Y) * cross;
            }
            return System.Math.Abs(area) < Active.XYTolerance ? Point2d.Origin : new Point2d(x / (3 * area), y / (3 * area));
        }

        public static Point3d GetCentroid(this Polyline polyline, List<Point2d> vertices)
        {
            Point2d centroid = vertices.GetMathematicalCentroid();
            return new Point3d(centroid.X, centroid.Y, 0);
        }

        /// <summary>
        /// True when the polygon lies inside the other one without sharing a vertex with it, as a
        /// column inside a room does.
        /// </summary>
        public static bool IsIslandOf(this List<Point2d> island, List<Point2d> polygon)
        {
            return island.All(p => p.IsInPolygon(polygon) && !polygon.Any(q => q.ArePointsEqual(p)));
        }

        /// <summary>
        /// Points where the two polylines cross or touch within the tolerance, including the ends of
        /// the stretches where they run along each other.
        /// </summary>
        public static List<Point3d> GetIntersectionPoints(Polyline polyline1, Polyline polyline2, double tolerance)
        {
            var points = new List<Point3d>();
            Tolerance tol = new Tolerance(tolerance, tolerance);
            using (Curve3d crv1 = polyline1.GetGeCurve(tol))
            using (Curve3d crv2 = polyline2.GetGeCurve(tol))
            using (var cci = new CurveCurveIntersector3d(crv1, crv2, Vector3d.ZAxis, tol))
            {
                for (int i = 0; i < cci.NumberOfIntersectionPoints; i++)
                    points.Add(cci.GetIntersectionPoint(i));
            }
            // A stretch shared by both ends at a vertex of one of them.
            foreach (var (own, other) in new[] { (polyline1, polyline2), (polyline2, polyline1) })
            {
                for (int i = 0; i < own.NumberOfVertices; i++)
                {
                    Point3d vertex = own.GetPoint3dAt(i);
                    if (other.GetClosestPointTo(vertex, false).DistanceTo(vertex) <= tolerance)
                        points.Add(vertex);
                }
            }
            var result = new List<Point3d>();
            foreach (var point in points.Where(point => !result.Any(r => r.ArePointsEqual(point))))
                result.Add(point);
            return result;
        }

        /// <summary>
        /// Vertices of the Voronoi diagram of the polygon's vertices (the circumcentres of their
        /// Delaunay triangles) that lie inside it; they trace its medial axis.
        /// </summary>
        public static List<Point3d> GetVoronoiVertices(Polyline polyline, List<Point2d> vertices)
        {
            var builder = new DelaunayTriangulationBuilder();
            builder.SetSites(vertices.Select(v => new Coordinate(v.X, v.Y)).ToArray());
            var result = new List<Point3d>();
            foreach (var triangle in builder.GetTriangles(new GeometryFactory()).Geometries)
            {
                var c = triangle.Coordinates;
                Coordinate centre = Triangle.Circumcentre(c[0], c[1], c[2]);
                if (new Point2d(centre.X, centre.Y).IsInPolygon(vertices))
                    result.Add(new Point3d(centre.X, centre.Y, 0));
                if (result.Count == LayerConfiguration.MaxNumberOfVoronoiVertices)
                    break;
            }
            return result;
        }

        /// <summary>
        /// As for Polyline2d: crossings away from the vertices, else a retraced stretch.
        /// </summary>
        public static bool IsSelfIntersecting(this Polyline polyline, double tolerance, out List<Point3d> intersectionPoints)
        {
            intersectionPoints = new List<Point3d>();
            Tolerance tol = new Tolerance(tolerance, tolerance);
            using (Curve3d crv1 = polyline.GetGeCurve(tol))
            using (Curve3d crv2 = polyline.GetGeCurve(tol))
            using (var cci = new CurveCurveIntersector3d(crv1, crv2, polyline.Normal, tol))
            {
                if (cci.NumberOfIntersectionPoints > cci.OverlapCount())
                {
                    List<Point2d> vertices = polyline.GetVertices();
                    for (var i = 0; i < cci.NumberOfIntersectionPoints; i++)
                    {
                        var pt = cci.GetIntersectionPoint(i);
                        var idx = vertices.FindIndex(vertex => vertex.ArePointsEqual(pt.Convert2d()));
                        if (idx >= 0)
                            vertices.RemoveAt(idx);
                        else
                            intersectionPoints.Add(pt);
                    }
                    if (intersectionPoints.Count > 0)
                        return true;
                }
            }
            return polyline.GetVertices().IsRetracing(out intersectionPoints);
        }
    }
}
