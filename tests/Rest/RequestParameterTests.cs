using System;
using System.Collections.Generic;
using System.Globalization;
using ArcGISForCad.CommonData;
using ArcGISForCad.Rest.Common;
using ArcGISForCad.Rest.Maps;
using Esri.ArcGISRuntime.Geometry;
using Xunit;

namespace Tests.Rest
{
    public class RequestParameterTests
    {
        [Fact]
        public void ExportParametersBecomeRequestFieldsWhateverTheCulture()
        {
            var culture = CultureInfo.CurrentCulture;
            // German formatting writes decimals with a comma. The fields must still use points, as
            // in "1.5,2,3,4.25".
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var request = new ExportMapParameters
                {
                    BoundingBox = new[] { 1.5, 2, 3, 4.25 },
                    BoundingBoxSpatialReference = new RestSpatialReference { Wkid = 3857 },
                    Size = new[] { 800, 600 },
                    Dpi = 96,
                    ImageFormat = ExportMapImageFormat.Png32,
                    LayerDefinitions = new[] { new ExportMapLayerDefinition { LayerId = 0, Query = "POP > 5" }, new ExportMapLayerDefinition { LayerId = 2, Query = "A = 1" } },
                    Layers = new long[] { 0, 2 },
                    LayersMode = ExportMapLayersMode.Show,
                    Transparent = true,
                    Time = new DateTime(1970, 1, 2),
                    EndTime = new DateTime(1970, 1, 3),
                    LayerTimeOptions = new[] { new ExportMapLayerTimeOptions { LayerId = 1, UseTime = true, TimeOffset = 2, TimeOffsetUnits = TimeUnit.Years } },
                    Token = ""
                }.ToJsonDictionary();

                // Arrays are joined with commas, layer definitions become "id:query" pairs
                // separated by semicolons, and the layers mode prefixes the list. Times are
                // milliseconds since the Unix epoch, one day being 86400000. An empty token is
                // still sent.
                Assert.Equal(new Dictionary<string, string>
                {
                    { "f", "json" }, { "bbox", "1.5,2,3,4.25" }, { "bboxSR", "3857" }, { "size", "800,600" }, { "dpi", "96" },
                    { "format", "png32" }, { "layerDefs", "0:POP > 5;2:A = 1" }, { "layers", "show:0,2" }, { "transparent", "True" },
                    { "time", "86400000,172800000" },
                    { "layerTimeOptions", "{\"1\":{\"useTime\":true,\"timeDataCumulative\":false,\"timeOffset\":2.0,\"timeOffsetUnits\":\"esriTimeUnitsYears\"}}" },
                    { "token", "" }
                }, request);
            }
            finally
            {
                // The culture is a thread-wide setting, so it is restored even when an assertion
                // fails.
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void ExportParametersLeaveOutIncompleteFields()
        {
            // A box needs four numbers and a size needs two, so both are dropped, and the box's
            // spatial reference goes with the box. Layers without a mode, an end time without a
            // start and a blank raster function are left out too, leaving only f=json.
            var request = new ExportMapParameters
            {
                BoundingBox = new double[] { 1, 2, 3 },
                BoundingBoxSpatialReference = new RestSpatialReference { Wkid = 3857 },
                Size = new[] { 800 },
                Layers = new long[] { 1 },
                EndTime = new DateTime(1970, 1, 3),
                RasterFunction = " "
            }.ToJsonDictionary();

            Assert.Equal(new Dictionary<string, string> { { "f", "json" } }, request);
        }

        /// <summary>
        /// Complete identify parameters; each case below breaks one part.
        /// </summary>
        private static IdentifyMapParameters Identify() => new IdentifyMapParameters
        {
            PickPoint = new[] { 1.5, 2 },
            MapExtent = new double[] { 0, 0, 10, 10 },
            Size = new[] { 800, 600 },
            Dpi = 96,
            RestSpatialReference = new RestSpatialReference { Wkid = 4326 },
            Token = "t"
        };

        [Fact]
        public void IdentifyParametersAskForThePointOrTheCorners()
        {
            var identify = Identify();
            // The query string adds a tolerance of 10, returnGeometry=false and layers=all without
            // being asked.
            Assert.Equal("geometryType=esriGeometryPoint&geometry=1.5,2&tolerance=10&mapExtent=0,0,10,10&imageDisplay=800,600,96"
                + "&returnGeometry=false&layers=all&SR=4326&token=t&f=json", identify.ToString());
            // The JSON dictionary separates the coordinates with ", ", unlike the query string's
            // ",".
            Assert.Equal("1.5, 2", identify.ToJsonDictionary()["geometry"]);

            // Corners take over from the pick point, so a pick point of one number no longer
            // empties the request.
            identify.Corners = new Envelope(1, 2, 3, 4);
            identify.PickPoint = new double[] { 1 };
            Assert.StartsWith("geometryType=esriGeometryEnvelope&geometry=1,2,3,4&", identify.ToString());
            var fields = identify.ToJsonDictionary();
            Assert.Equal(("esriGeometryEnvelope", "1,2,3,4"), (fields["geometryType"], fields["geometry"]));
        }

        /// <summary>
        /// Without a two-number pick point, a four-number extent, a size or a dpi, the whole query
        /// string is empty.
        /// </summary>
        [Theory]
        [InlineData("pick")]
        [InlineData("extent")]
        [InlineData("size")]
        [InlineData("dpi")]
        public void IdentifyRequestIsEmptyWithoutAPart(string missing)
        {
            var identify = Identify();
            switch (missing)
            {
                case "pick": identify.PickPoint = new double[] { 1 }; break;
                case "extent": identify.MapExtent = new double[] { 0, 0, 10 }; break;
                case "size": identify.Size = null; break;
                case "dpi": identify.Dpi = null; break;
            }
            Assert.Equal(string.Empty, identify.ToString());
        }
    }
}
