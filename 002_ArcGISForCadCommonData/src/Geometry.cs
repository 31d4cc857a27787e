using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArcGISForCad.CommonData
{
  /// <summary>
  /// Base class for all geometries.
  /// </summary>
  [JsonObject(MemberSerialization.OptIn)]
  public abstract class Geometry
  {

    /// <summary>
    /// Matching tolerance used when comparing coordinates.
    /// </summary>
    internal static readonly double MatchTolerance = 0.0000001;

    /// <summary>
    /// Only derived geometries can be created; each must supply its own ScaleZ and Matches.
    /// </summary>
    protected Geometry() { }

    /// <summary>
    /// Multiplies the Z coordinate(s) of this geometry by the provided factor.
    /// </summary>
    /// <param name="zFactor"></param>
    public abstract void ScaleZ(double zFactor);

    /// <summary>
    /// Returns true if geometries are geographically equal within some arbitrary tollerance.
    /// </summary>
    /// <param name="other"></param>
    /// <returns></returns>
    public abstract bool Matches(Geometry other);

    /// <summary>
    /// Specifies if the JSON serialization of geometries should contain the hasZ elements.
    /// </summary>
    [JsonProperty("hasZ")]
    public static bool JsonHasZ { get; set; }

    /// <summary>
    /// Specifies if the JSON serialization of geometries should contains bezier curves or curve arcs.
    /// </summary>
    public static bool ShouldUseCurves { get; set; }

    /// <summary>
    /// Specifies if the JSON serialization of geometries should contain the hasM elements.
    /// </summary>
    [JsonProperty("hasM")]
    public static bool JsonHasM { get; set; }

    /// <summary>
    /// Dictionary specifying which curve types to use on the JSON (de)serialization of 2nd+ edition geometries. If this list is empty, ArcGIS geometries are assumed.
    /// </summary>
    public static List<SupportedCurveType> JsonSupportedCurveTypes { get; set; } = new List<SupportedCurveType>();

    /// <summary>
    /// The spatial reference of this geometry.
    /// </summary>
    [JsonProperty("spatialReference")]
    public RestSpatialReference RestSpatialReference { get; set; }
  }

}
