using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace IndoorsForAutoCAD.Common
{
    public static partial class GeometryExtension
    {
        /// <summary>
        /// Joins the curves, chained end to start by SortByEndPoints, into one closed polyline.
        /// </summary>
        public static Polyline PolylineFromCurves(this DBObjectCollection curves)
        {
            var result = new Polyline();
            // Pieces are taken in the order SortByEndPoints gives. Each is disposed once its
            // vertices are copied.
            foreach (Curve curve in SortByEndPoints(curves))
            {
                using Polyline piece = ConvertCurveToPolyline(curve);
                // An unsupported curve is skipped. Its gap is spanned by whatever segment follows.
                if (piece == null)
                    continue;
                // Only vertices and bulges are copied, so a piece's own Closed flag does not carry
                // over.
                for (int i = 0; i < piece.NumberOfVertices; i++)
                {
                    Point2d point = piece.GetPoint2dAt(i);
                    int last = result.NumberOfVertices - 1;
                    // A piece that starts where the chain ends shares that vertex.
                    if (i == 0 && last >= 0 && point.ArePointsEqual(result.GetPoint2dAt(last)))
                        result.SetBulgeAt(last, piece.GetBulgeAt(0));
                    else
                        result.AddVertexAt(last + 1, point, piece.GetBulgeAt(i), 0, 0);
                }
            }
            // A last vertex equal to the first is dropped, because Closed already draws that
            // segment.
            int end = result.NumberOfVertices - 1;
            if (end > 0 && result.GetPoint2dAt(0).ArePointsEqual(result.GetPoint2dAt(end)))
                result.RemoveVertexAt(end);
            // The result is always closed, even when empty or with one vertex.
            result.Closed = true;
            return result;
        }

        /// <summary>
        /// A light polyline copy of a line, arc, circle, spline or polyline; null for other curves.
        /// </summary>
        private static Polyline ConvertCurveToPolyline(Curve curve)
        {
            var polyline = new Polyline();
            switch (curve)
            {
                case Polyline light:
                    return light.Clone() as Polyline;
                case Spline spline:
                    // A result that is not a Polyline gives null, and the spline is skipped.
                    return spline.ToPolyline() as Polyline;
                case Line line:
                    polyline.AddVertexAt(0, line.StartPoint.Convert2d(), 0, 0, 0);
                    polyline.AddVertexAt(1, line.EndPoint.Convert2d(), 0, 0, 0);
                    break;
                // A half circle, TotalAngle π, gives a bulge of tan(π/4) = 1.
                case Arc arc:
                    // The bulge is the tangent of a quarter of the included angle.
                    polyline.AddVertexAt(0, arc.StartPoint.Convert2d(), Math.Tan(arc.TotalAngle / 4), 0, 0);
                    polyline.AddVertexAt(1, arc.EndPoint.Convert2d(), 0, 0, 0);
                    break;
                case Circle circle:
                    // The circle becomes two half-circle segments of bulge 1, from its leftmost to
                    // its rightmost point and back. Z and the normal are dropped.
                    polyline.AddVertexAt(0, new Point2d(circle.Center.X - circle.Radius, circle.Center.Y), 1, 0, 0);
                    polyline.AddVertexAt(1, new Point2d(circle.Center.X + circle.Radius, circle.Center.Y), 1, 0, 0);
                    polyline.Closed = true;
                    break;
                case Polyline2d polyline2d:
                    // Convert2d drops Z. 2D vertices keep their bulge.
                    foreach (Vertex2d vertex in polyline2d.GetVertices())
                        polyline.AddVertexAt(polyline.NumberOfVertices, vertex.Position.Convert2d(), vertex.Bulge, 0, 0);
                    polyline.Closed = polyline2d.Closed;
                    break;
                case Polyline3d polyline3d:
                    foreach (PolylineVertex3d vertex in polyline3d.GetVertices())
                        polyline.AddVertexAt(polyline.NumberOfVertices, vertex.Position.Convert2d(), 0, 0, 0);
                    polyline.Closed = polyline3d.Closed;
                    break;
                default:
                    // The unused polyline is disposed before returning null.
                    polyline.Dispose();
                    return null;
            }
            return polyline;
        }
    }
}
