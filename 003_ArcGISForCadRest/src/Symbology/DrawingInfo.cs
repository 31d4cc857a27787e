/*
 * Holds a layer's drawing information as JSON: a renderer plus transparency, labeling and
 * fixed-symbol settings. An instance comes either from a default per geometry type or from a JSON
 * string, and ToString writes it back out.
 */
using Newtonsoft.Json;
using System;

namespace ArcGISForCad.Rest.Symbology
{
  public class DrawingInfo
  {
    /// <summary>
    /// Each access builds a new instance, so callers may change the result without altering later
    /// defaults.
    /// </summary>
    [JsonIgnore]
    public static DrawingInfo PointDefault => new DrawingInfo() { Renderer = Renderer.PointDefault };

    [JsonIgnore]
    public static DrawingInfo PolylineDefault => new DrawingInfo() { Renderer = Renderer.PolylineDefault };

    [JsonIgnore]
    public static DrawingInfo PolygonDefault => new DrawingInfo() { Renderer = Renderer.PolygonDefault };

    public static DrawingInfo GetDefaultDrawingInfo(string geometryRestType)
    {
      switch (geometryRestType)
      {
        case "esriGeometryPoint":
          return PointDefault;
        case "esriGeometryPolyline":
          return PolylineDefault;
        case "esriGeometryPolygon":
          return PolygonDefault;
        // Any other type, null included, gives no default.
        default:
          return null;
      }
    }


    [JsonProperty("renderer")]
    public Renderer Renderer { get; set; }

    [JsonProperty("transparency")]
    public long Transparency { get; set; }

    [JsonProperty("labelingInfo")]
    public object LabelingInfo { get; set; }

    [JsonProperty("fixedSymbols")]
    public bool FixedSymbols { get; set; }

    public override string ToString()
    {
      return JsonConvert.SerializeObject(this);
    }

    public static DrawingInfo Create(string jsonString)
    {
      // Blank input and JSON that fails to parse both give null rather than an exception.
      try {
        if (string.IsNullOrWhiteSpace(jsonString))
        {
          return null;
        }
        return JsonConvert.DeserializeObject<DrawingInfo>(jsonString);
      }
      catch (Exception) { return null; }
    }
  }
}
