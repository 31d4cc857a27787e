using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.CommonData;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.FeatureService;
using Xunit;

namespace Tests.MapServer
{
    public class FeatureLayerTests : IClassFixture<MapServerFixture>
    {
        private readonly MapServerFixture _server;

        public FeatureLayerTests(MapServerFixture server) => _server = server;

        [Fact]
        public void QueriesAndEditsAWebFeatureLayer()
        {
            var layer = new FeatureServiceRequests(_server.Url + "/server/rest/services/SampleSite/FeatureServer/0");
            Assert.Equal(new long[] { 2 }, layer.GetObjectIds("KIND = 2 AND NAME LIKE 'Pole%'").ToArray());

            var feature = new Feature { Geometry = new MapPoint { X = 545400, Y = 6866500 } };
            feature.AddAttribute("NAME", "Pole Z");
            feature.AddAttribute("KIND", 3);
            var added = layer.AddFeatures(new List<Feature> { feature }).Single();
            Assert.True(added.Success);

            var (geometry, attributes) = layer.GetFeatures(new[] { added.FeatureId.Value }).Single();
            Assert.Equal("Pole Z", attributes["NAME"].ToString());
            Assert.Equal(545400, (double)geometry["x"]);

            feature.AddAttribute("OBJECTID", added.FeatureId.Value);
            feature.AddAttribute("NAME", "Pole Y");
            Assert.True(layer.UpdateFeatures(new List<Feature> { feature }).Single().Success);
            Assert.Equal(new[] { added.FeatureId.Value }, layer.GetObjectIds("NAME = 'Pole Y'").ToArray());
            Assert.True(layer.DeleteFeatures(new[] { added.FeatureId.Value }).Single().Success);
            Assert.Equal(3, layer.GetFeatureCount());
        }
    }
}
