namespace ArcGISForAutoCAD.Common;
/// <summary>
/// Buffering status.
/// </summary>
public enum BufferStatus : int
{
    /// <summary>
    /// Ok
    /// </summary>
    Ok,
    /// <summary>
    /// Cancelled by user
    /// </summary>
    Cancelled
}
