using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IndoorsForAutoCAD;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;
using Xunit;
using static Tests.Indoors.IndoorsDrawing;
using Vertex = IndoorsForAutoCAD.Vertex;

namespace Tests.Indoors
{
    /// <summary>
    /// Plug-in 2's validation checks (part 008) on small drawings, and the graph and index under them.
    /// </summary>
    public class ValidationCheckTests
    {
        private static readonly LayerConfiguration Config = new() { UnitBoundaryLayer = "Units", UnitNameLayer = "Names" };

        /// <summary>
        /// The boundary curves cracked and the graph of their ends, as the checks' controller makes them.
        /// </summary>
        private static (List<Tuple<OIDWrapper, Curve>>, TopologyGraph) Boundaries(IndoorsDrawing drawing)
        {
            var curves = new List<Tuple<OIDWrapper, Curve>>();
            var graph = new TopologyGraph();
            drawing.Database.UsingTransaction(tr =>
            {
                foreach (var id in EntityUtils.QueryEntities("Units", EntityUtils.PolylineTypeQuery))
                    if (tr.GetObjectAs<DBObject>(id) is BlockReference insert)
                        curves.AddRange(insert.GetBlockReferenceInnerEntities(tr).Select(inner => Tuple.Create(inner.Key, inner.Value)));
                    else
                        curves.Add(new(new OIDWrapper(id.ToString(), id, null, false, "Units"), tr.GetObjectAs<Curve>(id)));
                curves = GeometryExtension.CrackCurvesAtIntersections(curves, null);
            });
            foreach (var (oid, curve) in curves)
                graph.AddEdge(new Vertex(oid.Guid, curve.StartPoint), new Vertex(oid.Guid, curve.EndPoint), curve.GetMidpoint().Value, oid, curve.IsClosed());
            return (curves, graph);
        }

        private static IndoorsDrawing Drawing() => new(("Units", GeometryType.Polyline), ("Names", GeometryType.Annotation));

        [Theory]
        [InlineData(0, 3)]  // the spur and both open lines of the small U
        [InlineData(9, 1)]  // the U closed across its gap is under the minimum area: only the spur
        public void UnclosedPolylinesReportedAtTheirOpenEnds(double minimumArea, int errors)
        {
            var drawing = Drawing();
            drawing.Add(Polyline(true, 0, 0, 10, 0, 10, 10, 0, 10), "Units");
            var spur = drawing.Add(new Line(P(10, 5), P(15, 5)), "Units");
            foreach (var (a, b) in new[] { (P(20, 0), P(21, 0)), (P(21, 0), P(21, 1)), (P(21, 1), P(20, 1)) })
                drawing.Add(new Line(a, b), "Units");
            var (curves, graph) = Boundaries(drawing);

            var result = new UnclosedPolylineValidationCheck(new LayerConfiguration { UnitBoundaryLayer = "Units", MinimumUnitArea = minimumArea }).RunCheck(curves, graph, null);

            Assert.Equal(errors, result.ErrorEntities.Count);
            var spurError = result.ErrorEntities.Single(e => e.Entity == spur.Handle.ToString());
            Assert.Equal(new[] { P(15, 5) }, spurError.GetMarkupPoints());
            Assert.Equal("Units", spurError.LayerName);
        }

        [Fact]
        public void SelfIntersectingPolylineMarkedAtItsCrossing()
        {
            var drawing = Drawing();
            var bowTie = drawing.Add(Polyline(true, 0, 0, 10, 10, 10, 0, 0, 10), "Units");
            drawing.Add(Polyline(true, 20, 0, 30, 0, 30, 10, 20, 10), "Units");
            drawing.Add(Polyline(true, 40, 0, 50, 10, 50, 0, 40, 10), "Other");

            var result = new SelfIntersectingPolylineValidationCheck(Config).RunCheck(null, null, null);

            Assert.Equal(2, result.NumberOfFeaturesProcessed);
            var error = Assert.Single(result.ErrorEntities);
            Assert.Equal((bowTie.Handle.ToString(), Strings.SelfIntersectionCheckName), (error.Entity, error.CheckName));
            Assert.Equal(new[] { P(5, 5) }, error.GetMarkupPoints());
        }

        [Theory]
        [InlineData("101", "102", "")]
        [InlineData("101", null, nameof(Strings.MissingUnitNameAnnotationCheck))]
        [InlineData("Room 1", "ROOM1", nameof(Strings.DuplicateUnitNameAnnotationCheck) + "," + nameof(Strings.DuplicateUnitNameAnnotationCheck))]
        public void UnitNamesEachUnitHasOneUniqueName(string name1, string name2, string errors)
        {
            var drawing = Drawing();
            drawing.Add(Polyline(true, 0, 0, 10, 0, 10, 10, 0, 10), "Units");
            drawing.Add(Polyline(true, 20, 0, 30, 0, 30, 10, 20, 10), "Units");
            drawing.Add(new DBText { Position = P(5, 5), TextString = name1 }, "Names");
            if (name2 != null)
                drawing.Add(new DBText { Position = P(25, 5), TextString = name2 }, "Names");
            var (curves, graph) = Boundaries(drawing);

            var result = new UnitNameAnnotationValidationCheck(Config).RunCheck(curves, graph, null);

            Assert.Equal(2, result.NumberOfFeaturesProcessed);
            Assert.Equal(errors, string.Join(",", result.ErrorEntities.Select(e => e.CheckName == Strings.MissingUnitNameAnnotationCheck ? nameof(Strings.MissingUnitNameAnnotationCheck) : nameof(Strings.DuplicateUnitNameAnnotationCheck))));
        }

        [Fact]
        public void GraphFindsEachRoomLoopAndTheDanglingEnd()
        {
            var drawing = Drawing();
            // Two rooms side by side sharing the wall at x = 10, and a spur out of the right room.
            foreach (var (a, b) in new[] { (P(0, 0), P(10, 0)), (P(10, 0), P(20, 0)), (P(20, 0), P(20, 10)), (P(20, 10), P(10, 10)),
                                          (P(10, 10), P(0, 10)), (P(0, 10), P(0, 0)), (P(10, 0), P(10, 10)), (P(20, 5), P(25, 5)) })
                drawing.Add(new Line(a, b), "Units");
            var (curves, graph) = Boundaries(drawing);
            string Ends(IEnumerable<OIDWrapper> ids) => string.Join(" ", ids.Select(id => curves.Single(c => c.Item1.Equals(id)).Item2)
                .SelectMany(c => new[] { c.StartPoint, c.EndPoint }).Distinct().Select(p => $"{p.X},{p.Y}").OrderBy(s => s));

            var loops = graph.GetClosedObjects().Select(Ends).ToList();
            Assert.Contains("0,0 0,10 10,0 10,10", loops);
            Assert.Contains("10,0 10,10 20,0 20,10 20,5", loops);
            var dangling = Assert.Single(graph.GetUnClosedObjects());
            Assert.Equal((P(25, 5), "Units"), (dangling.Value.Single(), dangling.Key.LayerName));
        }

        /// <summary>Makes the block of the entities in the drawing, its origin at 0,0.</summary>
        private static ObjectId Block(IndoorsDrawing drawing, string name, params Entity[] entities)
        {
            ObjectId block = ObjectId.Null;
            drawing.Database.UsingTransaction(tr =>
            {
                var record = new BlockTableRecord { Name = name };
                block = ((BlockTable)tr.GetObject(drawing.Database.BlockTableId, OpenMode.ForWrite)).Add(record);
                tr.AddNewlyCreatedDBObject(record, true);
                foreach (var entity in entities)
                {
                    record.AppendEntity(entity);
                    tr.AddNewlyCreatedDBObject(entity, true);
                }
            });
            return block;
        }

        [Fact]
        public void RoomInsideANestedBlockStandsWhereTheOuterInsertPutsIt()
        {
            var drawing = Drawing();
            var room = Block(drawing, "Room", Polyline(true, 0, 0, 10, 0, 10, 10, 0, 10));
            var wing = Block(drawing, "Wing", new BlockReference(P(5, 5), room));
            drawing.Add(new BlockReference(P(100, 0), wing), "Units");

            var (curves, graph) = Boundaries(drawing);

            var (_, square) = Assert.Single(curves);
            Assert.Equal((P(105, 5), P(115, 15)), (square.GeometricExtents.MinPoint, square.GeometricExtents.MaxPoint));
            Assert.Single(graph.GetClosedObjects());
        }

        [Fact]
        public void RoomsInsertedFromOneBlockAreEachALoop()
        {
            var drawing = Drawing();
            var room = Block(drawing, "Room", new Line(P(0, 0), P(10, 0)), new Line(P(10, 0), P(10, 10)), new Line(P(10, 10), P(0, 10)), new Line(P(0, 10), P(0, 0)));
            drawing.Add(new BlockReference(P(0, 0), room), "Units");
            drawing.Add(new BlockReference(P(20, 0), room), "Units");

            var (curves, graph) = Boundaries(drawing);

            Assert.Equal(8, curves.Count);
            Assert.Equal(2, graph.GetClosedObjects().Count);
            Assert.Empty(graph.GetUnClosedObjects());
        }

        [Theory]
        [InlineData(4.9999995, 5.0000004, true)]  // across the bucket edge at 5
        [InlineData(-0.5, -0.5000005, true)]
        [InlineData(3.0, 3.1, false)]
        public void SpatialIndexFindsVertexWithinTolerance(double added, double sought, bool found)
        {
            Active.XYTolerance = 1.0E-06;
            Active.DistanceTolerance = 0;
            var index = new SpatialIndex();
            var vertex = new Vertex("a", P(added, 1));
            index.AddVertex(new Vertex("b", P(100, 1)));
            index.AddVertex(vertex);
            Assert.Equal(found, index.HasVertex(new Vertex("c", P(sought, 1)), out Vertex match));
            Assert.Equal(found ? vertex : null, match);
        }
    }
}
