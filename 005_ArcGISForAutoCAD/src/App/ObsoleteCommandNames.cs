namespace ArcGISForAutoCAD.App;
/// <summary>
/// Command names
/// </summary>
internal static class ObsoleteCommandNames
{
    #region AddFeatureLayerObsoleteCommandName

    /// <summary>
    /// Command name for creates new drawing objects that becomes the geometry for new features. (Obsolete name).
    /// </summary>
    public const string AddFeatureLayerObsoleteCommandName = "ESRI_NewFeatureClass";
    #endregion AddFeatureLayerObsoleteCommandName

    /// <summary>
    /// Get or set attribute fields for a given feature layer
    /// </summary>
    public const string AttributesObsoleteCommandName = "ESRI_Attributes";

    /// <summary>
    /// Convert AutoCAD block references to an AutoCAD feature layer (feature class)
    /// </summary>
    public const string BlockToFeatureLayerObsoleteCommandName = "ESRI_BlockToFC";

    #region LayerToFeatureLayerObsoleteCommandName

    /// <summary>
    /// Command name that converts an AutoCAD layer to a feature layer.
    /// </summary>
    /// <remarks>
    /// <para>
    ///  Obsolete command name.
    /// </para>
    /// </remarks>
    public const string LayerToFeatureLayerObsoleteCommandName = "ESRI_LayerToFC";
    #endregion LayerToFeatureLayerObsoleteCommandName

    /// <summary>
    /// Obsolete command name that converts a point to a block.
    /// </summary>
    public const string PointToBlockCommandName = "ESRI_PointToBlock";

    #region TocObsoleteCommandName

    /// <summary>
    /// Command name for displaying the TOC. (Obsolete name).
    /// </summary>
    public const string TocObsoleteCommandName = "Esri_ShowTOC";
    #endregion TocObsoleteCommandName
}
