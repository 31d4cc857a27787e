using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Maps
{
  /// <summary>
  ///   https://developers.arcgis.com/rest/services-reference/get-image-service.htm
  /// </summary>
  public class ImageServiceProperties
  {
    [JsonProperty("currentVersion")] public string CurrentVersion { get; set; }
    [JsonProperty("name")] public string Name { get; set; }
    [JsonProperty("description")] public string Description { get; set; }

    [JsonProperty("allowRasterFunction")] public bool AllowRasterFunction { get; set; }
  }

  /// <summary>
  ///   Intended to be  serialized then inserted into formatted string
  ///   Example: f=pjson&layers= [{"id":0,"query":"NAMEConstant = 'Barrow'"},{..}]
  /// </summary>
  public class ExportMapLayerDefinition
  {
    /// <summary>
    /// Not marked for JSON, so serializing uses the member names LayerId and Query, not the "id"
    /// and "query" keys shown in the example.
    /// </summary>
    public int LayerId { get; set; }

    public string Query { get; set; }

    public override string ToString()
    {
      // Gives "id:query", for example "0:POP > 5", a form that differs from the JSON layer list
      // shown above.
      return $"{LayerId}:{Query}";
    }
  }
}
