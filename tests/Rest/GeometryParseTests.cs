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
            // The same part is given plainly under paths or rings, and with a true arc under
            // curvePaths or curveRings. The arc version must win.
            var json = JObject.Parse($"{{\"{plain}\":[[[0,0],[1,1]]],\"curve{char.ToUpper(plain[0])}{plain.Substring(1)}\":[[[0,0],{{\"c\":[[2,0],[1,1]]}}]]}}");

            Multipart shape = plain == "paths" ? FeatureServiceRequests.ParsePolyline(json, 1) : FeatureServiceRequests.ParsePolygon(json, 1);

            Assert.IsType<CircularArcSegment>(shape.Parts.Single().Segments.Last());
        }
    }
}
