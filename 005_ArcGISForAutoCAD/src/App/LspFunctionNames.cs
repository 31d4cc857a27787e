namespace ArcGISForAutoCAD.App;
/// <summary>
/// Lsp function names
/// </summary>
internal static class LspFunctionNames
{
    #region AttributesGetSetLspFunctionName

    /// <summary>
    /// Delete attributes
    /// </summary>
    public const string AttributesDeleteLspFunctionName = "esri_attributes_delete";
    /// <summary>
    /// Get attributes
    /// </summary>
    public const string AttributesGetLspFunctionName = "esri_attributes_get";
    /// <summary>
    /// Set attributes
    /// </summary>
    public const string AttributesSetLspFunctionName = "esri_attributes_set";

    #endregion AttributesGetSetLspFunctionName

    /// <summary>
    /// Unique values for a collection of attribute key values 
    /// </summary>
    public const string AttributesUniqueValues = "esri_attributes_uniquevalues";

    #region CoordinateSystemLspFunctionName

    /// <summary>
    /// Get the current coordinate system
    /// </summary>
    public const string CoordinateSystemGetLspFunctionName = "esri_coordsys_get";
    /// <summary>
    /// Remove the current co-ordinate system
    /// </summary>
    public const string CoordinateSystemRemoveLspFunctionName = "esri_coordsys_remove";
    /// <summary>
    /// Set the current coordinate system
    /// </summary>
    public const string CoordinateSystemSetLspFunctionName = "esri_coordsys_set";
    #endregion CoordinateSystemLspFunctionName

    /// <summary>
    /// Set a credential.
    /// </summary>
    public const string CredentialSetLspCommand = "esri_credential_Set";

    #region DatumTransformationLspFunctionName

    /// <summary>
    /// Current datum transformations
    /// </summary>
    public const string DatumTransformationListLspFunctionName = "esri_coordsys_datumTransformations";

    /// <summary>
    /// Remove datum transformations
    /// </summary>
    public const string DatumTransformationRemoveLspFunctionName = "esri_coordsys_datumTransformations_remove";

    /// <summary>
    /// Set datum transformations
    /// </summary>
    public const string DatumTransformationSetLspFunctionName = "esri_coordsys_datumTransformations_set";
    #endregion DatumTransformationLspFunctionName

    #region DocFeatureLayerLspFunctionName

    /// <summary>
    /// Add a feature layer.
    /// </summary>
    public const string DocFeatureLayerAddLspFunctionName = "esri_docFeatureLayer_add";

    /// <summary>
    /// Copy a feature layer.
    /// </summary>
    public const string DocFeatureLayerCopyLspFunctionName = "esri_docFeaturelayer_copy";

    /// <summary>
    /// Get feature layer names.
    /// </summary>
    public const string DocFeatureLayerNamesLspFunctionName = "esri_docFeatureLayer_names";

    /// <summary>
    /// Get feature layer query
    /// </summary>
    public const string DocFeatureLayerQueryGetLspFunctionName = "esri_docFeatureLayer_getquery";
    /// <summary>
    /// Set feature layer query
    /// </summary>
    public const string DocFeatureLayerQuerySetLspFunctionName = "esri_docFeatureLayer_setquery";

    /// <summary>
    /// Rename a feature layer
    /// </summary>
    public const string DocFeatureLayerRenameLspFunctionName = "esri_docFeatureLayer_rename";

    /// <summary>
    /// Remove dfeature layer.
    /// </summary>
    public const string DocFeatureLayerRemoveLspFunctionName = "esri_docFeatureLayer_remove";

    #endregion DocFeatureLayerLspFunctionName

    #region DomainLspFunctionName

    /// <summary>
    /// Get one domain.
    /// </summary>
    public const string DomainGetLspFunctionName = "esri_domain_get";

    /// <summary>
    /// List all domains.
    /// </summary>
    public const string DomainNamesLspFunctionName = "esri_domain_names";

    /// <summary>
    /// Get values for a named domain.
    /// </summary>
    public const string DomainValuesGetLspFunctionName = "esri_domain_values_get";
    #endregion DomainLspFunctionName

    #region FeatureLayerLspFunctionName

    /// <summary>
    /// Change element type on selected feature layers.
    /// </summary>
    public const string FeatureChangeElementTypeLspFunctionName = "esri_feature_changeelementtype";
    /// <summary>
    /// Elevate to feature layer.
    /// </summary>
    public const string FeatureLayerElevateToFieldLspFunctionName = "esri_featurelayer_elevatetofield";

    /// <summary>
    /// Number of features.
    /// </summary>
    public const string FeatureLayerFeatureCountLspFunctionName = "esri_featurelayer_featurecount";
    /// <summary>
    /// Get information for a particular feature.
    /// </summary>
    public const string FeatureLayerGetLspFunctionName = "esri_featurelayer_get";

    /// <summary>
    /// Fetch available attributes.
    /// </summary>
    public const string FeatureLayerAttributesGetLspFunctionName = "esri_featurelayer_getattributes";

    /// <summary>
    /// Get a symbol for a feature layer.
    /// </summary>
    public const string FeatureLayerGetSymbolLspFunctionName = "esri_featureLayer_getDefaultElementType";

    /// <summary>
    /// Get available names.
    /// </summary>
    public const string FeatureLayerNamesLspFunctionName = "esri_featurelayer_names";
    /// <summary>
    /// Get the current query string on a feature layer.
    /// </summary>
    public const string FeatureLayerQueryGetLspFunctionName = "esri_featurelayer_getquery";
    /// <summary>
    /// Remove a feature layer
    /// </summary>
    public const string FeatureLayerRemoveLspFunctionName = "esri_featurelayer_remove";
    /// <summary>
    /// Select features in the drawing from a list of indexes.
    /// </summary>
    public const string FeatureLayerSelectFeaturesLspFunctionName = "esri_featurelayer_select";

    /// <summary>
    /// Select a single feature layer.
    /// </summary>
    public const string FeatureLayerSelectByCriteria = "esri_featurelayer_selectspecial";
    /// <summary>
    /// Set symbol for a feature layer.
    /// </summary>
    public const string FeatureLayerSetSymbolLspFunctionName = "esri_featureLayer_setDefaultElementType";

    /// <summary>
    /// Feature sharing.
    /// </summary>
    public const string FeatureSharingLspFunctionName = "esri_featurelayer_share";
    #endregion FeatureLayerLspFunctionName

    #region FieldDefLspFunctionName

    /// <summary>
    /// Add a field definition
    /// </summary>
    public const string FieldDefAddLspFunctionName = "esri_fielddef_add";
    /// <summary>
    /// Get attributes for a feature layer
    /// </summary>
    public const string FieldDefGetLspFunctionName = "esri_fielddef_get";
    /// <summary>
    /// Get field definitions names
    /// </summary>
    public const string FieldDefNamesLspFunctionName = "esri_fielddef_names";
    /// <summary>
    /// Remove field definitions.
    /// </summary>
    public const string FieldDefRemoveLspFunctionName = "esri_fielddef_remove";
    /// <summary>
    /// Set field definition value
    /// </summary>
    public const string FieldDefSetLspFunctionName = "esri_fielddef_set";

    #endregion FieldDefLspFunctionName

    #region LabelLspFunctionName

    /// <summary>
    /// Generate a label.
    /// </summary>
    public const string GenerateLabelLspFunctionName = "esri_label_generate";
    /// <summary>
    /// Import one or more features layers from another drawing as an XML schema.
    /// </summary>
    public const string ImportSchemaLspFunctionName = "esri_import_schema";

    /// <summary>
    /// Get Labels (prices &amp; series) for part, profile, and alignment.
    /// </summary>
    public const string LabelGetLspFunctionName = "esri_label_get";

    /// <summary>
    /// Place block with associated prices and series label info.
    /// </summary>
    public const string LabelPlaceLspFunctionName = "esri_label_place";

    /// <summary>
    /// Remove label tag
    /// </summary>
    public const string LabelRemoveLspFunctionName = "esri_label_remove";
    /// <summary>
    /// Set one label.
    /// </summary>
    public const string LabelSetLspFunctionName = "esri_label_set";
    #endregion LabelLspFunctionName

    #region LayerLspFunctionName

    /// <summary>
    /// Asynchronously add a feature layer from a priori connection information.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Note that this command (eventually) adds the following commands that are
    /// available in the command line only: "esri_featureServer_add",
    /// "esri_mapService_add", and "esri_imageService_add".
    /// </para>
    /// </remarks>
    public const string LayerAddAsyncFunctionName = "esri_webLayer_add";
    #endregion LayerLspFunctionName

    #region MapLayerLspFunctionName

    /// <summary>
    /// Add a map service layer
    /// </summary>
    public const string MapLayerAddAsyncLspFunctionName = "esri_mapLayer_addasync";
    /// <summary>
    /// Add a map service layer
    /// </summary>
    public const string MapLayerAddLspFunctionName = "esri_mapLayer_add";

    /// <summary>
    /// Extract the interesting portions of mapservice layers.
    /// </summary>
    public const string MapLayerExtractLspFunctionName = "esri_mapLayer_extract";

    /// <summary>
    /// Get one map layer.
    /// </summary>
    public const string MapLayerGetLspFunctionName = "esri_mapLayer_get";

    /// <summary>
    /// Remove map service layers
    /// </summary>
    public const string MapLayerRemoveLspFunctionName = "esri_mapLayer_remove";
    /// <summary>
    /// Set the visibility for map layers on or off.
    /// </summary>
    public const string MapLayerSetLspFunctionName = "esri_mapLayer_set";

    /// <summary>
    /// Get all mapservice layers
    /// </summary>
    public const string MapLayersLspFunctionName = "esri_mapLayers";
    #endregion MapLayerLspFunctionName

    /// <summary>
    /// List all possible names of a sublayer
    /// </summary>
    public const string SublayerNamesLspFunctionName = "esri_sublayer_names";
    #region UnitConversionLspFunctionName

    /// <summary>
    /// Vertical unit conversion 
    /// </summary>
    public const string VerticalUnitConversionCommandName = "esri_convert_z";
    #endregion UnitConversionLspFunctionName

    #region WebFeatureLayerLspFunctionName

    /// <summary>
    /// Add the results of a feature service query (or branch) to the drawing. Establish a connection from the WFS to a feature service.
    /// 
    /// Note that this command (eventually) adds the following commands that are available in the command line only: "esri_featureServer_add",
    /// "esri_mapService_add", and "esri_imageService_add".
    /// </summary>
    public const string WebFeatureLayerAddLspFunctionName = "esri_webFeatureLayer_add";
    /// <summary>
    /// Commit feature layer edits
    /// </summary>
    public const string WebFeatureLayerCommitLspFunctionName = "esri_webFeatureLayer_commit";
    /// <summary>
    /// Discard edits on a feature layer.
    /// </summary>
    public const string WebFeatureLayerDiscardLspFunctionName = "esri_webFeatureLayer_discardedits";
    /// <summary>
    /// Count of edits of each type on a feature layer.
    /// </summary>
    public const string WebFeatureLayerEditCountsLspFunctionName = "esri_webFeatureLayer_editcounts";

    /// <summary>
    /// Extract XML based on a criteria (aka fc2xml).
    /// </summary>
    public const string WebFeatureLayerExtractLspFunctionName = "esri_webFeatureLayer_extract";

    /// <summary>
    /// Get information for one feature service.
    /// </summary>
    public const string WebFeatureLayerGetLspFunctionName = "esri_webFeatureLayer_get";

    /// <summary>
    /// Does this feature service have edits?
    /// </summary>
    public const string WebFeatureLayerHasEditsLspFunctionName = "esri_webFeatureLayer_hasedits";
    /// <summary>
    /// Does this feature service have non-applied updates?
    /// </summary>
    public const string WebFeatureLayerHasWebUpdatesLspFunctionName = "esri_webFeatureLayer_haswebupdates";
    /// <summary>
    /// Import schema for the selected feature services.
    /// </summary>
    public const string WebFeatureLayerImportSchemaLspFunctionName = "esri_webFeatureLayer_importSchema";

    /// <summary>
    /// Get available names
    /// </summary>
    public const string WebFeatureLayerNamesLspFunctionName = "esri_webFeatureLayer_names";
    /// <summary>
    /// Temporarily stop a feature service from tracking changes.
    /// </summary>
    public const string WebFeatureLayerPauseTrackingLspFunctionName = "esri_webfeaturelayer_pausetracking";
    /// <summary>
    /// Remove a feature layer.
    /// </summary>
    public const string WebFeatureLayerRemoveLspFunctionName = "esri_webFeatureLayer_remove";
    /// <summary>
    /// Restart feature service tracking.
    /// </summary>
    public const string WebFeatureLayerRestoreTrackingLspFunctionName = "esri_webfeaturelayer_restoretracking";
    /// <summary>
    /// Set values for a feature layer.
    /// </summary>
    public const string WebFeatureLayerSetLspFunctionName = "esri_webFeatureLayer_set";
    /// <summary>
    /// Set the modification state on a feature layer
    /// </summary>
    public const string WebFeatureLayerSetModifiedLspFunctionName = "esri_webFeatureLayer_setModified";

    /// <summary>
    /// Add an attachment to a feature layer at the service
    /// </summary>
    public const string WebFeatureLayerAddAttachmentLspFunctionName = "esri_webFeatureLayer_addAttachment";

    /// <summary>
    /// Delete an attachment from a feature layer at the service
    /// </summary>
    public const string WebFeatureLayerDeleteAttachmentLspFunctionName = "esri_webFeatureLayer_deleteAttachment";

    /// <summary>
    /// Download an attachment from a feature layer at the service
    /// </summary>
    public const string WebFeatureLayerDownloadAttachmentLspFunctionName = "esri_webFeatureLayer_downloadAttachment";

    /// <summary>
    /// List all attachments for a feature layer
    /// </summary>
    public const string WebFeatureLayerListAttachmentsListLspFunctionName = "esri_WebFeatureLayer_listAttachments";

    /// <summary>
    /// Returns true or false if the feature layer supports attachments
    /// </summary>
    public const string WebFeatureLayerSupportsAttachmentLspFunctionName = "esri_webFeatureLayer_supportsAttachment";

    /// <summary>
    /// Get a list of branch names
    /// </summary>
    public const string WebFeatureLayerBranchNamesLspFunctionName = "esri_webFeatureLayer_branchNames";
    /// <summary>
    /// Create a branch
    /// </summary>
    public const string WebFeatureLayerCreateBranchLspFunctionName = "esri_webFeatureLayer_createBranch";

    /// <summary>
    /// get the name of the current branch
    /// </summary>
    public const string WebFeatureLayerBranchInfoLspFunctionName = "esri_webFeatureLayer_branchInfo";

    /// <summary>
    /// Change current branch version
    /// </summary>
    public const string WebFeatureLayerChangeBranchLspFunctionName = "esri_webFeatureLayer_changeBranch";

    /// <summary>
    /// Delete a branch
    /// </summary>
    public const string WebFeatureLayerDeleteBranchLspFunctionName = "esri_webFeatureLayer_deleteBranch";
    #endregion WebFeatureLayerLspFunctionName
}
