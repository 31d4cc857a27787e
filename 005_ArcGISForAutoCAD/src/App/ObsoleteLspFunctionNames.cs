namespace ArcGISForAutoCAD.App;
/// <summary>
/// Older script function names, listed apart from the current ones. Each of these strings differs
/// from every name in LspFunctionNames, so any of them that is still registered keeps an extra name
/// for the same function. Where the summary of a name here does not match its action, go by the
/// string, because the string is what scripts call and the summary carries no weight at runtime.
/// </summary>
internal static class ObsoleteLspFunctionNames
{
    #region FeatureClassLspFunctionName

    /// <summary>
    /// Add a feature layer - Obsolete name
    /// </summary>
    public const string FeatureClassAddObsoleteLspFunctionName = "esri_featureclass_add";

    /// <summary>
    /// Get attributes for a feature layer - Obsolete name
    /// </summary>
    public const string FeatureClassGetLspFunctionName = "esri_featureclass_get";

    /// <summary>
    /// Get field definitions names - Obsolete name
    /// </summary>
    public const string FeatureClassNamesLspFunctionName = "esri_featureclass_names";

    /// <summary>
    /// Get the current query string on a feature layer - Obsolete name
    /// </summary>
    public const string FeatureClassQueryGetLspFunctionName = "esri_featureclass_getquery";

    /// <summary>
    /// Set feature layer query - Obsolete name
    /// </summary>
    public const string FeatureClassQuerySetLspFunctionName = "esri_featureclass_setquery";

    /// <summary>
    /// Remove field definitions - Obsolete name
    /// </summary>
    public const string FeatureClassRemoveLspFunctionName = "esri_featureclass_remove";

    /// <summary>
    /// Select features in the drawing from a list of indexes - Obsolete name
    /// </summary>
    public const string FeatureClassSelectFeaturesLspFunctionName = "esri_featureclass_select";
    #endregion FeatureClassLspFunctionName

    /// <summary>
    /// Apply a symbol from gallery or local .PNG file to selected feature(s).  Obsolete name
    /// </summary>
    public const string FeatureLayerApplySymbolLspFunctionName = "esri_featurelayer_applysymbol";

    #region FeatureServiceLspFunctionName

    /// <summary>
    /// Get information for a particular feature service.  Obsolete name
    /// </summary>
    public const string FeatureServiceGetLspFunctionName = "esri_featureservice_get";

    /// <summary>
    /// Remove a selected feature layer.  Obsolete name
    /// </summary>
    public const string FeatureServiceRemoveLspFunctionName = "esri_featureservice_remove";

    /// <summary>
    /// Set name for NGW feature servce in current dwg.  Obsolete name
    /// </summary>
    public const string FeatureServiceSetLspFunctionName = "esri_featureservice_set";

    /// <summary>
    /// Get available feature service names.  Obsolete name
    /// </summary>
    public const string FeatureServiceNamesLspFunctionName = "esri_featureservice_names";

    /// <summary>
    /// Commit feature layer edits.  Obsolete name
    /// </summary>
    public const string FeatureServiceCommitLspFunctionName = "esri_featureservice_commit";

    /// <summary>
    /// Discard edits on a feature service.  Obsolete name
    /// </summary>
    public const string FeatureServiceDiscardLspFunctionName = "esri_featureservice_discardedits";
    #endregion FeatureServiceLspFunctionName

    /// <summary>
    /// Get available subtype names
    /// </summary>
    public const string SubtypeNamesLspFunctionName = "esri_subtype_names";
}
