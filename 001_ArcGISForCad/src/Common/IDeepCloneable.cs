namespace ArcGISForCad.Common
{
    /// <summary>
    /// Gives a copy that shares no mutable state with the source, as T.
    /// </summary>
    public interface IDeepCloneable<out T>
    {
        T DeepClone();
    }
}
