namespace ArcGISForAutoCAD.App;
/// <summary>
/// Command names
/// </summary>
/// <remarks>
/// <para>Values come from the CUIX file and must exist in that file.</para>
/// </remarks>
internal static class CommandNames
{
    /// <summary>
    /// This is the entrypoint for APS
    /// </summary>
    public const string Load = "ESRI_Load";

    /// <summary>
    /// Show an "about" type message
    /// </summary>
    public const string AboutCommandName = "ESRI_AboutArcGIS";
    /// <summary>
    /// Add data layer(s) via a file browser.
    /// </summary>
    public const string AddDataCommandLineCommandName = "-ESRI_AddData";
    /// <summary>
    /// Add data layer(s) via a file browser.
    /// </summary>
    public const string AddDataCommandName = "ESRI_AddData";

    /// <summary>
    /// Add data layer via a URL.
    /// </summary>
    public const string AddDataByUrlCommandName = "ESRI_AddDataUrl";

    /// <summary>
    /// Command name for creates new drawing objects that becomes the geometry
    /// for new features.
    /// </summary>
    public const string AddFeatureLayerCommandName = "ESRI_NewFeatureLayer";

    /// <summary>
    /// Convert AutoCAD block reference's to an AutoCAD feature layer
    /// </summary>
    public const string BlockToFeatureLayerCommandName = "ESRI_BlockToFeatureLayer";

    /// <summary>
    /// Change the element type (symbol and feature template) associated with
    /// a particular feature. If there are multiple images in the Features
    /// folder of the document, then the Select
    /// Symbol/Feature Template dialog will be displayed to pick the replacement
    /// symbol, otherwise, only a single image is present and only one choice is
    /// possile, so that image will be selected and assigned without user
    /// interaction.
    /// </summary>
    public const string ChangeElementTypeCommandName = "ESRI_ChangeElementType";

    /// <summary>
    /// Change the CS from the command line.
    /// </summary>
    public const string CoordinateSystemCommandLineName = "-ESRI_CoordinateSystem";

    /// <summary>
    /// Change the CS.
    /// </summary>
    public const string CoordinateSystemCommandName = "ESRI_CoordinateSystem";

    /// <summary>
    /// Command name for creates new drawing objects that becomes the geometry for new features.
    /// </summary>
    public const string CreateFeatureCommandName = "ESRI_CreateFeature";

    /// <summary>
    /// DiscardAllEdits
    /// </summary>
    public const string DiscardAllEditsCommandName = "ESRI_DiscardAllEdits";

    /// <summary>
    /// Elevate to feature layer the fielded X-data
    /// </summary>
    /// <remarks>
    /// <para>
    /// The object must have X-data registered by the ArcGIS app.
    /// </para>
    /// </remarks>
    public const string ElevateToFieldUiCommandName = "ESRI_ElevateToField";

    /// <summary>
    /// Elevate to feature layer the fielded x-data
    /// </summary>
    /// <remarks>
    /// <para>
    /// The object must have xdata registered by the ArcGIS app.
    /// </para>
    /// </remarks>
    public const string ElevateToFieldCommandLineName = "-ESRI_ElevateToField";

    /// <summary>
    /// Convert AutoCAD blocks and layers to a feature layer
    /// </summary>
    public const string EntityToFeatureLayerCommandName = "ESRI_EntityToFeatureLayer";

    /// <summary>
    /// Show or hide ribbon contextual tab for feature layer DefinitionQuery tool.
    /// </summary>
    public const string FeatureLayerCommandName = "ESRI_FeatureLayer";

    /// <summary>
    /// Select records in a feature layer by attribute.
    /// </summary>
    public const string FeatureLayerSelectByAttribute = "ESRI_SelectByAttribute";

    /// <summary>
    /// Generate a label non-interactively (LISP based)
    /// </summary>
    public const string GenerateLabelCommandLineName = "-ESRI_GenerateLabel";

    /// <summary>
    /// Generate single label from Civil 3D UI
    /// </summary>
    public const string GenerateLabelUiCommandName = "ESRI_GenerateLabel";

    /// <summary>
    /// Command name that shows the document attributes for a feature object.
    /// </summary>
    public const string IdentifyFeatureCommandName = "ESRI_IdentifyFeature";

    /// <summary>
    /// Identify a location and select all underlying features.
    /// </summary>
    public const string IdentifyMapCommandLineCommandName = "-ESRI_IdentifyMap";

    /// <summary>
    /// Identify a location and select all underlying features.
    /// </summary>
    public const string IdentifyMapCommandName = "ESRI_IdentifyMap";
    /// <summary>
    /// Import a set of feature layers from another drawing as an XML schema.
    /// </summary>
    public const string ImportSchemaCommandName = "ESRI_ImportSchema";

    /// <summary>
    /// NEVER MENU OR RIBBON
    /// </summary>
    public const string InternalPlaceBlockCommandName = "Esri_InternalPlaceBlock";

    /// <summary>
    /// For detecting the end of a command.
    /// </summary>
    public const string InternalFinishCommandName = "ESRI_QuietFinishCommand";

    /// <summary>
    /// Command name that converts an AutoCAD layer to a feature layer.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Command changed from ESRI_convertIC so that it works with a 'Command Localizer' script.
    /// </para>
    /// </remarks>
    public const string LayerToFeatureLayerCommandName = "ESRI_LayerToFeatureLayer";

    /// <summary>
    /// Load AFA extension
    /// </summary>
    public const string LoadAFAExtensionCommandName = "ESRI_LoadAFAExtension";

    /// <summary>
    /// Locate with coordinates
    /// </summary>
    public const string LocateCommandLineCommandName = "-ESRI_Locate";

    /// <summary>
    /// Locate with ribbon dialog
    /// </summary>
    public const string LocateCommandName = "ESRI_Locate";
    /// <summary>
    /// Manage locators
    /// </summary>
    public const string LocatorManageCommandName = "-ESRI_LocatorManage";

    /// <summary>
    /// Show or hide ribbon contextual tab for layer tools.
    /// </summary>
    public const string MapLayerCommandName = "ESRI_MapLayer";
    /// <summary>
    /// Non interactive and non-UI based UI used by ArcGIS for Civil 3D
    /// </summary>
    public const string PickLabelCommandName = "ESRI_PickLabel";

    /// <summary>
    /// Change the active portal
    /// </summary>
    public const string PortalCommandName = "ESRI_Portal";

    /// <summary>
    /// Define a project area for data provided by ArcGIS.
    /// </summary>
    public const string ProjectAreaCommandName = "ESRI_ProjectArea";
    /// <summary>
    /// Proxy settings.
    /// </summary>
    public const string ProxyCommandName = "ESRI_Proxy";

    /// <summary>
    /// Redraw map and feature layers to the display.
    /// </summary>
    public const string RedrawMapCommandName = "ESRI_RedrawMapLayers";

    /// <summary>
    /// Show or hide ribbon contextual tab for relate text dynamic block tools.
    /// </summary>
    public const string RelateTextCommandName = "ESRI_RelateText";

    /// <summary>
    /// Remove label tags from an object.
    /// </summary>
    public const string RemoveLabelCommandName = "ESRI_RemoveLabel";

    /// <summary>
    /// Remove a text-relate from a dynamic block.
    /// </summary>
    public const string RemoveRelateCommandName = "ESRI_RemoveTextRelate";

    /// <summary>
    /// Resources command
    /// </summary>
    public const string ResourcesCommandName = "ESRI_Resources";

    /// <summary>
    /// Force ribbon reset e.g. after resetting AutoCAD.
    /// </summary>
    public const string RibbonResetCommandName = "ESRI_RibbonReset";

    /// <summary>
    /// Launch help system.
    /// </summary>
    public const string ShowHelpCommandName = "ESRI_Help";

    /// <summary>
    /// Share documents into ArcGIS
    /// </summary>
    public const string ShareCommandName = "ESRI_Share";

    /// <summary>
    /// Synchronize all feature layers from configured data.  Data references must begin with either "\\" or "http".
    /// </summary>
    public const string SynchronizeAllCommandName = "ESRI_SynchronizeAll";

    /// <summary>
    /// Synchronize a single label or config.
    /// </summary>
    public const string SynchronizeLabelCommandName = "ESRI_SynchronizeLabel";

    /// <summary>
    /// Reset the drawing name and template path e.g. after Save As template.
    /// </summary>
    public const string TemplatePathCommandName = "-ESRI_TemplatePath";

    /// <summary>
    /// Command name for displaying the TOC.
    /// </summary>
    public const string TocCommandName = "Esri_Contents";

    /// <summary>
    /// Command name for configuring the AFA application.
    /// </summary>
    public const string ConfigCommandName = "Esri_Config";

    /// <summary>
    /// View attachments for the selected feature layers.
    /// </summary>
    public const string ViewAttachmentCommandName = "ESRI_ViewAttachments";

    /// <summary>
    /// Zoom to feature layers.
    /// </summary>
    public const string ZoomCommandName = "ESRI_Zoom";

    /// <summary>
    /// change the current branch version
    /// </summary>
    public const string BranchVersionCommandName = "ESRI_BranchVersion";
}
