namespace ArcGISForAutoCAD.Labels;
/// <summary>
/// Result of one label selection step; values are implicit from zero in declaration order, so
/// adding a member anywhere but the end shifts later values.
/// </summary>
internal enum LabelStatus : int
{
    /// <summary>
    /// Selected
    /// </summary>
    Selected,
    /// <summary>
    /// Backup
    /// </summary>
    Back,
    /// <summary>
    /// Skip
    /// </summary>
    Skip,
    /// <summary>
    /// Remove
    /// </summary>
    Remove,
    /// <summary>
    /// Exit
    /// </summary>
    Exit,
    /// <summary>
    /// Bad selection
    /// </summary>
    BadSelection
}
