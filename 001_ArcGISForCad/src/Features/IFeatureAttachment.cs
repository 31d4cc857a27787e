namespace ArcGISForCad.Features
{
    /// <summary>
    /// Something shown in a feature's attachment list: a file attached to it or its related
    /// records.
    /// </summary>
    public interface IFeatureAttachment
    {
    }
}
