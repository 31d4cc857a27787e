/*
 * Keeps a mutable list of AfcLayer objects behind ICollection and works out the combined map
 * extent of their runtime layers. The Extent getter starts from the first layer whose full extent
 * is valid. It then unions each later valid extent into it through GeometryEngine. Layers with a
 * missing or invalid extent, or whose union throws, are skipped. An empty list, or one with no
 * valid extent, yields BoundingBox.DefaultEnvelope, and BoundingBox wraps whatever Extent returns.
 */
namespace ArcGISForCad.Layers
{
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using Common;
  using Esri.ArcGISRuntime.Geometry;

  public class AfcLayerCollection : ICollection<AfcLayer>
  {
    private readonly List<AfcLayer> _layerCollection;

    /// <summary>
    /// The sequence is copied into a new list, so later changes to the source sequence don't reach
    /// this collection.
    /// </summary>
    public AfcLayerCollection(IEnumerable<AfcLayer> list)
    {
      this._layerCollection = new List<AfcLayer>(list);
    }

    public AfcLayerCollection()
    {
      this._layerCollection = new List<AfcLayer>();
    }

    /// <summary>
    /// Rebuilt on every access, because Extent recomputes the union from the current layers each
    /// time.
    /// </summary>
    public BoundingBox BoundingBox => new BoundingBox(Extent);

    public Envelope Extent
    {
      get
      {
        if (!_layerCollection.Any())
          return BoundingBox.DefaultEnvelope;

        // Stays null until a layer with a valid extent is found; later layers can only widen it.
        Envelope currentExtent = null;
        foreach (var layer in _layerCollection)
        {
          // Any exception for one layer is caught, so that layer is left out and the rest still
          // count.
          try
          {
            if (currentExtent == null)
            {
              if (BoundingBox.IsEnvelopeExtentValid(layer.RuntimeLayer?.FullExtent))
                currentExtent = layer.RuntimeLayer?.FullExtent;
              continue;
            }

            var newExtent = layer.RuntimeLayer?.FullExtent;
            if (newExtent == null || !BoundingBox.IsEnvelopeExtentValid(newExtent))
              continue;

            // The union's extent is the smallest envelope covering both, e.g. (0,0)-(10,10) and
            // (5,5)-(20,8) give (0,0)-(20,10).
            var unionExtent = GeometryEngine.Union(currentExtent, newExtent)?.Extent;
            if (BoundingBox.IsEnvelopeExtentValid(unionExtent))
              currentExtent = unionExtent;
          }
          catch
          {
          }
        }
      
        return currentExtent??BoundingBox.DefaultEnvelope;
      }
    }

    public int Count => _layerCollection.Count;
    public bool IsReadOnly => false;

    public void Add(AfcLayer item)
    {
      _layerCollection.Add(item);
    }

    public void Clear()
    {
      _layerCollection.Clear();
    }

    public bool Contains(AfcLayer item)
    {
      return _layerCollection.Contains(item);
    }

    public void CopyTo(AfcLayer[] array, int arrayIndex)
    {
      foreach (var layer in this._layerCollection)
        array.SetValue(layer, arrayIndex++);
    }

    public IEnumerator<AfcLayer> GetEnumerator()
    {
      return this._layerCollection.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return this.GetEnumerator();
    }

    public bool Remove(AfcLayer item)
    {
      return this._layerCollection.Remove(item);
    }
  }
}
