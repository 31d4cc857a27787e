using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IndoorsForAutoCAD.Common;
using Xunit;
using static Tests.Indoors.IndoorsDrawing;

namespace Tests.Indoors
{
    /// <summary>
    /// Plug-in 2's geometry rules (part 009) on stand-in entities.
    /// </summary>
    public class GeometryRuleTests
    {
        [Theory]
        [InlineData(0.0, true)]
        [InlineData(0.5, true)]   // within sqrt(0.01) of the 10 long first segment, where a line needs its ends equal
        [InlineData(2.0, false)]
        public void PolylineIsClosedWithinGapRatio(double gap, bool closed)
        {
            new IndoorsDrawing();
            Active.XYTolerance = 0.01;
            Assert.Equal(closed, Polyline(false, 0, 0, 10, 0, 10, 10, 0, 10, 0, gap).IsClosed());
            Assert.False(new Line(P(0, 0), P(0, 0.5)).IsClosed());
        }

        [Theory]
        [InlineData(new double[] { 0, 0, 10, 10, 10, 0, 0, 10 }, true, "5,5")]
        [InlineData(new double[] { 0, 0, 10, 0, 5, 0 }, true, "5,0")]
        [InlineData(new double[] { 0, 0, 10, 0, 10, 10, 0, 10, 0, 0 }, false, "")]
        public void Polyline2dSelfIntersection(double[] xy, bool intersecting, string points)
        {
            var drawing = new IndoorsDrawing();
            var vertices = new Point3dCollection();
            for (int i = 0; i < xy.Length; i += 2)
                vertices.Add(P(xy[i], xy[i + 1]));
            using var tr = drawing.Database.TransactionManager.StartTransaction();
            var polyline = new Polyline2d(Poly2dType.SimplePoly, vertices, 0, false, 0, 0, null);
            Assert.Equal(intersecting, polyline.IsSelfIntersecting(LayerConfiguration.SelfIntersectionTolerance, out List<Point3d> found));
            Assert.Equal(points, string.Join(";", found.Select(p => $"{p.X:0.###},{p.Y:0.###}")));
        }

        [Theory]
        [InlineData(5, 5, true)]
        [InlineData(15, 5, false)]
        [InlineData(10, 10, true)]  // on a vertex
        [InlineData(5, 0, true)]    // on a horizontal edge
        [InlineData(5, 10.001, false)]
        public void PointInPolygon(double x, double y, bool inside)
        {
            var square = new[] { new Point2d(0, 0), new Point2d(10, 0), new Point2d(10, 10), new Point2d(0, 10) };
            Assert.Equal(inside, new Point2d(x, y).IsInPolygon(square));
        }

        [Theory]
        [InlineData(0.0, 0.009, 0.009, true)]  // per-axis box of XYTolerance
        [InlineData(0.0, 0.011, 0.0, false)]
        [InlineData(0.01, 0.009, 0.009, false)] // distance 0.0127 over the gap tolerance
        [InlineData(5.0, 3.0, 4.0, true)]
        public void PointsEqualWithinTolerance(double gapTolerance, double dx, double dy, bool equal)
        {
            Active.XYTolerance = 0.01;
            Active.DistanceTolerance = gapTolerance;
            Assert.Equal(equal, P(0, 0).ArePointsEqual(P(dx, dy)));
            Assert.Equal(equal, new MapPoint(0, 0, 0).Equals(new MapPoint(dx, dy, gapTolerance > 0 ? 9 : 0)));
            Active.DistanceTolerance = 0;
        }

        [Theory]
        [InlineData(0.8, true)]
        [InlineData(2.0, false)]  // the U is 1 wide, though its centroid, outside it, is 2.7 from a wall
        public void UnitWidthMeasuredInsideTheBoundary(double minimumWidth, bool wider)
        {
            var room = Polyline(true, 0, 0, 10, 0, 10, 10, 9, 10, 9, 1, 1, 1, 1, 10, 0, 10);
            Assert.Equal(wider, Tuple.Create(room, room.GetVertices(), new DBObjectCollection { room }, new OIDWrapper("a", ObjectId.Null)).IsWidthGreaterThanMinimumWidth(null, minimumWidth));
        }

        [Theory]
        [InlineData(0, 10, 10, 0, 4)]  // crossing: both split
        [InlineData(5, 0, 5, 5, 3)]    // touching the middle of the first: it splits
        [InlineData(20, 0, 20, 5, 2)]  // apart
        public void CurvesCrackedAtIntersections(double x1, double y1, double x2, double y2, int pieces)
        {
            var drawing = new IndoorsDrawing();
            var curves = new List<Tuple<OIDWrapper, Curve>>
            {
                new(new OIDWrapper("a", ObjectId.Null), new Line(P(0, 0), P(10, 10))),
                new(new OIDWrapper("b", ObjectId.Null), new Line(P(x1, y1), P(x2, y2)))
            };
            using var tr = drawing.Database.TransactionManager.StartTransaction();
            Assert.Equal(pieces, GeometryExtension.CrackCurvesAtIntersections(curves, null).Count);
        }

        [Fact]
        public void ErrorMarksDrawnOnIndoorsLayerAndClearedByNextRun()
        {
            var drawing = new IndoorsDrawing();
            List<ObjectId> marks = null;
            ObjectId hatch = ObjectId.Null;
            using (var manager = new ErrorMarksManager(new Extents2d(0, 0, 4000, 1000)))
            {
                drawing.Database.UsingTransaction(tr =>
                {
                    marks = manager.CreateMark(tr, new List<Point3d> { P(100, 100) });
                    var space = (BlockTableRecord)tr.GetObject(drawing.Database.CurrentSpaceId, OpenMode.ForWrite);
                    hatch = manager.HatchPolyline(tr, space, Polyline(true, 0, 0, 10, 0, 10, 10), "1F");
                });
            }
            drawing.Database.UsingTransaction(tr =>
            {
                var mark = tr.GetObjectAs<Polyline>(marks.Single());
                Assert.Equal(LayerConfiguration.IndoorsLayerName, mark.Layer);
                // 4000 by 1000 gives squares of 2 x 5 a side.
                Assert.Equal(new Point3d(95, 95, 0), mark.GeometricExtents.MinPoint);
                Assert.Equal(new Point3d(105, 105, 0), mark.GeometricExtents.MaxPoint);
                Assert.IsType<Hatch>(tr.GetObject(hatch, OpenMode.ForRead));
                Assert.Equal("0", tr.GetObjectAs<LayerTableRecord>(drawing.Database.Clayer).Name);
            });
            new ErrorMarksManager(new Extents2d()).Dispose();
            Assert.True(marks.Single().IsErased && hatch.IsErased);
        }
    }
}
