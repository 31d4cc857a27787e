using ArcGISForCad.CommonData;
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.FeatureService
{
    /// <summary>
    /// An extent in REST JSON: the corners and their spatial reference.
    /// </summary>
    public class Extent
    {
        [JsonProperty("xmin")] public double XMin { get; set; }

        [JsonProperty("ymin")] public double YMin { get; set; }

        [JsonProperty("xmax")] public double XMax { get; set; }

        [JsonProperty("ymax")] public double YMax { get; set; }

        [JsonProperty("spatialReference")] public RestSpatialReference RestSpatialReference { get; set; }
    }
}
