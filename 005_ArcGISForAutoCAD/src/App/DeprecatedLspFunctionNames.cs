namespace ArcGISForAutoCAD.App;
/// <summary>
/// Lsp function names
/// </summary>
internal static class DeprecatedLspFunctionNames
{
    /// <summary>
    /// Feature service add
    /// </summary>
    public const string FeatureServiceAddLspFunctionName = "esri_featureservice_add";
}
