/*
 * Models an ArcGIS REST renderer as JSON with Newtonsoft, covering the fields of simple,
 * unique-value and class-break renderers in one class; most optional fields are left out when
 * null. The default renderers per geometry type are of type simple and use the matching default
 * symbol for both Symbol and DefaultSymbol. GetSuggestedColor asks the chosen symbol for a color.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ArcGISForCad.Rest.Symbology
{
  /// <summary>
  /// One visual variable entry; the Fields property maps to the single JSON key field.
  /// </summary>
  public class VisualVariable
  {
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("rotationType")]
    public string RotationType { get; set; }

    [JsonProperty("field")]
    public string Fields { get; set; }
  }

  public class Renderer
  {
    /// <summary>
    /// Type value used by the three default renderers.
    /// </summary>
    [JsonIgnore]
    private const string DefaultType = "simple";

    /// <summary>
    /// A new renderer is built on each access, with Symbol and DefaultSymbol both taken from
    /// Symbol.PointDefault.
    /// </summary>
    [JsonIgnore]
    public static Renderer PointDefault => new Renderer() { Symbol = Symbol.PointDefault, DefaultSymbol = Symbol.PointDefault, Type = DefaultType };

    [JsonIgnore]
    public static Renderer PolylineDefault => new Renderer() { Symbol = Symbol.PolylineDefault, DefaultSymbol = Symbol.PolylineDefault, Type = DefaultType };

    [JsonIgnore]
    public static Renderer PolygonDefault => new Renderer() { Symbol = Symbol.PolygonDefault, DefaultSymbol = Symbol.PolygonDefault, Type = DefaultType };

    /// <summary>
    /// Type and Symbol carry no NullValueHandling setting, so they are written as null when unset.
    /// </summary>
    [JsonProperty("type")]
    public string Type { get; set; }

    [JsonProperty("symbol")]
    public Symbol Symbol { get; set; }

    [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
    public string Label { get; set; }

    [JsonProperty("description", NullValueHandling = NullValueHandling.Ignore)]
    public string Description { get; set; }

    [JsonProperty("rotationType", NullValueHandling = NullValueHandling.Ignore)]
    public string RotationType { get; set; }

    [JsonProperty("rotationExpression", NullValueHandling = NullValueHandling.Ignore)]
    public string RotationExpression { get; set; }

    [JsonProperty("visualVariables", NullValueHandling = NullValueHandling.Ignore)]
    public VisualVariable[] VisualVariables { get; set; }

    /// <summary>
    /// Field1 to Field3 and FieldDelimiter describe the fields a unique-value renderer combines.
    /// Field, the classification and normalization settings, MinValue and ClassBreakInfos describe
    /// a class-breaks renderer.
    /// </summary>
    [JsonProperty("field1", NullValueHandling = NullValueHandling.Ignore)]
    public string Field1 { get; set; }

    [JsonProperty("field2", NullValueHandling = NullValueHandling.Ignore)]
    public string Field2 { get; set; }

    [JsonProperty("field3", NullValueHandling = NullValueHandling.Ignore)]
    public string Field3 { get; set; }

    [JsonProperty("fieldDelimiter", NullValueHandling = NullValueHandling.Ignore)]
    public string FieldDelimiter { get; set; }

    [JsonProperty("defaultSymbol", NullValueHandling = NullValueHandling.Ignore)]
    public Symbol DefaultSymbol { get; set; }

    [JsonProperty("defaultLabel", NullValueHandling = NullValueHandling.Ignore)]
    public string DefaultLabel { get; set; }

    [JsonProperty("uniqueValueInfos", NullValueHandling = NullValueHandling.Ignore)]
    public List<UniqueValueInfos> UniqueValueInfos { get; set; }

    [JsonProperty("field", NullValueHandling = NullValueHandling.Ignore)]
    public string Field { get; set; }

    [JsonProperty("classificationMethod", NullValueHandling = NullValueHandling.Ignore)]
    public string ClassificationMethod { get; set; }

    [JsonProperty("normalizationType", NullValueHandling = NullValueHandling.Ignore)]
    public string NormalizationType { get; set; }

    [JsonProperty("normalizationField", NullValueHandling = NullValueHandling.Ignore)]
    public string NormalizationField { get; set; }

    [JsonProperty("normalizationTotal", NullValueHandling = NullValueHandling.Ignore)]
    public string NormalizationTotal { get; set; }

    [JsonProperty("backgroundFillSymbol", NullValueHandling = NullValueHandling.Ignore)]
    public Symbol BackgroundFillSymbol { get; set; }

    [JsonProperty("minValue", NullValueHandling = NullValueHandling.Ignore)]
    public string MinValue { get; set; }

    [JsonProperty("classBreakInfos", NullValueHandling = NullValueHandling.Ignore)]
    public List<ClassBreakInfos> ClassBreakInfos { get; set; }

    /// <summary>
    /// Serializes with the JsonProperty names and the null rules above.
    /// </summary>
    public override string ToString()
    {
      return JsonConvert.SerializeObject(this);
    }

    public List<int> GetSuggestedColor()
    {
      // Symbol wins over DefaultSymbol. For example, with Symbol null and DefaultSymbol set, the
      // color comes from DefaultSymbol; with both null the result is null.
      var selectedSymbol = this.Symbol ?? this.DefaultSymbol;
      if (selectedSymbol == null)
        return null;
      return selectedSymbol.GetSuggestedColor();
    }
  }
}
