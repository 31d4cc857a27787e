using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Symbology
{
  /// <summary>
  /// One value of a unique value renderer and its symbol.
  /// </summary>
  public class UniqueValueInfos
  {
    [JsonProperty("value")]
    public string Value { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    public string Label { get; set; }

    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    [JsonProperty("symbol")]
    public Symbol Symbol { get; set; }
  }
}
