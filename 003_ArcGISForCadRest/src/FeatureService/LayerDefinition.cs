/*
 * Newtonsoft.Json data contracts for the feature service layer-definition calls and for service
 * properties; they hold data only and carry no logic. LayerDefinition wraps a list of RestLayer as
 * a request body. LayerDefinitionCreateResponse reads back either a success flag with layers or
 * error details. RestLayer is the central shape and nests the smaller classes below it, such as
 * AdminLayerInfo, AdvancedQueryCapabilities, EditFieldsInfo and Template with its Prototype.
 * Members marked NullValueHandling.Ignore are left out of written JSON when null; the rest are
 * written, as JSON null for unset references and as 0 or false for unset value types.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using ArcGISForCad.CommonData.Rest;
using ArcGISForCad.Rest.Common;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.Exceptions;
using ArcGISForCad.Rest.Symbology;

namespace ArcGISForCad.Rest.FeatureService
{
  /// <summary>
  ///   https://developers.arcgis.com/rest/services-reference/add-to-definition-feature-service-.htm
  /// </summary>
  public class LayerDefinition
  {
    /// <summary>
    /// Written even when null, as "layers": null, because no NullValueHandling is set on it.
    /// </summary>
    [JsonProperty("layers")] public List<RestLayer> Layers { get; set; }
  }

  /// <summary>
  ///   https://developers.arcgis.com/rest/services-reference/add-to-definition-feature-service-.htm
  /// </summary>
  public class LayerDefinitionCreateResponse
  {
    /// <summary>
    /// Nullable, so a response without a "success" key stays null instead of reading as false;
    /// callers can tell a missing flag from a failed one.
    /// </summary>
    [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Success { get; set; }

    /// <summary>
    /// Error, Code, Message and Details map both an object nested under "error" and error keys sent
    /// at the top level of the response, so any of them may be null.
    /// </summary>
    [JsonProperty("error", NullValueHandling = NullValueHandling.Ignore)]
    public Error Error { get; set; }

    [JsonProperty("code", NullValueHandling = NullValueHandling.Ignore)]
    public long? Code { get; set; }

    [JsonProperty("message", NullValueHandling = NullValueHandling.Ignore)]
    public string Message { get; set; }

    [JsonProperty("details", NullValueHandling = NullValueHandling.Ignore)]
    public List<string> Details { get; set; }


    /// <summary>
    /// The layers returned by the call; null when the response has no "layers" key.
    /// </summary>
    [JsonProperty("layers", NullValueHandling = NullValueHandling.Ignore)]
    public List<RestLayer> Layers { get; set; }
  }

  /// <summary>
  ///   https://developers.arcgis.com/rest/services-reference/layer-feature-service-.htm
  /// </summary>
  public class RestLayer 
  {
    /// <summary>
    /// Ignored when null, so a layer written without admin info omits the key entirely instead of
    /// sending null.
    /// </summary>
    [JsonProperty("adminLayerInfo", NullValueHandling = NullValueHandling.Ignore)]
    public AdminLayerInfo AdminLayerInfo { get; set; }

    /// <summary>
    /// A value type: an unset layer is written with id 0, and a missing key on read also leaves 0.
    /// </summary>
    [JsonProperty("id")] public long Id { get; set; }

    [JsonProperty("name")] public string Name { get; set; }

    [JsonProperty("type")] public FeatureLayerType Type { get; set; }

    [JsonProperty("displayField")] public string DisplayField { get; set; }

    [JsonProperty("description")] public string Description { get; set; }

    [JsonProperty("copyrightText")] public string CopyrightText { get; set; }

    /// <summary>
    /// Plain bools like this one read as false when the key is absent and are always written, so
    /// false and missing look the same after a round trip.
    /// </summary>
    [JsonProperty("defaultVisibility")] public bool DefaultVisibility { get; set; }

    [JsonProperty("editFieldsInfo", NullValueHandling = NullValueHandling.Ignore)]
    public EditFieldsInfo EditFieldsInfo { get; set; }

    [JsonProperty("ownershipBasedAccessControlForFeatures", NullValueHandling = NullValueHandling.Ignore)]
    public OwnershipBasedAccessControlForFeatures OwnershipBasedAccessControlForFeatures { get; set; }

    /// <summary>
    /// Unlike the edit and ownership objects above, this has no Ignore setting, so a null value is
    /// written as "editingInfo": null.
    /// </summary>
    [JsonProperty("editingInfo")] public EditingInfo EditingInfo { get; set; }

    // relationships
    [JsonProperty("relationships")] public List<object> Relationships { get; set; }

    [JsonProperty("isDataVersioned")] public bool IsDataVersioned { get; set; }

    [JsonProperty("supportsCalculate")] public bool SupportsCalculate { get; set; }

    [JsonProperty("supportsAttachmentsByUploadId")]
    public bool SupportsAttachmentsByUploadId { get; set; }

    [JsonProperty("supportsRollbackOnFailureParameter")]
    public bool SupportsRollbackOnFailureParameter { get; set; }

    [JsonProperty("supportsStatistics")] public bool SupportsStatistics { get; set; }

    [JsonProperty("supportsAdvancedQueries")]
    public bool SupportsAdvancedQueries { get; set; }

    [JsonProperty("supportsValidateSql")] public bool SupportsValidateSql { get; set; }

    [JsonProperty("supportsCoordinatesQuantization")]
    public bool SupportsCoordinatesQuantization { get; set; }

    [JsonProperty("supportsApplyEditsWithGlobalIds")]
    public bool SupportsApplyEditsWithGlobalIds { get; set; }

    [JsonProperty("advancedQueryCapabilities")]
    public AdvancedQueryCapabilities AdvancedQueryCapabilities { get; set; }

    [JsonProperty("useStandardizedQueries")]
    public bool UseStandardizedQueries { get; set; }

    [JsonProperty("geometryType")] public string GeometryType { get; set; }

    /// <summary>
    /// Scale limits read as 0 when absent, and unset values are written as 0.
    /// </summary>
    [JsonProperty("minScale")] public long MinScale { get; set; }

    [JsonProperty("maxScale")] public long MaxScale { get; set; }

    [JsonProperty("extent")] public Extent Extent { get; set; }

    [JsonProperty("drawingInfo")]
    public DrawingInfo DrawingInfo { get; set; }

    [JsonProperty("allowGeometryUpdates")] public bool AllowGeometryUpdates { get; set; }

    [JsonProperty("hasAttachments")] public bool HasAttachments { get; set; }

    [JsonProperty("htmlPopupType")] public string HtmlPopupType { get; set; }

    [JsonProperty("hasM")] public bool HasM { get; set; }

    [JsonProperty("hasZ")] public bool HasZ { get; set; }

    [JsonProperty("enableZDefaults")] public bool EnableZDefaults { get; set; }

    [JsonProperty("zDefault")] public double ZDefault { get; set; }

    [JsonProperty("objectIdField")] public string ObjectIdField { get; set; }

    [JsonProperty("subtypeField")] public string SubtypeField { get; set; }

    [JsonProperty("typeIdField")] public string TypeIdField { get; set; }

    /// <summary>
    /// Null when the key is absent, not an empty list; the same holds for the other list members.
    /// </summary>
    [JsonProperty("fields")] public List<RestField> Fields { get; set; }

    [JsonProperty("indexes")] public List<Index> Indexes { get; set; }

    /// <summary>
    /// Typed as object, so each element stays as whatever Json.NET builds for it, such as a JObject
    /// for a JSON object, with no typed mapping.
    /// </summary>
    [JsonProperty("types")] public List<object> Types { get; set; }

    [JsonProperty("templates")] public List<Template> Templates { get; set; }

    /// <summary>
    /// Kept as one raw string; the formats are not split into a list here.
    /// </summary>
    [JsonProperty("supportedQueryFormats")]
    public string SupportedQueryFormats { get; set; }

    [JsonProperty("hasStaticData")] public bool HasStaticData { get; set; }

    [JsonProperty("maxRecordCount")] public double MaxRecordCount { get; set; }

    [JsonProperty("standardMaxRecordCount")]
    public long StandardMaxRecordCount { get; set; }

    [JsonProperty("tileMaxRecordCount")] public long TileMaxRecordCount { get; set; }

    [JsonProperty("maxRecordCountFactor")] public long MaxRecordCountFactor { get; set; }

    /// <summary>
    /// Kept as one string; nothing here parses it into separate capabilities.
    /// </summary>
    [JsonProperty("capabilities")] public string Capabilities { get; set; }

    [JsonProperty("exceedsLimitFactor")] public long ExceedsLimitFactor { get; set; }

    [JsonProperty("allowTrueCurvesUpdates")] public bool AllowTrueCurvesUpdates { get; set; }

    [JsonProperty("isCoGoEnabled")] public bool IsCoGoEnabled { get; set; }

    [JsonProperty("onlyAllowTrueCurveUpdatesByTrueCurveClients")]
    public bool OnlyAllowTrueCurveUpdatesByTrueCurveClients { get; set; }

    [JsonProperty("standardMaxRecordCountNoGeometry")]
    public int StandardMaxRecordCountNoGeometry { get; set; }

    [JsonProperty("allowUpdateWithoutMValues")]
    public bool AllowUpdateWithoutMValues { get; set; }
  }

  /// <summary>
  /// Every member is ignored when null, so only the admin settings that were set end up in the
  /// written JSON.
  /// </summary>
  public class AdminLayerInfo
  {
    [JsonProperty("tableName", NullValueHandling = NullValueHandling.Ignore)]
    public string TableName { get; set; }

    /// <summary>
    /// Holds only the geometry column name, in a GeometryField with a single "name" key.
    /// </summary>
    [JsonProperty("geometryField", NullValueHandling = NullValueHandling.Ignore)]
    public GeometryField GeometryField { get; set; }

    [JsonProperty("xssTrustedFields", NullValueHandling = NullValueHandling.Ignore)]
    public string XssTrustedFields { get; set; }

    [JsonProperty("tableExtent", NullValueHandling = NullValueHandling.Ignore)]
    public Extent TableExtent { get; set; }
  }

  public class GeometryField
  {
    [JsonProperty("name")] public string Name { get; set; }
  }

  /// <summary>
  /// Capability flags only; each absent key reads as false, so a missing flag cannot be told apart
  /// from an unsupported feature.
  /// </summary>
  public class AdvancedQueryCapabilities
  {
    [JsonProperty("supportsPagination")] public bool SupportsPagination { get; set; }

    [JsonProperty("supportsQueryWithDistance")]
    public bool SupportsQueryWithDistance { get; set; }

    [JsonProperty("supportsReturningQueryExtent")]
    public bool SupportsReturningQueryExtent { get; set; }

    [JsonProperty("supportsStatistics")] public bool SupportsStatistics { get; set; }

    [JsonProperty("supportsOrderBy")] public bool SupportsOrderBy { get; set; }

    [JsonProperty("supportsDistinct")] public bool SupportsDistinct { get; set; }

    [JsonProperty("supportsQueryWithResultType")]
    public bool SupportsQueryWithResultType { get; set; }

    [JsonProperty("supportsSqlExpression")]
    public bool SupportsSqlExpression { get; set; }

    [JsonProperty("supportsReturningGeometryCentroid")]
    public bool SupportsReturningGeometryCentroid { get; set; }

    [JsonProperty("supportsLod")] public bool SupportsLod { get; set; }

    [JsonProperty("supportsPaginationOnAggregatedQueries")]
    public bool SupportsPaginationOnAggregatedQueries { get; set; }

    [JsonProperty("supportsCountDistinct")]
    public bool SupportsCountDistinct { get; set; }

    [JsonProperty("supportsHavingClause")]
    public bool SupportsHavingClause { get; set; }

    [JsonProperty("supportsQueryWithLodSR")]
    public bool SupportsQueryWithLodSR { get; set; }

    [JsonProperty("supportsTopFeaturesQuery")]
    public bool SupportsTopFeaturesQuery { get; set; }

    [JsonProperty("supportsOrderByOnlyOnLayerFields")]
    public bool SupportsOrderByOnlyOnLayerFields { get; set; }

    [JsonProperty("supportsPercentileStatistics")]
    public bool SupportsPercentileStatistics { get; set; }

    [JsonProperty("supportsQueryAttachments")]
    public bool SupportsQueryAttachments { get; set; }

    [JsonProperty("supportsQueryAttachmentsWithReturnUrl")]
    public bool SupportsQueryAttachmentsWithReturnUrl { get; set; }

    [JsonProperty("supportsQueryWithDatumTransformation")]
    public bool SupportsQueryWithDatumTransformation { get; set; }
  }

  public class EditFieldsInfo
  {
    [JsonProperty("creationDateField")] public string CreationDateField { get; set; }

    [JsonProperty("creatorField")] public string CreatorField { get; set; }

    [JsonProperty("editDateField")] public string EditDateField { get; set; }

    [JsonProperty("editorField")] public string EditorField { get; set; }
  }

  public class EditingInfo
  {
    /// <summary>
    /// A raw number with no date converter attached, so callers get the timestamp value
    /// unconverted.
    /// </summary>
    [JsonProperty("lastEditDate")] public long LastEditDate { get; set; }
  }

  public class Index
  {
    [JsonProperty("name")] public string Name { get; set; }

    /// <summary>
    /// Held as one string as sent; it is not split into field names.
    /// </summary>
    [JsonProperty("fields")] public string Fields { get; set; }

    [JsonProperty("isAscending")] public bool IsAscending { get; set; }

    [JsonProperty("isUnique")] public bool IsUnique { get; set; }

    [JsonProperty("description")] public string Description { get; set; }
  }

  /// <summary>
  /// Three flags; each absent key reads as false.
  /// </summary>
  public class OwnershipBasedAccessControlForFeatures
  {
    [JsonProperty("allowOthersToQuery")] public bool AllowOthersToQuery { get; set; }

    [JsonProperty("allowOthersToDelete")] public bool AllowOthersToDelete { get; set; }

    [JsonProperty("allowOthersToUpdate")] public bool AllowOthersToUpdate { get; set; }
  }

  public class Template
  {
    [JsonProperty("name")] public string Name { get; set; }

    [JsonProperty("description")] public string Description { get; set; }

    [JsonProperty("drawingTool")] public string DrawingTool { get; set; }

    [JsonProperty("prototype")] public Prototype Prototype { get; set; }
  }

  public class Prototype
  {
    /// <summary>
    /// Values are typed as strings, so each prototype attribute is exposed as a string rather than
    /// as its JSON type.
    /// </summary>
    [JsonProperty("attributes")] public Dictionary<string, string> Attributes { get; set; }
  }

  /// <summary>
  ///   https://developers.arcgis.com/rest/services-reference/get-feature-service.htm
  /// </summary>
  public class ServerProperties
  {
    /// <summary>
    ///   https://developers.arcgis.com/rest/services-reference/projected-coordinate-systems.htm
    /// </summary>
    [JsonProperty("spatialReference")]
    public CommonData.RestSpatialReference RestSpatialReference { get; set; }

    [JsonProperty("currentVersion")] public string CurrentVersion { get; set; }

    /// <summary>
    /// A string here, unlike RestLayer.MaxRecordCount, which is a number.
    /// </summary>
    [JsonProperty("maxRecordCount")] public string MaxRecordCount { get; set; }

    /// <summary>
    /// The C# name differs from the JSON key "supportsTrueCurve"; the attribute, not the property
    /// name, decides the key.
    /// </summary>
    [JsonProperty("supportsTrueCurve")] public bool SupportTrueCurves { get; set; }

    [JsonProperty("supportedCurveTypes")] public List<string> SupportedCurveTypes { get; set; }
  }
}
