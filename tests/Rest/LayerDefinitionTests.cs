using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.Rest.JsonConverters;
using ArcGISForCad.Rest.Symbology;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests.Rest
{
    public class LayerDefinitionTests
    {
        [Fact]
        public void LayerDefinitionIsWrittenWithDefaultSymbolsAndWithoutUnsetOptionalParts()
        {
            var definition = new LayerDefinition
            {
                Layers = new List<RestLayer>
                {
                    new RestLayer
                    {
                        Name = "Parcels", GeometryType = "esriGeometryPolygon", Fields = new List<RestField> { RestField.ObjectIdRestField },
                        DrawingInfo = DrawingInfo.GetDefaultDrawingInfo("esriGeometryPolygon"), MaxRecordCount = 2000
                    }
                }
            };

            // The definition is serialized and parsed back as raw JSON, so the test sees the names
            // and shapes actually written.
            var layer = (JObject)JObject.Parse(JsonConvert.SerializeObject(definition))["layers"][0];

            // Unset optional parts differ: adminLayerInfo is left out entirely, while editingInfo
            // is written as null.
            Assert.Null(layer.Property("adminLayerInfo"));
            Assert.Equal(JTokenType.Null, layer["editingInfo"].Type);
            // An unset id is written as 0.
            Assert.Equal(("Parcels", 0L, 2000.0), ((string)layer["name"], (long)layer["id"], (double)layer["maxRecordCount"]));
            // ObjectIdRestField is the OBJECTID field of the OID type.
            Assert.Equal(("OBJECTID", "esriFieldTypeOID"), ((string)layer["fields"][0]["name"], (string)layer["fields"][0]["type"]));
            var renderer = layer["drawingInfo"]["renderer"];
            // The default drawing info for polygons is a simple renderer with a solid fill symbol.
            Assert.Equal(("simple", "esriSFS", "esriSFSSolid"), ((string)renderer["type"], (string)renderer["symbol"]["type"], (string)renderer["symbol"]["style"]));
            // Multipoints have no default drawing info.
            Assert.Null(DrawingInfo.GetDefaultDrawingInfo("esriGeometryMultipoint"));
        }

        /// <summary>
        /// Layer properties as a service sends them. NOTE has an object as its default value, and
        /// the subtype gives KIND an inherited domain.
        /// </summary>
        private const string LayerJson = @"{
  ""id"": 3, ""name"": ""Poles"", ""geometryType"": ""esriGeometryPoint"", ""objectIdField"": ""OBJECTID"", ""maxRecordCount"": 500,
  ""capabilities"": ""Query,Update"", ""subtypeField"": ""KIND"",
  ""fields"": [
    { ""name"": ""OBJECTID"", ""type"": ""esriFieldTypeOID"", ""editable"": false },
    { ""name"": ""KIND"", ""type"": ""esriFieldTypeSmallInteger"", ""editable"": true, ""defaultValue"": 2,
      ""domain"": { ""type"": ""codedValue"", ""name"": ""Kinds"", ""codedValues"": [ { ""name"": ""Wood"", ""code"": 1 } ] } },
    { ""name"": ""NOTE"", ""type"": ""esriFieldTypeString"", ""length"": 50, ""defaultValue"": { ""bad"": 1 } } ],
  ""subtypes"": [ { ""code"": 1, ""name"": ""Wood"", ""defaultValues"": { ""NOTE"": ""w"" }, ""domains"": { ""KIND"": { ""type"": ""inherited"" } } } ],
  ""drawingInfo"": { ""renderer"": { ""type"": ""uniqueValue"", ""field1"": ""KIND"",
    ""defaultSymbol"": { ""type"": ""esriSMS"", ""color"": [ 1, 2, 3, 255 ] },
    ""uniqueValueInfos"": [ { ""value"": ""1"", ""symbol"": { ""type"": ""esriSMS"", ""color"": [ 9, 8, 7, 255 ] } } ] } }
}";

        [Fact]
        public void LayerPropertiesAreReadWithFieldsSubtypesAndRenderer()
        {
            var layer = JsonConvert.DeserializeObject<FeatureServiceLayerProperties>(LayerJson,
                new JsonSerializerSettings { Converters = new List<JsonConverter> { IConvertibleConverter.Singleton } });

            Assert.Equal((3, 500, "OBJECTID"), (layer.ID, layer.MaxRecordCount, layer.ObjectIdField));
            Assert.Equal(new[] { "OBJECTID", "KIND", "NOTE" }, layer.Fields.Select(f => f.Name));
            // Through the IConvertible converter the whole default 2 reads as long, and NOTE's
            // object default reads as null.
            Assert.Equal(2L, layer.Fields[1].DefaultValue);
            Assert.Null(layer.Fields[2].DefaultValue);
            // A coded value's code reads as text even though the JSON gives a number.
            Assert.Equal(("1", "Wood"), (layer.Fields[1].Domain.CodedValues[0].Code, layer.Fields[1].Domain.CodedValues[0].Value));
            Assert.Equal((1L, "inherited"), ((long)layer.TableSubtypes[0].SubtypeCode, layer.TableSubtypes[0].Domains["KIND"].Type));
            // The suggested colour comes from the default symbol, not from the unique values.
            Assert.Equal(new List<int> { 1, 2, 3, 255 }, layer.DrawingInfo.Renderer.GetSuggestedColor());
            Assert.Equal(new List<int> { 9, 8, 7, 255 }, layer.DrawingInfo.Renderer.UniqueValueInfos.Single(u => u.Value == "1").Symbol.Color);
            // Unreadable JSON gives null instead of an exception.
            Assert.Null(DrawingInfo.Create("{ not json"));
        }
    }
}
