namespace ArcGISForCad.Layers.FeatureLayers.Interface
{
    /// <summary>
    /// An object known by a unique handle within its collection.
    /// </summary>
    public interface IHandle<out T>
    {
        T Handle { get; }
    }
}
