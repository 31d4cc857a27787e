/*
 * Models a REST symbol for reading and writing JSON, with ready-made default symbols for points,
 * polylines and polygons. Each default and its colour list are built anew on every get, so a
 * caller may change one without touching another. Optional members that are null are left out when
 * the symbol is written.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcGISForCad.Rest.Symbology
{
  /// <summary>
  ///   https://developers.arcgis.com/documentation/common-data-types/symbol-objects.htm
  ///   Members not named here are kept as read, so a symbol is written back whole.
  /// </summary>
  public class Symbol
  {
    [JsonIgnore]
    public static Symbol PointDefault => new Symbol
    {
      Type = SymbolTypeConstants.SimpleMarkerSymbol, Style = SymbolStyleConstants.SMS_Circle, Color = DefaultColor, Size = 4,
      Outline = new Symbol { Type = SymbolTypeConstants.SimpleLineSymbol, Style = SymbolStyleConstants.SLS_Solid, Color = DefaultColor, Width = 1 }
    };

    [JsonIgnore]
    public static Symbol PolylineDefault => new Symbol
    {
      Type = SymbolTypeConstants.SimpleLineSymbol, Style = SymbolStyleConstants.SLS_Solid, Color = DefaultColor, Width = 1
    };

    [JsonIgnore]
    public static Symbol PolygonDefault => new Symbol
    {
      Type = SymbolTypeConstants.SimpleFillSymbol, Style = SymbolStyleConstants.SFS_Solid, Color = DefaultColor,
      Outline = new Symbol { Type = SymbolTypeConstants.SimpleLineSymbol, Style = SymbolStyleConstants.SLS_Solid, Color = DefaultColor, Width = 1 }
    };

    /// <summary>
    /// Opaque black as red, green, blue and alpha.
    /// </summary>
    private static List<int> DefaultColor => new List<int> { 0, 0, 0, 255 };

    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("style", NullValueHandling = NullValueHandling.Ignore)]
    public string Style { get; set; }

    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public List<int> Color { get; set; }

    /// <summary>
    /// Size is used by the point marker and Width by lines and outlines; a shape sets only the one
    /// it needs, so the other stays null and is not written.
    /// </summary>
    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)]
    public double? Size { get; set; }

    [JsonProperty("width", NullValueHandling = NullValueHandling.Ignore)]
    public double? Width { get; set; }

    [JsonProperty("outline", NullValueHandling = NullValueHandling.Ignore)]
    public Symbol Outline { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> OtherMembers { get; set; }

    /// <summary>
    /// The symbol's own colour, else its outline's; null when neither has one.
    /// </summary>
    public List<int> GetSuggestedColor()
    {
      // Example: a fill with no colour whose outline has [255, 0, 0, 255] gives [255, 0, 0, 255].
      return Color ?? Outline?.Color;
    }
  }
}
