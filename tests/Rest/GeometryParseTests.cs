using System.Linq;
using ArcGISForCad.CommonData;
using ArcGISForCad.Rest.FeatureService;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Rest
{
    public class GeometryParseTests
    {
        [Theory]
        [InlineData("paths")]
        [InlineData("rings")]
        public void TrueCurvesArePreferredToTheirDensifiedForm(string plain)
        {
            var json = JObject.Parse($"{{\"{plain}\":[[[0,0],[1,1]]],\"curve{char.ToUpper(plain[0])}{plain.Substring(1)}\":[[[0,0],{{\"c\":[[2,0],[1,1]]}}]]}}");

            Multipart shape = plain == "paths" ? FeatureServiceRequests.ParsePolyline(json, 1) : FeatureServiceRequests.ParsePolygon(json, 1);

            Assert.IsType<CircularArcSegment>(shape.Parts.Single().Segments.Last());
        }

        [Fact]
        public void CurvesScaledInZMatchTheSameCurvesReadWithThatFactor()
        {
            var json = JObject.Parse("{\"curvePaths\":[[[0,0,5],{\"c\":[[2,0,7],[1,1]]},{\"b\":[[4,0,6],[2,1,3],[3,1,5]]}]]}");
            var scaled = FeatureServiceRequests.ParsePolyline(json, 1);

            scaled.ScaleZ(0.3048);

            Assert.True(scaled.Matches(FeatureServiceRequests.ParsePolyline(json, 0.3048)));
        }
    }
}
