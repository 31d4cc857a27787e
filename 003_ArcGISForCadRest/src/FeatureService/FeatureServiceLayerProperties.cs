using System.Collections.Generic;
using ArcGISForCad.CommonData;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.Symbology;
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.FeatureService
{
    /// <summary>
    ///   https://developers.arcgis.com/rest/services-reference/layer-feature-service-.htm
    /// </summary>
    public class FeatureServiceLayerProperties
    {
        [JsonProperty("id")] public int ID { get; set; }

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("geometryType")] public string GeometryType { get; set; }

        [JsonProperty("sourceSpatialReference")] public RestSpatialReference SourceSpatialReference { get; set; }

        [JsonProperty("objectIdField")] public string ObjectIdField { get; set; }

        [JsonProperty("maxRecordCount")] public int MaxRecordCount { get; set; }

        [JsonProperty("capabilities")] public string Capabilities { get; set; }

        [JsonProperty("isDataBranchVersioned")] public bool IsDataBranchVersioned { get; set; }

        [JsonProperty("editFieldsInfo")] public EditFieldsInfo EditFieldsInfo { get; set; }

        [JsonProperty("drawingInfo")] public DrawingInfo DrawingInfo { get; set; }

        [JsonProperty("fields")] public List<RestField> Fields { get; set; }

        [JsonProperty("subtypeField")] public string SubtypeField { get; set; }

        [JsonProperty("typeIdField")] public string TypeIdField { get; set; }

        /// <summary>
        /// The subtypes of a table ("subtypes"), each known by its code.
        /// </summary>
        [JsonProperty("subtypes")] public List<JsonSubtype> TableSubtypes { get; set; }

        /// <summary>
        /// The feature types of a layer ("types"), each known by its id.
        /// </summary>
        [JsonProperty("types")] public List<JsonSubtype> LayerSubtypes { get; set; }
    }
}
