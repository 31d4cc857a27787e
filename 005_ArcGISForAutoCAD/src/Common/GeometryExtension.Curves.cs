using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.CommonData;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace ArcGISForAutoCAD.Common
{
    internal static partial class GeometryExtension
    {
        /// <summary>
        /// Vertices of a polyline that is not in a database come out of it as objects rather than
        /// ids; as with the database version, only simple vertices are kept.
        /// </summary>
        private static IList<PolylineVertex3d> BuildPolylineVertex3ds(Polyline3d polyline3D) =>
            polyline3D.Cast<object>().OfType<PolylineVertex3d>()
                .Where(vertex => vertex.VertexType == Vertex3dType.SimpleVertex).ToList();

        /// <summary>
        /// A circular arc, as written for whole circles, becomes a circle through the origin point.
        /// Otherwise the ellipse runs counterclockwise about its normal (-Z for a clockwise arc) from
        /// the origin point to the destination; equal end points give the whole ellipse.
        /// </summary>
        private static Curve ToAutoCadGeometry(this EllipticalArcSegment ellipticalArc, Point3d originPoint)
        {
            var center = ellipticalArc.CenterPoint.ToAutoCadGeometry();
            var destination = ellipticalArc.Destination.ToAutoCadGeometry();
            var normal = ellipticalArc.IsClockWise ? -Vector3d.ZAxis : Vector3d.ZAxis;
            if (ellipticalArc.IsCircularArc)
                return new Circle(center, normal, center.DistanceTo(originPoint));

            var majorAxis = new Vector3d(Math.Cos(ellipticalArc.Rotation), Math.Sin(ellipticalArc.Rotation), 0) * ellipticalArc.MajorAxis;
            var minorDirection = normal.CrossProduct(majorAxis);

            double AngleOf(Point3d point)
            {
                var offset = point - center;
                return Math.Atan2(offset.DotProduct(minorDirection), offset.DotProduct(majorAxis));
            }

            var startAngle = AngleOf(originPoint);
            var endAngle = AngleOf(destination);
            if (endAngle <= startAngle && !originPoint.IsEqualTo(destination))
                endAngle += 2 * Math.PI;
            return new Ellipse(center, normal, majorAxis, ellipticalArc.Ratio, startAngle, endAngle);
        }
    }
}
