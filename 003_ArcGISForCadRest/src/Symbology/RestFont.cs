/*
 * Font settings of an ArcGIS REST text symbol as JSON: family, size, style, weight and decoration,
 * with the string fields omitted when null.
 */
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Symbology
{
  public class RestFont
  {
    [JsonProperty("family")]
    public string Family { get; set; }

    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)]
    public long Size { get; set; }

    [JsonProperty("style", NullValueHandling = NullValueHandling.Ignore)]
    public string Style { get; set; }

    [JsonProperty("weight", NullValueHandling = NullValueHandling.Ignore)]
    public string Weight { get; set; }

    [JsonProperty("decoration", NullValueHandling = NullValueHandling.Ignore)]
    public string Decoration { get; set; }
  }
}
