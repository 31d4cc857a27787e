namespace ArcGISForAutoCAD.App;
/// <summary>
/// Lsp function names
/// </summary>
internal static class InternalLspFunctionNames
{
    /// <summary>
    /// Dump drawing info
    /// </summary>
    public const string FeatureLayerDumpDrawingInfo = "esri_FeatureLayer_dumpDrawingInfo";
    /// <summary>
    /// Remove drawing info
    /// </summary>
    public const string FeatureLayerRemoveDrawingInfo = "esri_FeatureLayer_removeDrawingInfo";
}
