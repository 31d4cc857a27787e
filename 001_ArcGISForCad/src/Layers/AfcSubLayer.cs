namespace ArcGISForCad.Layers
{
  using System.Collections.Generic;
  using System.Linq;
  using ArcGISForCad.Common;
  using ArcGISForCad.CoordinateSystem;
  using ArcGISForCad.Layers.MapLayers;
  using Esri.ArcGISRuntime.Geometry;

  /// <summary>
  /// A class to represent an individual sublayer in the extended AfcLayer class
  /// </summary>
  public abstract class AfcSubLayer: AggregateRoot
  {
    /// <summary>
    /// The name of the sublayer
    /// </summary>
    public InsensitiveComparisonString Name { get; set; }
    
    /// <summary>
    /// The Id of the sublayer
    /// </summary>
    public int SubLayerId { get; set; }

    /// <summary>
    /// The native spatial reference for which the layer data was coded
    /// </summary>
    public virtual SpatialReference SourceSpatialReference { get; set; }

    /// <summary>
    /// The collection of sublayers if any exist for this sublayer.
    /// </summary>
    public abstract IReadOnlyList<AfcSubLayer> SubLayers { get; }

    /// <summary>
    /// The parent object of this sublayer
    /// </summary>
    public AfcLayer Parent { get; set; }

    /// <summary>
    /// Adds information about this sublayer to the IDictionary of properties object.
    /// </summary>
    /// <param name="properties">The IDictionary of properties.</param>
    internal virtual void AddProperties(IDictionary<string, object> properties)
    {
      // Keys include the sublayer id, so nested sublayers add their own entries without clashing
      // unless ids repeat.
      AfcLayer.AddProperty(properties, $"Sublayer_{SubLayerId}_Name", this.Name);
      foreach (var sublayer in this.SubLayers)
        sublayer.AddProperties(properties);
    }

    /// <summary>
    /// Returns a collection of datum transformations that match the sublayers native SR to the MSP.
    /// Doesn't include transformations if SR's are the same.
    /// </summary>
    /// <param name="mspDto">The DTO for a map spatial reference (MSP)</param>
    /// <returns>A collection of matching datum transformations</returns>
    public IEnumerable<AfcDatumTransformation> FindMatchingDatumTransformations(MapSpatialParametersDto mspDto)
    {
      var transformations = new List<AfcDatumTransformation>();
      // Only web image sublayers contribute their own transformation; other types only gather from
      // their children.
      if (this is AfcWebImageSubLayer)
      {
        var srFrom = this.SourceSpatialReference;
        var srTo = SpatialReference.Create(mspDto.SpatialReferenceWkt);
        // A null result, for example when no transformation is listed for the pair, adds nothing.
        var transform = mspDto.DatumTransformationCollection.Lookup(srFrom, srTo);
        if (transform!=null)
          transformations.Add(transform);
      }

      foreach (var layer in this.SubLayers)
      {
        transformations.AddRange(layer.FindMatchingDatumTransformations(mspDto));
      }

      // Duplicates gathered from several sublayers are removed, keeping the first occurrence of
      // each.
      return transformations.Distinct();
    }

    public override string ToString()
    {
      return (string)this.Name;
    }
  }
}
