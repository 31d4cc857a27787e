namespace ArcGISForAutoCAD.App;

/// <summary>
/// Command names that aren't used by any menu or button and there's no reason to believe they were instantiated directly by a user in the field.
/// </summary>
internal static class UnusedObsoleteCommandNames
{
    /// <summary>
    /// Add an ESRI map service to the drawing (Obsolete name).
    /// </summary>
    public const string AddEsriMapObsoleteCommandName = "ESRI_AddESRIMap";

    /// <summary>
    /// Command name for executing the AddFeatureServiceByURL command. (Obsolete name).
    /// </summary>
    public const string AddFeatureServiceObsoleteCommandName = "ESRI_AddFeatureServiceByURL";

    /// <summary>
    /// Command name for executing the ESRI_AddImageServiceByURL. (Obsolete name).
    /// </summary>
    public const string AddImageServiceObsoleteCommandName = "ESRI_AddImageServiceByURL";

    /// <summary>
    /// Command name for executing the AddMapServiceByURL command. (Obsolete name).
    /// </summary>
    public const string AddMapServiceByUrlObsoleteCommandName = "ESRI_AddMapServiceByURL";

    #region AddServiceObsoleteCommandName

    /// <summary>
    /// Command name for executing the AddFeatureService or AddMapService commands. (Obsolete name).
    /// </summary>
    public const string AddServiceObsoleteCommandName = "ESRI_AddService";
    #endregion AddServiceObsoleteCommandName

    /// <summary>
    /// Command name for launching the coordinate system list. (Obsolete name).
    /// </summary>
    public const string CoordinateSystemListObsoleteCommandName = "ESRI_ListCS";

    /// <summary>
    /// Command name for opening the MapCoordinateSystem dialog box. (Obsolete name).
    /// </summary>
    public const string CoordinateSystemObsoleteCommandName = "ESRI_AssignCS";

    /// <summary>
    /// Command name for removing the coordinate system from the drawing. (Obsolete name).
    /// </summary>
    public const string CoordinateSystemRemoveObsoleteCommandName = "ESRI_RemoveCS";

    /// <summary>
    /// Command name for deleting all feature objects. (Obsolete name).
    /// </summary>
    public const string DeleteAllFeatureServiceObsoleteCommandName = "ESRI_DeleteAllFeatureServices";

    /// <summary>
    /// Command name for the DeleteFeatureClass command. (Obsolete name).
    /// </summary>
    public const string DeleteFeatureClassObsoleteCommandName = "ESRI_DeleteFeatureClass";

    /// <summary>
    /// Command name for the DeleteFeatureService command. (Obsolete name).
    /// </summary>
    public const string DeleteFeatureServiceObsoleteCommandName = "ESRI_DeleteFeatureService";

    /// <summary>
    /// Command name for resetting all edits in the synchronized feature services.  (Obsolete name).
    /// </summary>
    public const string DiscardAllEditsObsoleteCommandName = "ESRI_DiscardAllEdits";

    /// <summary>
    /// Command name for resetting feature service edits. (Obsolete name).
    /// </summary>
    public const string DiscardEditsObsoleteCommandName = "ESRI_DiscardEdits";

    /// <summary>
    /// Command name for disconnecting a feature service from the drawing. (Obsolete name).
    /// </summary>
    public const string DisconnectFeatureServiceObsoleteCommandName = "ESRI_DisconnectFeatureService";

    /// <summary>
    /// Command name for creating a Webmap using the content of an open drawing in ArcGIS.
    /// </summary>
    public const string ExportMapObsoleteCommandName = "ESRI_ExportMap";

    /// <summary>
    /// Command name to display the properties of a web feature. (Obsolete name).
    /// </summary>
    public const string FeatureClassPropertiesObsoleteCommandName = "ESRI_FeatureClassProperties";

    /// <summary>
    /// Command name to display the feature layer properties. (Obsolete name).
    /// </summary>
    public const string MapServicePropertiesObsoleteCommandName = "ESRI_MapServiceProperties";

    /// <summary>
    /// Command name to show all of the attributes for a selected object. (Obsolete name).
    /// </summary>
    public const string OpenAttributeTableObsoleteCommandName = "ESRI_OpenAttributeTable";

    #region RefreshMapObsoleteCommandName

    /// <summary>
    /// Command name for the RefreshAllMaps command. (Obsolete name).
    /// </summary>
    public const string RefreshAllMapsObsoleteCommandName = "ESRI_RefreshAllMaps";

    /// <summary>
    /// Command name for the RefreshMap command. (Obsolete name).
    /// </summary>
    public const string RefreshMapObsoleteCommandName = "ESRI_RefreshMap";
    #endregion RefreshMapObsoleteCommandName

    /// <summary>
    /// Obsolete command name for query object query.
    /// </summary>
    public const string SelectByAttributeObsoleteCommandName = "ESRI_SelectByAttribute";

    /// <summary>
    /// Selects all ESRI features objects in the XData attached to active drawing objects. (Obsolete name).
    /// </summary>
    public const string SelectFeatureObjectsObsoleteCommandName = "ESRI_SelectFeatureObjects";

    /// <summary>
    /// Selects all ESRI features in the XData attached to active drawing objects. (Obsolete name).
    /// </summary>
    /// <remarks>
    /// <para>Used by an unreleased GIS app; not used by released AFA tools.  Candidate for deletion after the unreleased app.</para>
    /// </remarks>
    public const string SelectFeaturesObsoleteCommandName = "ESRI_SelectFeatures";

    #region SetFeatureServiceLimitObsoleteCommandName

    /// <summary>
    /// Command name for setting the current feature service limit on the number of objects returned with each request. (Obsolete name).
    /// </summary>
    public const string SetCurrentMapLimitObsoleteCommandName = "ESRI_SetCurrentMapLimit";

    /// <summary>
    /// Command name for setting the current feature service limit on the number of objects returned with each request. (Obsolete name).
    /// </summary>
    public const string SetCurrentSynchronizeFeatureServiceLimitObsoleteCommandName = "ESRI_SetCurrentFeatureServiceLimit";

    /// <summary>
    /// Command name for setting the current feature service limit on the number of objects returned with each request. (Obsolete name).
    /// </summary>
    public const string SetFeatureServiceLimitObsoleteCommandName = "ESRI_SetFeatureServiceLimit";
    #endregion SetFeatureServiceLimitObsoleteCommandName

    /// <summary>
    /// Command name that executes the ArcGIS Help Window. (Obsolete name).
    /// </summary>
    public const string ShowHelpObsoleteCommandName = "ESRI_ArcGISHelp";

    /// <summary>
    /// Command name for applying interactive feature service edits to the web feature service. (Obsolete name).
    /// </summary>
    public const string SynchronizeFeatureServiceObsoleteCommandName = "ESRI_Synchronize";

    /// <summary>
    /// Command name for executing the TableSelected command. (Obsolete name).
    /// </summary>
    public const string TableSelectedObsoleteCommandName = "ESRI_TableSelected";

    /// <summary>
    /// Command name for zooming to the selected ESRI feature(s).
    /// </summary>
    public const string ZoomFeaturesObsoleteCommandName = "ESRI_ZoomFeatures";

    /// <summary>
    /// Command name for zooming all ESRI features. (Obsolete name).
    /// </summary>
    public const string ZoomObsoleteCommandName = "ESRI_ZoomExtents";
}
