using System;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForCad.CommonData;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Xunit;
using Arc = Autodesk.AutoCAD.DatabaseServices.Arc;
using CadPolyline = Autodesk.AutoCAD.DatabaseServices.Polyline;
using Polyline = ArcGISForCad.CommonData.Polyline;

namespace Tests.Plugin1
{
    /// <summary>
    /// Drawing entities made into feature geometry and the feature geometry drawn again (plug-in 1's GeometryExtension).
    /// </summary>
    public class GeometryExtensionTests
    {
        /// <summary>
        /// Builds a closed 10 by 10 square whose only curved edge runs from (10,0) to (10,10) with
        /// the given bulge. A bulge of 1 is a half circle; a negative bulge bows clockwise.
        /// </summary>
        private static CadPolyline Square(double bulge)
        {
            var polyline = new CadPolyline { Closed = true };
            foreach (var (x, y, b) in new[] { (0.0, 0.0, 0.0), (10.0, 0.0, bulge), (10.0, 10.0, 0.0), (0.0, 10.0, 0.0) })
                polyline.AddVertexAt(polyline.NumberOfVertices, new Point2d(x, y), b, 0, 0);
            return polyline;
        }

        [Theory]
        [InlineData("line", false, "Straight", typeof(CadPolyline))]
        [InlineData("bulge", true, "Straight,Arc", typeof(CadPolyline))]
        [InlineData("clockwise", true, "Straight", typeof(CadPolyline))]  // only counterclockwise arcs stay curves: cut at each degree
        [InlineData("arc", false, "Straight", typeof(CadPolyline))]
        [InlineData("arc", true, "Straight,Arc", typeof(Arc))]
        [InlineData("circle", true, "Straight,Elliptical", typeof(Circle))]
        [InlineData("3d", false, "Straight", typeof(Polyline3d))]
        public void EntityToFeatureGeometryAndBack(string kind, bool curves, string segments, Type drawnAs)
        {
            Curve entity = kind switch
            {
                "line" => new Line(new Point3d(1, 2, 0), new Point3d(11, 2, 0)),
                "bulge" => Square(1),
                "clockwise" => Square(-0.5),
                "arc" => new Arc(new Point3d(5, 5, 0), 10, 0, Math.PI / 2),
                "circle" => new Circle(new Point3d(5, 5, 0), Vector3d.ZAxis, 5),
                _ => new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection(new[] { new Point3d(0, 0, 0), new Point3d(10, 0, 5), new Point3d(10, 10, 0) }), false)
            };
            // The two settings are static, so the finally block resets them and no case leaks into
            // the next.
            try
            {
                Geometry.ShouldUseCurves = curves;
                // The curve types the service accepts. With curves on, only these may stay true
                // segments.
                Geometry.JsonSupportedCurveTypes = [SupportedCurveType.esriGeometryCircularArc, SupportedCurveType.esriGeometryEllipticArc];

                // The entity's own closed flag chooses polygon over polyline, so the line, arc and
                // 3D polyline stay open.
                var feature = (Multipart)entity.ToAfcGeometry(entity.Closed);
                Assert.IsType(entity.Closed ? typeof(Polygon) : typeof(Polyline), feature);
                Assert.Equal(segments, string.Join(",", feature.Parts.Single().Segments.Select(s => s.Type).Distinct()));

                var drawn = feature.ToAutoCadGeometry(entity.Closed).Single();
                Assert.IsType(drawnAs, drawn);
                // The round trip need not be exact. The start point must match within 1e-6, and
                // the length and area within 0.01.
                Assert.True(entity.StartPoint.IsEqualTo(drawn.StartPoint, new Tolerance(1e-6, 1e-6)));
                Assert.Equal(entity.GetDistanceAtParameter(entity.EndParam), drawn.GetDistanceAtParameter(drawn.EndParam), 0.01);
                Assert.Equal(entity.Area, drawn.Area, 0.01);
            }
            finally
            {
                Geometry.ShouldUseCurves = false;
                Geometry.JsonSupportedCurveTypes = [];
            }
        }
    }
}
