using ArcGISForCad.CommonData;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.CommonData
{
    public class GeometryJsonTests
    {
        private static Part PartOf(params (double x, double y, double z)[] points)
        {
            var part = new Part();
            foreach (var p in points)
                part.AppendSegment(new StraightSegment { Destination = new MapPoint { X = p.x, Y = p.y, Z = p.z } });
            return part;
        }

        [Fact]
        public void PolylineWritesPathsOrCurvePathsWithZWhenAsked()
        {
            var line = new Polyline();
            line.AddPart(PartOf((1, 2, 3), (4, 5, 6)));
            // ShouldUseCurves and JsonHasZ are static, so the finally block puts back false for
            // every other test.
            try
            {
                Geometry.ShouldUseCurves = false;
                Geometry.JsonHasZ = false;
                var json = JObject.Parse(JsonConvert.SerializeObject(line, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                // With curves and Z off, the part goes under "paths" and (1,2,3) is written as
                // [1.0,2.0].
                Assert.Equal("[[[1.0,2.0],[4.0,5.0]]]", json["paths"].ToString(Formatting.None));
                Assert.Null(json["curvePaths"]);

                Geometry.ShouldUseCurves = true;
                Geometry.JsonHasZ = true;
                json = JObject.Parse(JsonConvert.SerializeObject(line, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore }));
                Assert.Equal("[[[1.0,2.0,3.0],[4.0,5.0,6.0]]]", json["curvePaths"].ToString(Formatting.None));
                Assert.Null(json["paths"]);
            }
            finally
            {
                Geometry.ShouldUseCurves = false;
                Geometry.JsonHasZ = false;
            }
        }

        [Fact]
        public void MapPointReadsNumbersOnlyAndScalesZ()
        {
            // The non-number "a" for y reads as 0, and z 10 times the factor 0.5 gives 5.
            var fromObject = new MapPoint(JObject.Parse("{\"x\": 5, \"y\": \"a\", \"z\": 10}"), 0.5);
            Assert.Equal((5.0, 0.0, 5.0), (fromObject.X, fromObject.Y, fromObject.Z));

            // The null entry is skipped, so 1, 2 and 3 fill X, Y and Z, and the trailing 4 is
            // unused. Z is 3 times 2, which gives 6.
            var fromArray = new MapPoint(JArray.Parse("[1, null, 2, 3, 4]"), 2);
            Assert.Equal((1.0, 2.0, 6.0), (fromArray.X, fromArray.Y, fromArray.Z));

            var empty = new MapPoint((JObject)null, 2);
            Assert.Equal((0.0, 0.0, 0.0), (empty.X, empty.Y, empty.Z));
        }

        [Fact]
        public void MatchingUsesStrictToleranceTypeAndOrder()
        {
            var a = new MapPoint { X = 1, Y = 1 };
            // The tolerance falls between 5e-8 and 1e-7.
            Assert.True(a.Matches(new MapPoint { X = 1 + 5e-8, Y = 1 }));
            Assert.False(a.Matches(new MapPoint { X = 1 + 1e-7, Y = 1 }));

            var p1 = PartOf((0, 0, 0), (1, 1, 0));
            var p2 = PartOf((2, 2, 0), (3, 3, 0));
            var line = new Polyline(); line.AddPart(p1); line.AddPart(p2);
            var same = new Polyline(); same.AddPart(PartOf((0, 0, 0), (1, 1, 0))); same.AddPart(PartOf((2, 2, 0), (3, 3, 0)));
            // Parts are compared in order, and a polygon never matches a polyline even with the
            // same parts.
            var swapped = new Polyline(); swapped.AddPart(p2); swapped.AddPart(p1);
            var polygon = new Polygon(); polygon.AddPart(p1); polygon.AddPart(p2);
            Assert.True(line.Matches(same));
            Assert.False(line.Matches(swapped));
            Assert.False(line.Matches(polygon));
        }

        [Fact]
        public void PartStaysPlanarWithinOneThousandth()
        {
            // A Z spread of 0.0005 is planar but 0.002 is not. Elevation is 5, the first point's
            // Z.
            Assert.True(PartOf((0, 0, 5), (1, 0, 5.0005)).IsPlanar);
            var bent = PartOf((0, 0, 5), (1, 0, 5.002));
            Assert.False(bent.IsPlanar);
            Assert.Equal(5, bent.Elevation);

            var polygon = new Polygon();
            polygon.AddPart(PartOf((0, 0, 1)));
            polygon.AddPart(bent);
            Assert.False(polygon.IsPlanar);
            // Matching is stricter than planarity: Z differing by 2e-7 already fails.
            Assert.False(PartOf((0, 0, 5)).Matches(PartOf((0, 0, 5.0000002))));
        }

        [Fact]
        public void CircularArcReadsInteriorAtDestinationZAndWritesIt2D()
        {
            // The first array is the destination (1,2,3), the second the interior point. The
            // interior takes Z 3 from the destination instead of its own 9, and is written back
            // without Z.
            var arc = new CircularArcSegment(JArray.Parse("[[1, 2, 3], [4, 5, 9]]"), 1);
            Assert.Equal(3, arc.InteriorPoint.Z);
            Assert.Equal(SegmentType.Arc, arc.Type);
            try
            {
                Geometry.JsonHasZ = true;
                var json = JObject.Parse(JsonConvert.SerializeObject(arc));
                Assert.Equal("[[1.0,2.0,3.0],[4.0,5.0]]", json["c"].ToString(Formatting.None));
            }
            finally { Geometry.JsonHasZ = false; }
            // A single point array gives no destination.
            Assert.Null(new CircularArcSegment(JArray.Parse("[[1, 2]]"), 1).Destination);
        }

        [Fact]
        public void SpatialReferenceTextIsWkidOrQuotedWkt()
        {
            Assert.Equal("4326", new RestSpatialReference { Wkid = 4326 }.ToString());
            // When Wkt is set it wins over Wkid, and its inner quotes are escaped.
            Assert.Equal("{\"wkt\" : \"GEOGCS[\\\"x\\\"]\"}", new RestSpatialReference { Wkid = 4326, Wkt = "GEOGCS[\"x\"]" }.ToString());
            var read = JsonConvert.DeserializeObject<RestSpatialReference>("{\"wkid\":102100,\"latestWkid\":3857}");
            Assert.Equal((102100, 3857), (read.Wkid.Value, read.LatestWkid.Value));
            // LatestWkid is left out when null.
            Assert.Equal("{\"wkid\":102100}", JsonConvert.SerializeObject(new RestSpatialReference { Wkid = 102100 }));
        }
    }
}
