/*
 * Reads the vertices of a 3D polyline and tests it for self-intersection. GetVertices needs an
 * open top transaction on Active.Database. For a polyline not yet in the database, it builds
 * unattached vertices from the points at each integer parameter. Otherwise it opens each vertex id
 * read-only and keeps only simple vertices. IsSelfIntersecting intersects the polyline's geometric
 * curve with a second copy of itself and discards hits that coincide with vertices. It then falls
 * back to the 2D retracing check on the XY projection of the vertices.
 */
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;

namespace IndoorsForAutoCAD.Common
{
    public static class Polyline3dExtension
    {
        public static List<PolylineVertex3d> GetVertices(this Polyline3d pl)
        {
            Transaction tm = Active.Database.TransactionManager.TopTransaction;

            if (tm == null)
            {
                throw new Autodesk.AutoCAD.Runtime.Exception(ErrorStatus.NoActiveTransactions);
            }

            List<PolylineVertex3d> polys = new List<PolylineVertex3d>();

            if (pl.IsNewObject)
            {
                // The loop treats each integer parameter from StartParam to EndParam as a vertex
                // position.
                for (int index = (int)pl.StartParam; index <= (int)pl.EndParam; index++)
                {
                    PolylineVertex3d dbo = new PolylineVertex3d(pl.GetPointAtParameter(index));
                    polys.Add(dbo);
                }
            }
            else
            {
                foreach (ObjectId id in pl)
                {
                    PolylineVertex3d dbo = (PolylineVertex3d)tm.GetObject(id, OpenMode.ForRead);
                    // Other vertex types, such as control or fit vertices, are skipped.
                    if (dbo.VertexType != Vertex3dType.SimpleVertex)
                        continue;
                    polys.Add(dbo);
                }
            }

            return polys;
        }

        public static bool IsSelfIntersecting(this Polyline3d polyline, double tolerance, out List<Point3d> intersectionPoints)
        {
            intersectionPoints = new List<Point3d>();
            Tolerance tol = new Tolerance(tolerance, tolerance);
            using (Curve3d crv1 = polyline.GetGeCurve(tol))
            using (Curve3d crv2 = polyline.GetGeCurve(tol))
            using (CurveCurveIntersector3d cci = new CurveCurveIntersector3d(crv1, crv2,
                Vector3d.ZAxis, tol))
            {
                var numIntersects = cci.NumberOfIntersectionPoints;
                var numOverlaps = cci.OverlapCount();

                // Vertex matching runs only when there are more intersection points than overlaps.
                if (numIntersects > numOverlaps)
                {
                    // get wierdness at the start/end points
                    List<PolylineVertex3d> vertices = polyline.GetVertices();
                    for (var i = 0; i < numIntersects; i++)
                    {
                        var pt = cci.GetIntersectionPoint(i);
                        // A hit matching a vertex consumes that vertex, so each vertex excuses one
                        // hit; a second hit at the same spot is reported unless another vertex
                        // shares that position.
                        var idx = vertices.FindIndex(vrtx => vrtx.Position.ArePointsEqual(pt));
                        if (idx >= 0)
                        {
                            vertices.RemoveAt(idx);
                        }
                        else
                        {
                            intersectionPoints.Add(pt);
                        }
                    }
                    if (intersectionPoints.Count > 0)
                    {
                        return true;
                    }
                }
                // Also reached when the curve test reports nothing; the out list is replaced by
                // the one IsRetracing creates.
                if (polyline.IsRetracing(out intersectionPoints))
                {
                    return true;
                }
            }
            return false;
        }

        private static bool IsRetracing(this Polyline3d polyline, out List<Point3d> intersectionPoints)
        {
            // Vertex Z values are dropped, so the check runs on the plan view.
            return polyline.GetVertices().Select(vert => new Point2d(vert.Position.X, vert.Position.Y)).ToList().IsRetracing(out intersectionPoints);
        }
    }
}
