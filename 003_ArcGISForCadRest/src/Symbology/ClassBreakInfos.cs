/*
 * Describes one class-break entry of a renderer in ArcGIS REST JSON: a value range kept as strings
 * and its symbol, with label and description left out when null.
 */
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Symbology
{
  public class ClassBreakInfos
  {
    [JsonProperty("classMinValue")]
    public string ClassMinValue { get; set; }

    [JsonProperty("classMaxValue")]
    public string ClassMaxValue { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    public string Label { get; set; }

    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    [JsonProperty("symbol")]
    public Symbol Symbol { get; set; }
  }
}
