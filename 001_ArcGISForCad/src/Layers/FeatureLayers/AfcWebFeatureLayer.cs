/*
 * Wraps a feature service layer as a CAD-side layer. It builds the schema (fields, domains,
 * subtypes, colors, edit capabilities) either from live REST layer properties or from a saved DTO,
 * then reads and writes features through one shared FeatureServiceRequests object. Connection
 * state comes from the Runtime FeatureLayer, and ConnectAsync recreates and loads it and refreshes
 * capabilities, curve support, spatial reference and branch-version state. Query and edit methods
 * set the spatial filter, branch name and datum transformation on the shared request object just
 * before each request, and they scale Z between map and source vertical units. Attachments and
 * related records go through Runtime ArcGISFeature objects, and branch versions go through a
 * version manager that is created on connect.
 */
using ArcGISForCad.App;
using ArcGISForCad.CommonData;
using ArcGISForCad.CommonData.Rest;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Document;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Map;
using ArcGISForCad.Rest;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.Rest.Symbology;
using ArcGISForCad.Resources.Localization;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Http;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Symbology;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using ArcGISForCad.Common;

namespace ArcGISForCad.Layers.FeatureLayers;

public class AfcWebFeatureLayer : AfcFeatureLayer, IFeatureSchema, ISubtypeSchema
{
    /// <summary>
    /// Signals that the service did not return usable properties or a supported geometry type. The
    /// first constructor does not catch it, so it propagates to whoever creates the layer.
    /// </summary>
    private sealed class InitializeException : Exception
    {
        public InitializeException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// Immutable pair of a feature's object ID and its CAD-side geometry.
    /// </summary>
    public struct FeatureGeometry
    {
        public ArcGISForCad.CommonData.Geometry Geometry { get; }

        public long Id { get; }

        public FeatureGeometry(long id, ArcGISForCad.CommonData.Geometry geometry)
        {
            Id = id;
            Geometry = geometry;
        }
    }

    /// <summary>
    /// Shared by every instance. When set, these fields are inserted ahead of the service fields in
    /// each layer whose service supports full editing.
    /// </summary>
    public static IEnumerable<AfcFieldDto> DefaultEditFields;

    /// <summary>
    /// Backs SubLayers, WebSubtypes and Subtypes. It is filled either from service subtype
    /// definitions, from a user-chosen coded-value field, or from a DTO.
    /// </summary>
    private readonly List<AfcWebSubtypeLayer> _subtypes = new();

    /// <summary>
    /// Shared request object. WKt, Envelope, VersionName and DatumTransformationJsonString are set
    /// on it just before each request, so each call runs with the values assigned last. It stays
    /// null when the first constructor returns early or when the layer comes from a DTO and
    /// ConnectAsync has not yet run.
    /// </summary>
    private FeatureServiceRequests _service;

    /// <summary>
    /// Running counter for sublayer IDs created from templates. It is never reset, so IDs keep
    /// rising across repeated subtype loads on the same instance.
    /// </summary>
    private int _subLayerId;

    /// <summary>
    /// Field picked by the user as the subtype field. InitializeSubtypeField gives it precedence
    /// over the service's own subtype field, as long as it still has a coded-value domain.
    /// </summary>
    private IAfcField _userDefinedSubtypeField;

    /// <summary>
    /// Created in ConnectAsync only when the service data is branch versioned. Branch queries, and
    /// feature lookups for a named branch, go through it.
    /// </summary>
    private AfcWebVersionManager _versionManager;

    /// <summary>
    /// What the service allows, read from its layer properties. IsLocked combines this with the
    /// user-chosen capabilities.
    /// </summary>
    public EditCapabilities ServiceCapabilities { get; protected set; } = EditCapabilities.FullEdit;

    public sealed override IFeatureLayerSymbol Symbol { get; set; } = new AfcFeatureLayerSymbol();

    public Color Color { get; }

    /// <summary>
    /// Colors keyed by layer name and by unique-value keys from the service renderer. It provides
    /// the layer color and the subtype colors, which are looked up by subtype handle.
    /// </summary>
    private Dictionary<string, Color> ColorDictionary { get; }

    /// <summary>
    /// Reset to empty at the start of each ConnectAsync. It is then filled with an exception
    /// message or with a branch-not-found message.
    /// </summary>
    public string ConnectErrorMessage { get; private set; }

    private EditCapabilities _userDefinedCapabilities = EditCapabilities.FullEdit;

    /// <summary>
    /// User-side restriction on editing. SetBranchVersion also sets it, based on whether the
    /// current user can edit the chosen branch.
    /// </summary>
    public EditCapabilities UserDefinedEditCapabilities
    {
        get
        {
            return _userDefinedCapabilities;
        }
        set
        {
            Set(nameof(UserDefinedEditCapabilities), ref _userDefinedCapabilities, value);
            // IsLocked is computed partly from this value, so bindings on it must be refreshed
            // whenever it changes.
            Notify(nameof(IsLocked));
        }
    }

    public string DefinitionExpression { get; set; }

    /// <summary>
    /// Explicit cast, so it throws InvalidCastException if the runtime layer's table is not a
    /// ServiceFeatureTable.
    /// </summary>
    private ServiceFeatureTable FeatureTable => (ServiceFeatureTable)RuntimeFeatureLayer.FeatureTable;

    /// <summary>
    /// Reads from _service, so it needs the request object to exist first.
    /// </summary>
    public int FetchFeatureBatchSize => _service.FetchFeatureBatchSize;

    public bool HasCurves { get; private set; }

    public List<SupportedCurveType> SupportedCurves { get; private set; }

    public bool HasM { get; }

    public bool HasZ { get; }

    /// <summary>
    /// The network check comes first, so a layer that loaded earlier still reports disconnected
    /// while the network monitor says it is offline.
    /// </summary>
    public override bool IsConnected
    {
        get
        {
            if (NetworkMonitor.Disconnected())
            {
                return false;
            }
            return RuntimeLayer?.LoadStatus == LoadStatus.Loaded;
        }
    }

    public bool SupportsBranchVersions { get; set; }

    /// <summary>
    /// The layer is editable only when both the user capabilities and the service capabilities
    /// include FullEdit. Any other combination locks it to query-only.
    /// </summary>
    public bool IsLocked
    {
        get
        {
            if (UserDefinedEditCapabilities.HasFlag(EditCapabilities.FullEdit))
            {
                return !ServiceSupportsEditing;
            }
            return true;
        }
    }

    public override AfcLayerTypeEnum LayerType => AfcLayerTypeEnum.WebFeatureLayer;

    public string OID { get; private set; }

    /// <summary>
    /// The portal item URL is preferred. The raw service URI is used only when the layer has no
    /// portal item.
    /// </summary>
    public override Uri PropertyUri
    {
        get
        {
            if (!(PortalItemUrl == null))
            {
                return PortalItemUrl;
            }
            return ServiceUri;
        }
    }

    /// <summary>
    /// Each read produces a new color with all four channels random, alpha included.
    /// </summary>
    internal static Color RandomColor => new()
    {
        R = Randomization.RandomByte(),
        G = Randomization.RandomByte(),
        B = Randomization.RandomByte(),
        A = Randomization.RandomByte()
    };

    private FeatureLayer RuntimeFeatureLayer => RuntimeLayer as FeatureLayer;

    public EditTimeInfo EditTrackingInfo { get; protected set; }

    public bool ServiceSupportsEditing => ServiceCapabilities.HasFlag(EditCapabilities.FullEdit);

    public bool SupportsCustomSublayers { get; set; }

    /// <summary>
    /// Builds the layer from a loaded Runtime layer and the REST layer/server properties. If the
    /// table is not a ServiceFeatureTable, or it has no source URI, the constructor returns with
    /// only the name, runtime layer, portal IDs and definition expression set.
    /// </summary>
    internal AfcWebFeatureLayer(FeatureLayer layer, DomainCollection domainCollection = null, AfcFeatureLayerPropertyTemplateCollection templateCollection = null)
        : base(StandardizeName(layer.Name))
    {
        RuntimeLayer = layer;
        PortalItemId = PortalItem?.ItemId;
        PortalUri = PortalItem?.Portal.Uri;
        DefinitionExpression = layer.DefinitionExpression;
        ServiceFeatureTable serviceFeatureTable = layer.FeatureTable as ServiceFeatureTable;
        if (serviceFeatureTable == null)
        {
            return;
        }
        ServiceUri = serviceFeatureTable.LayerInfo?.Source;
        if (ServiceUri == null)
        {
            return;
        }

        // One request object per service URI. Every later REST call in this class goes through it.
        _service = new FeatureServiceRequests(ServiceUri.ToString());

        try
        {
            FeatureServiceLayerProperties layerProperties = _service.GetLayerProperties();
            ServerProperties serverProperties = _service.GetServerProperties();
            // A missing response from either endpoint is treated as fatal: InitializeException
            // escapes the catch clauses below.
            if (layerProperties == null || serverProperties == null)
            {
                throw new InitializeException("ServiceUri");
            }

            // Domains are registered before LoadFields runs, so that fields naming a domain can
            // find it in the collection.
            domainCollection?.LoadDomains(layerProperties);

            ColorDictionary = ReadColors(layerProperties);
            OID = serviceFeatureTable.ObjectIdField;
            HasZ = RuntimeFeatureLayer.FeatureTable?.HasZ ?? false;
            HasM = RuntimeFeatureLayer.FeatureTable?.HasM ?? false;
            // Uses the renderer color stored under the service's layer name; if there is none, a
            // random color is used.
            Color = !ColorDictionary.TryGetValue(layerProperties.Name, out var value)
                ? RandomColor
                : value;
            // Throws InitializeException for anything other than point, polyline or polygon, which
            // aborts construction.
            GeometryType = ReadGeometryType(layerProperties);
            // At this point FeatureLayerFields does not yet hold the service fields, so this call
            // mainly applies a user-defined field. LoadFields repeats it once the fields are
            // present.
            InitializeSubtypeField(layerProperties, domainCollection);
            SourceDrawingInfo = layerProperties.DrawingInfo;
            UseGeographicRotation = RendererUsesGeographicRotation(layerProperties);
            ServiceCapabilities = layerProperties.GetEditCapabilities();
            // Edit tracking is marked available exactly when the service reports editFieldsInfo.
            EditTrackingInfo = new EditTimeInfo(layerProperties.EditFieldsInfo == null ? EditTrackingCapabilities.False : EditTrackingCapabilities.True, layerProperties);
            SupportsBranchVersions = layerProperties.IsDataBranchVersioned;

            HasCurves = GetSupportCurves(serverProperties);
            SupportedCurves = GetSupportedCurveTypes(serverProperties);

            // Default edit fields go in before the service fields, and only for services that
            // allow full editing.
            if (ServiceSupportsEditing && DefaultEditFields != null)
            {
                foreach (AfcFieldDto field in DefaultEditFields)
                {
                    FeatureLayerFields.InsertObject(new(field));
                }
            }

            // Default new web feature layer symbol.
            Symbol = new AfcFeatureLayerSymbol();

            SourceSpatialReference = GetSourceSpatialReference(layerProperties);
            

            // Custom sublayers are allowed only when the service defines no subtype field of its
            // own.
            SupportsCustomSublayers = string.IsNullOrEmpty(layerProperties.SubtypeField);

            LoadFields(layerProperties, domainCollection);

            // A saved template keyed by layer name and geometry type can override the definition
            // expression and the CAD symbol settings.
            var propTemplate = templateCollection?.GetFeatureLayerPropertyTemplate(Name, GeometryType);

            if (propTemplate != null)
            {
                InitializePropertiesFromPropertyTemplate(propTemplate);
            }

            // Subtypes are built last because their templates clone the fields loaded above and
            // take colors from ColorDictionary.
            LoadSubtypes(layerProperties, domainCollection, templateCollection);
        }
        catch (ArcGISWebException)
        {
            // Try to connect later.
        }
        catch (JsonReaderException)
        {
        }
    }

    /// <summary>
    /// Restores a layer from a saved DTO without contacting the service. RuntimeLayer and _service
    /// stay null until ConnectAsync runs, so IsConnected is false and all requests return empty
    /// results. A DTO without a service URI yields a layer that has only its name.
    /// </summary>
    private AfcWebFeatureLayer(WebFeatureLayerDto dto)
        : base(dto.Name)
    {
        if (dto.ServiceUri == null)
        {
            return;
        }

        RuntimeLayer = null;
        _service = null;

        // Domains saved with the DTO are preferred; otherwise the open document's domain
        // collection is used.
        var domains = dto.DomainCollection ?? AfcSession.CurrentSession.CurrentDocument.DomainCollection;

        PortalUri = dto.PortalUri;
        PortalItemId = dto.PortalItemId;
        ServiceUri = dto.ServiceUri;
        ColorDictionary = new Dictionary<string, Color>();
        Color = RandomColor;
        UserDefinedEditCapabilities = dto.Capabilities;
        EditTrackingInfo = dto.EditTrackingInfo;
        FilterExpression = dto.FilterExpression.DeepClone();
        GeometryType = dto.GeometryType;
        HasZ = dto.HasZ;
        HasM = dto.HasM;
        HasCurves = dto.HasCurves;
        SupportsBranchVersions = dto.SupportsBranchVersions;
        ServiceCapabilities = dto.ServiceCapabilities;
        OID = dto.ObjectIdFieldName;

        // Same rule as the live constructor: default edit fields come first, and only when the
        // saved service capabilities allow full editing.
        if (ServiceSupportsEditing && DefaultEditFields != null)
        {
            foreach (AfcFieldDto field in DefaultEditFields)
            {
                FeatureLayerFields.InsertObject(new(field));
            }
        }

        DefinitionExpression = dto.DefinitionExpression;

        BranchName = dto.BranchName;

        // Each field is deep-cloned so the DTO is not shared with the layer. A field whose
        // DomainName is set gets its domain by name from the chosen collection.
        foreach (AfcFieldDto fieldDto in dto.Fields)
        {
            AfcFieldDto clone = fieldDto.DeepClone();
            if (clone != null)
            {
                AfcField obj = new(clone);

                if (!string.IsNullOrEmpty(clone.DomainName))
                {
                    obj.Domain = domains.Domains[clone.DomainName];
                }

                FeatureLayerFields.InsertObject(obj);
            }
        }

        SourceDrawingInfo = DrawingInfo.Create(dto.SourceDrawingInfo);

        Symbol = new AfcFeatureLayerSymbol(dto.SymbolLayerName, dto.AssignedSymbolType, dto.AssignedSymbolDescriptor);

        SupportsCustomSublayers = dto.SupportsCustomSublayers;

        // Subtypes are restored only when the saved subtype field exists among the restored
        // fields.
        SubtypeField = FeatureLayerFields[dto.SubtypeField];
        if (SubtypeField == null)
        {
            return;
        }

        SubtypeField.ReadOnly = false;

        // A local counter numbers the restored sublayers 1, 2, 3 in DTO order. It is separate from
        // _subLayerId.
        int id = 0;
        foreach (var subtype in dto.Subtypes)
        {
            AfcWebSubtypeLayer item = new(subtype, this)
            {
                SubLayerId = ++id
            };
            _subtypes.Add(item);
        }

        // Source type definitions are restored only on the path where a subtype field was found.
        SourceTypes = JsonSubtype.DeserializeTypes(dto.SourceTypes);
    }

    /// <summary>
    /// Builds the name/value property list shown for the layer. Most keys are always present even
    /// with null values. BRANCH appears only when a branch is set, and LASTEDITTIME_UTC only when
    /// edit tracking is available.
    /// </summary>
    public override Dictionary<string, object> GetProperties(AfcDocument doc)
    {
        var properties = new Dictionary<string, object>();
        AddPropertyEvenIfNull(properties, "NAME", Name);
        AddPropertyEvenIfNull(properties, "GEOMTYPE", GeometryType.ToString());
        AddPropertyEvenIfNull(properties, "CADLAYER", Symbol.LayerName);
        AddPropertyEvenIfNull(properties, "CADBLOCK", Symbol.SymbolDescriptor);
        AddPropertyEvenIfNull(properties, "URL", PropertyUri);
        AddPropertyEvenIfNull(properties, "DEFINITIONEXPRESSION", DefinitionExpression);
        // QUERY for a locked layer, EDIT otherwise, following IsLocked.
        AddPropertyEvenIfNull(properties, "EDITMODE", IsLocked ? "QUERY" : "EDIT");
        AddPropertyEvenIfNull(properties, "SUPPORTSBRANCHVERSIONS", SupportsBranchVersions ? "TRUE" : "FALSE");
        AddPropertyEvenIfNull(properties, "PORTALITEMURL", PortalItemUrl != null ? PortalItemUrl.ToString() : "");
        AddPropertyEvenIfNull(properties, "CONNECTED", IsConnected ? "TRUE" : "FALSE");
        AddPropertyEvenIfNull(properties, "SPATIALREFERENCE", ServiceSpatialReferenceString);
        AddPropertyEvenIfNull(properties, "SOURCESPREF", SourceSpatialReference?.ToDisplayString());
        AddPropertyEvenIfNull(properties, "DATUMTRANSFORMATION", FindMatchingDatumTransformation(doc.Map));

        if (!string.IsNullOrWhiteSpace(BranchName))
        {
            AddProperty(properties, "BRANCH", BranchName);
        }

        var editTracking = EditTrackingInfo.EditTrackingCapability;
        AddProperty(properties, "SUPPORTSEDITORTRACKING",
            editTracking == EditTrackingCapabilities.True ? "TRUE" : editTracking == EditTrackingCapabilities.False ? "FALSE" : "UNKNOWN");

        // LastEditTime holds milliseconds since 1970-01-01. For example, 86400000 becomes
        // 1970-01-02 00:00:00. A value of 0 or less, such as the -1 returned by GetLastEditTime
        // when disconnected, shows as UNDETERMINED.
        if (editTracking == EditTrackingCapabilities.True)
        {
            long lastEditTime = EditTrackingInfo.LastEditTime;
            AddProperty(properties, "LASTEDITTIME_UTC", lastEditTime <= 0
                ? "UNDETERMINED"
                : new DateTime(1970, 1, 1).AddMilliseconds(lastEditTime).ToString(CultureInfo.InvariantCulture));
        }

        return properties;
    }

    public override IReadOnlyList<AfcSubLayer> SubLayers => _subtypes;

    /// <summary>
    /// Fixed batch size, unlike FetchFeatureBatchSize, which comes from the request object.
    /// </summary>
    public int SynchronizeFeatureBatchSize => 750;

    public bool UseGeographicRotation { get; set; }

    public IEnumerable<AfcWebSubtypeLayer> WebSubtypes => _subtypes;

    /// <summary>
    /// The schema of a web layer comes from the service, so adding and deleting fields or subtypes
    /// here are no-ops that report failure.
    /// </summary>
    public override IAfcField AddField(AfcFieldDto dto)
    {
        return null;
    }

    public override bool DeleteField(string fieldName)
    {
        return false;
    }

    public override GeometryType GeometryType { get; }

    /// <summary>
    /// A new dictionary is built on each read, keyed by subtype handle. Two sublayers with the same
    /// handle would make ToDictionary throw.
    /// </summary>
    public override IReadOnlyDictionary<IConvertible, ISubtype> Subtypes => _subtypes
        .OfType<ISubtype>()
        .ToDictionary(x => x.Handle);

    public override ISubtype AddSubtype(AfcDocumentSubtypeLayerDto dto, int id)
    {
        return null;
    }

    public override bool DeleteSubtype(IConvertible subtypeValue)
    {
        return false;
    }

    public override bool DeleteSubtype(InsensitiveComparisonString subtypeDescription)
    {
        return false;
    }
    
    /// <summary>
    /// Sends new CAD features to the service and returns one result list from the request object.
    /// An empty list is returned when the input is null or the layer is disconnected.
    /// </summary>
    public List<FeatureServiceResult> AddFeatures(IEnumerable<CadFeature> features, AfcMap map)
    {
        if (features == null || !IsConnected)
        {
            return new List<FeatureServiceResult>();
        }

        LinearUnit targetUnits = map.SpatialReference.Unit as LinearUnit;
        LinearUnit sourceUnits = GetSourceVerticalUnits() as LinearUnit;

        double zFactor = 1;

        var convert = AfcSession.CurrentSession.AppSettings.ConvertVerticalUnits;

        // Converts from map units to source units. For example, with a map in feet and a source in
        // meters, the factor is 0.3048, so a Z of 10 becomes 3.048. Without the setting, or
        // without linear units on both sides, Z is left unscaled.
        if (convert && targetUnits != null && sourceUnits != null)
        {
            zFactor = targetUnits.ConvertTo(sourceUnits, 1);
        }

        // The datum transformation registered from the source to the map spatial reference is
        // serialized for the request. If no transformation is registered, null is sent.
        _service.DatumTransformationJsonString = map.DatumTransformationCollection.Lookup(SourceSpatialReference, map.SpatialReference)?.ToJsonString();

        _service.VersionName = BranchName;

        // Features are cloned so that Z scaling does not change the CAD-side objects. Features
        // that do not clone into a REST feature, or whose clone is null, are dropped.
        var clones = features.OfType<IDeepCloneable<ArcGISForCad.Rest.Dataset.Feature>>()
            .Select(f =>
            {
                var clone = f.DeepClone();
                if (convert)
                {
                    clone?.Geometry?.ScaleZ(zFactor);
                }

                return clone;
            })
            .Where(c => c != null)
            .ToList();

        return _service.AddFeatures(clones);
    }

    /// <summary>
    /// Uploads a local file as an attachment and pushes it to the service. The whole file is read
    /// into memory first. It returns false when the feature can't be loaded, the file is missing,
    /// the table isn't a service table, or apply returns no results.
    /// </summary>
    public async Task<bool> AddAttachmentAsync(long featureId, string attachmentName)
    {
        var feature = await ConstructFeature(featureId);
        if (feature == null)
        {
            return false;
        }

        if (!File.Exists(attachmentName))
        {
            return false;
        }

        var fs = new FileStream(attachmentName, FileMode.Open, FileAccess.Read);
        var br = new BinaryReader(fs);
        long numBytes = new FileInfo(attachmentName).Length;
        var buff = br.ReadBytes((int)numBytes);
        fs.Close();

        var type = MimeMap.GetMimeType(attachmentName);
        var attachment = await feature.AddAttachmentAsync(attachmentName, type, buff);

        var table = feature.FeatureTable as ServiceFeatureTable;

        if (table == null)
        {
            return false;
        }

        // The attachment was only added locally; this call sends it to the service.
        var result = await table.ApplyEditsAsync();

        if (result.Count < 1)
        {
            return false;
        }

        // On a failed apply, the local attachment is removed so the feature matches the service
        // again. The first attachment error is then thrown, if the result carries one.
        if (result.First().CompletedWithErrors)
        {
            await feature.DeleteAttachmentAsync(attachment);

            if (result.First() is FeatureEditResult fer)
            {
                throw new Exception(fer.AttachmentResults.First().Error?.Message);
            }
        }

        return true;
    }

    /// <summary>
    /// Creates the runtime layer if needed, then reloads the runtime layer and the REST metadata.
    /// With forceConnect true a new runtime layer is always built; with false an existing one is
    /// reused, and a layer that is already loaded returns at once. Any exception ends as false,
    /// with its message stored in ConnectErrorMessage.
    /// </summary>
    public async Task<bool> ConnectAsync(bool forceConnect = true)
    {
        try
        {
            if (NetworkMonitor.Disconnected())
            {
                return false;
            }

            ConnectErrorMessage = string.Empty;

            RuntimeLayer = forceConnect ? await CreateRuntimeLayer() : RuntimeLayer ?? await CreateRuntimeLayer();

            if (RuntimeLayer == null)
            {
                return false;
            }

            if (RuntimeLayer.LoadStatus == LoadStatus.Loaded && !forceConnect)
            {
                return IsConnected;
            }

            // RetryLoadAsync loads a layer that has not loaded yet and retries one that failed. If
            // it still isn't loaded, the method stops before any metadata is refreshed.
            await RuntimeLayer.RetryLoadAsync();

            if (RuntimeLayer.LoadStatus != LoadStatus.Loaded)
            {
                return IsConnected;
            }

            // A fresh request object replaces any earlier one, so later queries use the
            // reconnected service.
            _service = new FeatureServiceRequests(ServiceUri.ToString());

            FeatureServiceLayerProperties layerProperties = _service?.GetLayerProperties();
            ServerProperties serverProperties = _service?.GetServerProperties();

            ServiceCapabilities = layerProperties.GetEditCapabilities();

            SupportsBranchVersions = layerProperties != null && layerProperties.IsDataBranchVersioned;
            HasCurves = GetSupportCurves(serverProperties);
            SupportedCurves = GetSupportedCurveTypes(serverProperties);

            // Edit tracking is read here only when it is still unknown. This happens with a
            // DTO-restored layer whose saved info did not settle it; a known state is kept.
            if (EditTrackingInfo.EditTrackingCapability == EditTrackingCapabilities.Unknown &&
                layerProperties != null)
            {
                EditTrackingInfo = new EditTimeInfo(layerProperties.EditFieldsInfo == null ? EditTrackingCapabilities.False : EditTrackingCapabilities.True, layerProperties);
            }

            var table = RuntimeFeatureLayer?.FeatureTable as ServiceFeatureTable;
            if (table == null)
            {
                return false;
            }

            // An object ID field name that is already set, for example from a DTO, is kept. Only a
            // missing one is taken from the table.
            if (string.IsNullOrWhiteSpace(OID))
            {
                OID = table.ObjectIdField;
            }

            UseGeographicRotation = RendererUsesGeographicRotation(layerProperties);

            SourceSpatialReference = GetSourceSpatialReference(layerProperties);

            SupportsBranchVersions = layerProperties != null && layerProperties.IsDataBranchVersioned;

            // A version manager is created only for branch-versioned data. If none can be created,
            // the layer is treated as not supporting branches.
            if (SupportsBranchVersions)
            {
                _versionManager = await AfcWebVersionManager.Create(table);

                if (_versionManager == null)
                {
                    SupportsBranchVersions = false;
                }

                if (SupportsBranchVersions && _versionManager != null)
                {
                    if (string.IsNullOrWhiteSpace(BranchName))
                    {
                        BranchName = _versionManager.GetDefaultBranchName();
                    }

                    // A missing branch name falls back to the service default. A branch that can't
                    // be found leaves empty details and sets a localized error message, but the
                    // connection itself still succeeds.
                    CurrentBranchDetails = await GetBranchDetails(BranchName);

                    if (CurrentBranchDetails.IsEmpty)
                    {
                        ConnectErrorMessage = Strings.LispError_UnableToFindBranch;
                    }
                }
            }

            SupportsCustomSublayers = string.IsNullOrEmpty(layerProperties.SubtypeField);
            Notify(nameof(SupportsCustomSublayers));

            Notify(nameof(IsConnected));
            Notify(nameof(IsLocked));
            Notify(nameof(ServiceSupportsEditing));
            return IsConnected;
        }
        catch (Exception e)
        {
            ConnectErrorMessage = e.Message;
            return false;
        }
    }

    /// <summary>
    /// Matches by name through the InsensitiveComparisonString type of the subtype name.
    /// </summary>
    public override bool ContainsSubtype(InsensitiveComparisonString subtypeName)
    {
        return _subtypes.FirstOrDefault(st => Equals(st.Name, subtypeName)) != null;
    }

    /// <summary>
    /// Builds a new Runtime FeatureLayer for the service URI and stores it in RuntimeLayer. When
    /// the layer came from a portal, it also resolves the portal, refreshes PortalUri to the
    /// resolved portal's URI and links the layer to its portal item. It returns null when offline
    /// or without a service URI.
    /// </summary>
    protected async Task<Layer> CreateRuntimeLayer()
    {
        if (NetworkMonitor.Disconnected() || ServiceUri == null)
        {
            return null;
        }

        if (PortalUri == null)
        {
            RuntimeLayer = new FeatureLayer(ServiceUri);
        }
        else
        {
            // Do not use token provider for runtime feature layer.
            var runtimePortal = await AfcSession.PortalManager.GetRuntimePortalAsync(PortalUri);
            // If the portal can't be resolved, the previous RuntimeLayer (possibly null) is
            // returned unchanged.
            if (runtimePortal == null)
            {
                return RuntimeLayer;
            }

            PortalUri = runtimePortal.Uri;
            var item = await PortalItem.CreateAsync(runtimePortal, PortalItemId);

            RuntimeLayer = new FeatureLayer(ServiceUri);

            AssociateWithPortalItem(item);
        }

        return RuntimeLayer;
    }

    public static AfcWebFeatureLayer CreateWebFeatureLayer(WebFeatureLayerDto dto)
    {
        return new AfcWebFeatureLayer(dto);
    }

    /// <summary>
    /// Deletes features by object ID on the current branch. An empty result list is returned for
    /// null input or when disconnected.
    /// </summary>
    public List<FeatureServiceResult> DeleteFeatures(IReadOnlyList<long> erasedFeatureIds)
    {
        if (erasedFeatureIds == null || !IsConnected)
        {
            return new List<FeatureServiceResult>();
        }

        _service.VersionName = BranchName;

        return _service.DeleteFeatures(erasedFeatureIds);
    }

    /// <summary>
    /// Fetches attributes per object ID and keeps only attributes that match a known field, each
    /// converted to that field's type by CoerceJTokenValue. Each object ID must appear at most once
    /// in the response, because ToDictionary throws on a duplicate key.
    /// </summary>
    public Dictionary<long, Dictionary<AfcField, IConvertible>> GetAttributes(IEnumerable<long> objectIds)
    {
        if (!IsConnected)
        {
            return new Dictionary<long, Dictionary<AfcField, IConvertible>>();
        }

        return _service.GetAttributes(objectIds)
            .Select(pair =>
            {
                long oid = pair.Item1;
                var attrs = pair.Item2
                    .Where(attribute => FeatureLayerFields[attribute.Key] != null)
                    .Select(attribute =>
                    {
                        var field = FeatureLayerFields[attribute.Key];
                        var type = field.FieldType;
                        return new KeyValuePair<AfcField, IConvertible>(field, CoerceJTokenValue(attribute.Value, type));
                    })
                    .ToDictionary(x => x.Key, x => x.Value);

                return new Tuple<long, Dictionary<AfcField, IConvertible>>(oid, attrs);
            })
            .ToDictionary(p => p.Item1, p => p.Item2);
    }

    /// <summary>
    /// Counts features inside the map's projected envelope on the current branch. A null or empty
    /// where clause is sent as an empty string.
    /// </summary>
    public long GetFeatureCount(AfcDocument afcDoc, string whereClause = null)
    {
        if (!IsConnected)
        {
            return 0;
        }

        AfcMap map = afcDoc.Map;

        if (RuntimeFeatureLayer.SpatialReference != null)
        {
            // When the map's WKT is unknown, the service layer's own WKT is used for the spatial
            // filter; otherwise the map's WKT is used.
            _service.WKt = map.IsUnknownWkt ? RuntimeFeatureLayer.SpatialReference.WkText : map.Wkt;
        }

        _service.Envelope = map.ProjectEnvelope;

        _service.VersionName = BranchName;

        return _service.GetFeatureCount(string.IsNullOrEmpty(whereClause) ? string.Empty : whereClause);
    }

    /// <summary>
    /// Asks the service for the latest value of the edit-time field over the features that match
    /// the clause and lie in the map extent. It returns -1 when disconnected.
    /// </summary>
    public long GetLastEditTime(AfcDocument afcDoc, string whereClause = null)
    {
        if (!IsConnected)
        {
            return -1;
        }

        AfcMap map = afcDoc.Map;

        if (RuntimeFeatureLayer.SpatialReference != null)
        {
            _service.WKt = map.IsUnknownWkt ? RuntimeFeatureLayer.SpatialReference.WkText : map.Wkt;
        }

        _service.Envelope = map.ProjectEnvelope;

        _service.VersionName = BranchName;

        // The ID sequence is lazy. GetGisFeatureIds sets the same WKt and Envelope again, at the
        // moment the request object enumerates it.
        var objectIds = GetGisFeatureIds(whereClause, map);

        return _service.GetLastEditTime(EditTrackingInfo.EditTimeFieldName,
            string.IsNullOrEmpty(whereClause) ? string.Empty : whereClause, objectIds);
    }

    /// <summary>
    /// Refreshes EditTrackingInfo.LastEditTime, which GetProperties reports. It does nothing unless
    /// edit tracking is available and an edit-time field is named.
    /// </summary>
    public void UpdateLastEditTime(AfcDocument afcDoc, string whereClause = null)
    {
        if (EditTrackingInfo.EditTrackingCapability != EditTrackingCapabilities.True)
        {
            return;
        }

        if (string.IsNullOrEmpty(EditTrackingInfo.EditTimeFieldName))
        {
            return;
        }

        EditTrackingInfo.LastEditTime = GetLastEditTime(afcDoc, string.IsNullOrEmpty(whereClause) ? string.Empty : whereClause);
    }


    /// <summary>
    /// Iterator, so nothing runs, not even the connection check, until the caller enumerates it. It
    /// sets the spatial filter and then streams object IDs from the service.
    /// </summary>
    public IEnumerable<long> GetGisFeatureIds(string whereClause, AfcMap map)
    {
        if (!IsConnected)
        {
            yield break;
        }

        if (RuntimeFeatureLayer.SpatialReference != null)
        {
            _service.WKt = map.IsUnknownWkt ? RuntimeFeatureLayer.SpatialReference.WkText : map.Wkt;
        }

        _service.Envelope = map.ProjectEnvelope;

        foreach (var objectId in _service.GetObjectIds(whereClause))
        {
            yield return objectId;
        }
    }

    /// <summary>
    /// Iterator that streams features inside the map extent as REST features with geometry in map
    /// space. It yields nothing when disconnected or when the map's WKT is unknown. A null or empty
    /// where clause becomes "1=1", which matches every row.
    /// </summary>
    public IEnumerable<ArcGISForCad.Rest.Dataset.Feature> GetFeatures(string whereClause, AfcMap map)
    {
        if (!IsConnected)
        {
            yield break;
        }

        if (map.IsUnknownWkt)
        {
            yield break;
        }

        if (RuntimeFeatureLayer.SpatialReference != null)
        {
            _service.WKt = map.IsUnknownWkt ? RuntimeFeatureLayer.SpatialReference.WkText : map.Wkt;
        }

        _service.Envelope = map.ProjectEnvelope;

        _service.VersionName = BranchName;

        _service.DatumTransformationJsonString = map.DatumTransformationCollection.Lookup(SourceSpatialReference, map.SpatialReference)?.ToJsonString();

        LinearUnit targetUnits = map.SpatialReference?.Unit as LinearUnit;
        LinearUnit sourceUnits = GetSourceVerticalUnits() as LinearUnit;

        double zFactor = 1;
        // The reverse of the write direction: source units to map units. For example, with source
        // meters and map feet the factor is about 3.2808, so a stored Z of 3.048 reads back as 10.
        if (AfcSession.CurrentSession.AppSettings.ConvertVerticalUnits && targetUnits != null && sourceUnits != null)
        {
            zFactor = sourceUnits.ConvertTo(targetUnits, 1);
        }

        // Each row's attributes with an empty string form are dropped; a JSON null prints as
        // empty, so it is dropped too. The rest are stored as their JToken values.
        foreach ((JToken jGeometry, Dictionary<string, JToken>  jAttributes) in
                 _service.GetFeatures(!string.IsNullOrEmpty(whereClause) ? whereClause : "1=1"))
        {
            switch (GeometryType)
            {
                case GeometryType.Point:
                    yield return new ArcGISForCad.Rest.Dataset.Feature
                    {
                        Geometry = FeatureServiceRequests.ParsePoint(jGeometry, zFactor),
                        Attributes = jAttributes.Where(kvp => !string.IsNullOrEmpty(kvp.Value.ToString())).ToDictionary(kvp => kvp.Key, kvp => (IConvertible)kvp.Value)
                    };
                    break;
                case GeometryType.Polyline:
                    yield return new ArcGISForCad.Rest.Dataset.Feature
                    {
                        Geometry = FeatureServiceRequests.ParsePolyline(jGeometry, zFactor),
                        Attributes = jAttributes.Where(kvp => !string.IsNullOrEmpty(kvp.Value.ToString())).ToDictionary(kvp => kvp.Key, kvp => (IConvertible)kvp.Value)
                    };
                    break;
                case GeometryType.Polygon:
                    yield return new ArcGISForCad.Rest.Dataset.Feature
                    {
                        Geometry = FeatureServiceRequests.ParsePolygon(jGeometry, zFactor),
                        Attributes = jAttributes.Where(kvp => !string.IsNullOrEmpty(kvp.Value.ToString())).ToDictionary(kvp => kvp.Key, kvp => (IConvertible)kvp.Value)
                    };
                    break;
                // Any geometry type other than point, polyline or polygon ends the whole sequence
                // at the first row.
                default:
                    yield break;
            }
        }
    }

    /// <summary>
    /// Null when there is no runtime layer or it has no spatial reference. Callers then skip Z
    /// scaling.
    /// </summary>
    public Unit GetSourceVerticalUnits()
    {
        return RuntimeFeatureLayer?.SpatialReference?.Unit;
    }

    private static bool GetSupportCurves(ServerProperties serverProperties)
    {
        return serverProperties.SupportTrueCurves;
    }

    /// <summary>
    /// A null or empty server list means every SupportedCurveType is allowed. Otherwise each entry
    /// is matched case-insensitively to a member name, and entries that match no member are
    /// dropped.
    /// </summary>
    private static List<SupportedCurveType> GetSupportedCurveTypes(ServerProperties serverProperties)
    {
        if (serverProperties.SupportedCurveTypes == null || !serverProperties.SupportedCurveTypes.Any())
        {
            return Enum.GetValues(typeof(SupportedCurveType)).Cast<SupportedCurveType>().ToList();
        }

        List<SupportedCurveType> curves = new List<SupportedCurveType>();
        foreach (string curve in serverProperties.SupportedCurveTypes)
        {
            if (Enum.TryParse(curve, true, out SupportedCurveType enumValue))
            {
                curves.Add(enumValue);
            }
        }

        return curves;
    }

    /// <summary>
    /// False when there is no runtime layer or its table is not an ArcGISFeatureTable.
    /// </summary>
    public bool GetSupportsAttachments()
    {
        var table = RuntimeFeatureLayer?.FeatureTable as ArcGISFeatureTable;
        if (table == null)
        {
            return false;
        }

        return table.HasAttachments;
    }

    /// <summary>
    /// Inserts the service fields, with domains resolved from the given collection, and then runs
    /// InitializeSubtypeField again now that the subtype field can be found by name.
    /// </summary>
    private void LoadFields(FeatureServiceLayerProperties layerProperties, DomainCollection domainManager)
    {
        IEnumerable<AfcField> fields = layerProperties.GetFields(domainManager);

        foreach (var field in fields)
        {
            FeatureLayerFields.InsertObject(field);
        }

        InitializeSubtypeField(layerProperties, domainManager);
    }
    
    
    /// <summary>
    /// For example, a layer named Parcels gets Parcels_UserDefinedTypeDomain. RemoveSubtypes uses
    /// the same name to find and delete the domain.
    /// </summary>
    public string UserDefinedTypeDomainName => $"{Name}_UserDefinedTypeDomain";

    /// <summary>
    /// Returns the field's existing domain if it has one. Otherwise it builds a coded-value domain
    /// from the distinct values in the given features and registers it in the collection under the
    /// layer's user-defined name. It returns null when no values are found or the build fails, and
    /// on failure it also clears the field's domain.
    /// </summary>
    public IAfcDomain CreateDomainFromFieldValues(IAfcField field, IEnumerable<CadFeature> features, DomainCollection domainCollection)
    {
        if (field.Domain != null)
        {
            return field.Domain;
        }

        try
        {
            var domain = AfcDomainDto.CreateFromUniqueValues(field, features, this);

            if (!domain.CodedValues.Any())
            {
                return null;
            }

            domain.Handle = UserDefinedTypeDomainName;

            ((AfcField)field).Domain = domainCollection.AddDomain(domain);

            return field.Domain;
        }
        catch
        {
            ((AfcField)field).Domain = null;
            return null;
        }
    }

    /// <summary>
    /// Makes a coded-value field the subtype field and builds one sublayer per coded value. It
    /// refuses when a subtype field already exists or the field's domain is not coded-value. If
    /// building fails, RemoveSubtypes undoes the partial state and false is returned.
    /// </summary>
    public bool SetUserDefinedSubtypeField(IAfcField field, DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection templateCollection)
    {
        if (SubtypeField != null || field.Domain is not AfcCodedValueDomain)
        {
            return false;
        }

        SubtypeField = _userDefinedSubtypeField = field;

        try
        {
            // Null layer properties send LoadSubtypes down its user-defined branch.
            LoadSubtypes(null, domainCollection, templateCollection);
            return true;
        }
        catch
        {
            RemoveSubtypes(domainCollection);
            return false;
        }
    }

    /// <summary>
    /// Makes one subtype template per coded value of the field's domain, leaving out the domain's
    /// FauxNull entry. Each template gets its own deep copy of the layer fields. A field without a
    /// coded-value domain yields an empty list.
    /// </summary>
    private List<AfcWebSubtypeLayerDto> CreateSubtypeTemplatesFromFieldDomain(IAfcField field)
    {
        var templates = new List<AfcWebSubtypeLayerDto>();

        if (field.Domain is AfcCodedValueDomain domain)
        {
            foreach (var codedValue in domain.CodedValues)
            {
                if (codedValue == domain.FauxNull)
                {
                    continue;
                }

                var template = new AfcWebSubtypeLayerDto()
                {
                    Handle = codedValue.Handle,
                    Description = codedValue.Description.ToString(),
                    Fields = Fields.Select(f => f.DeepClone()).ToList()
                };

                templates.Add(template);
            }
        }

        return templates;
    }

    /// <summary>
    /// A blank template definition expression keeps the current one. The symbol settings are always
    /// copied from the template.
    /// </summary>
    private void InitializePropertiesFromPropertyTemplate(AfcFeatureLayerPropertyTemplate layerPropertyTemplate)
    {
        DefinitionExpression = string.IsNullOrWhiteSpace(layerPropertyTemplate.DefinitionExpression)
            ? DefinitionExpression
            : layerPropertyTemplate.DefinitionExpression;

        Symbol.LayerName = layerPropertyTemplate.CadLayerName;
        Symbol.SymbolType = layerPropertyTemplate.SymbolType;
        Symbol.SymbolDescriptor = layerPropertyTemplate.SymbolDescriptor;
    }

    /// <summary>
    /// Chooses the subtype field in this order: a user-defined field that still has a coded-value
    /// domain, then the service's sublayer field. If the service field has no domain, it falls back
    /// to the standardized type domain with the matching handle.
    /// </summary>
    private void InitializeSubtypeField(FeatureServiceLayerProperties layerProperties, DomainCollection domainManager)
    {
        // User defined takes precedent.
        if (_userDefinedSubtypeField != null && _userDefinedSubtypeField.Domain is AfcCodedValueDomain)
        {
            SubtypeField = _userDefinedSubtypeField;
            return;
        }

        if (layerProperties == null)
        {
            return;
        }

        var subtypeField = layerProperties.GetSublayerFieldName();

        // Found only if that field is already in FeatureLayerFields. Otherwise SubtypeField
        // becomes null and nothing else is set.
        SubtypeField = FeatureLayerFields[subtypeField];
        if (SubtypeField == null)
        {
            return;
        }

        // The subtype field is made writable so that feature subtype values can be assigned.
        SubtypeField.ReadOnly = false;

        if (SubtypeField.Domain != null)
        {
            return;
        }

        // Couldn't find a defined domain. Look up the standardized type domain by its handle.
        var domainHandle = layerProperties.GetStandardizedTypeDomainName();
        // Null when no domain collection is given or no domain carries that handle; the field's
        // domain is set to null in that case.
        var domain = domainManager?.Domains?.FirstOrDefault(d => d.Handle == domainHandle);
        ((AfcField)SubtypeField).Domain = domain;
    }

    /// <summary>
    /// Fills _subtypes from the user-defined field's domain, or else from the service's table
    /// subtypes, with layer subtypes used only when there are no table subtypes. Templates without
    /// a handle are skipped. It adds to the existing list without clearing it first.
    /// </summary>
    private void LoadSubtypes(FeatureServiceLayerProperties layerProperties, DomainCollection domainManager, AfcFeatureLayerPropertyTemplateCollection templateCollection)
    {
        if (SubtypeField == null)
        {
            InitializeSubtypeField(layerProperties, domainManager);
        }

        if (SubtypeField == null)
        {
            return;
        }

        // With a user-defined subtype field, layer properties are not needed. This is why
        // SetUserDefinedSubtypeField can pass null.
        if (_userDefinedSubtypeField != null && SubtypeField == _userDefinedSubtypeField)
        {
            var subtypeTemplates = CreateSubtypeTemplatesFromFieldDomain(SubtypeField);
            CreateSubtypesFromTemplates(subtypeTemplates, domainManager, null, templateCollection);
            return;
        }

        if (layerProperties == null)
        {
            return;
        }

        var subtypes = new List<AfcWebSubtypeLayerDto>();

        if (layerProperties.TableSubtypes != null && layerProperties.TableSubtypes.Any())
        {
            foreach (var subtype in layerProperties.TableSubtypes)
            {
                var template = subtype.ToWebSubtypeTemplate(SubtypeField.FieldType, subtype.SubtypeCode as IConvertible, this);
                if (template?.Handle != null)
                {
                    subtypes.Add(template);
                }
            }
        }
        else if (layerProperties.LayerSubtypes != null && layerProperties.LayerSubtypes.Any())
        {
            foreach (var subtype in layerProperties.LayerSubtypes)
            {
                var template = subtype.ToWebSubtypeTemplate(SubtypeField.FieldType, subtype.SubLayerId as IConvertible, this);
                if (template?.Handle != null)
                {
                    subtypes.Add(template);
                }
            }
        }

        // The service layer name becomes the prefix of each sublayer name.
        CreateSubtypesFromTemplates(subtypes, domainManager, layerProperties, templateCollection);
    }

    /// <summary>
    /// Turns templates into sublayers, giving each one an ID, a name, a color and the domain
    /// collection. For example, layer Roads with handle 3 gives the name Roads_3, and the color
    /// comes from the renderer entry keyed "3" or is random. Subscribers are notified once, after
    /// all are added.
    /// </summary>
    private void CreateSubtypesFromTemplates(List<AfcWebSubtypeLayerDto> subtypeTemplates, DomainCollection domainCollection, FeatureServiceLayerProperties layerProperties, AfcFeatureLayerPropertyTemplateCollection templateCollection)
    {
        string layerPrefix = layerProperties?.Name ?? Name;
        foreach (var template in subtypeTemplates)
        {
            var handle = template.Handle.ToString(CultureInfo.InvariantCulture);

            // Pre-increment, so the first sublayer created on an instance gets ID 1.
            template.LayerId = ++_subLayerId;
            template.Name = $"{layerPrefix}_{template.Handle}";
            template.Color = ColorDictionary.TryGetValue(handle, out var color) ? color : RandomColor;
            template.DomainCollection = domainCollection;

            _subtypes.Add(new AfcWebSubtypeLayer(template, this, templateCollection));
        }

        Notify(nameof(Subtypes));
    }

    /// <summary>
    /// Drops all sublayers and both subtype-field references. It clears the field's domain and
    /// deletes the domain from the collection, but only if it is the layer's user-defined one;
    /// service domains stay.
    /// </summary>
    public void RemoveSubtypes(DomainCollection domainCollection)
    {
        if (SubtypeField?.Domain?.Handle == UserDefinedTypeDomainName)
        {
            ((AfcField)SubtypeField).Domain = null;
        }

        domainCollection.DeleteDomain(UserDefinedTypeDomainName);

        _userDefinedSubtypeField = null;
        SubtypeField = null;
        _subtypes.Clear();
        Notify(nameof(Subtypes));
    }

    /// <summary>
    /// Rebuilds subtypes from freshly fetched service properties. It needs _service to exist, that
    /// is, a live constructor or a completed ConnectAsync.
    /// </summary>
    public void ResetSubtypes(DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection templateCollection)
    {
        RemoveSubtypes(domainCollection);

        var layerProperties = _service.GetLayerProperties();

        InitializeSubtypeField(layerProperties, domainCollection);

        LoadSubtypes(layerProperties, domainCollection, templateCollection);
    }

    /// <summary>
    /// Loads the feature and wraps each of its attachments. Any failure, including a missing
    /// feature, gives an empty list.
    /// </summary>
    public async Task<IReadOnlyList<AfcFeatureAttachment>> QueryAttachmentsAsync(long featureId)
    {
        try
        {
            var feature = await ConstructFeature(featureId);
            return feature == null
                ? new List<AfcFeatureAttachment>()
                : (await feature.GetAttachmentsAsync())
                .Select(a =>
                    new AfcFeatureAttachment(a, featureId, this))
                .ToList();
        }
        catch (Exception)
        {
            return new List<AfcFeatureAttachment>();
        }
    }

    /// <summary>
    /// Deletes the attachment with the given name and pushes the delete to the service. First
    /// throws if no attachment has that name.
    /// </summary>
    public async Task<bool> DeleteAttachmentAsync(long featureId, string deleteAttachment)
    {
        var feature = await ConstructFeature(featureId);
        if (feature == null)
        {
            return false;
        }

        var attachments = await feature.GetAttachmentsAsync();
        var target = attachments.First(x => x.Name == deleteAttachment);
        // The attachment data is copied into memory before the delete, so that it can be added
        // back locally if the service rejects the delete.
        Stream data = await target.GetDataAsync();
        MemoryStream ms = new();
        await data.CopyToAsync(ms);

        await feature.DeleteAttachmentAsync(target);

        if (!(feature.FeatureTable is ServiceFeatureTable table))
        {
            return false;
        }

        var deleteSync = await table.ApplyEditsAsync();

        if (!deleteSync.Any())
        {
            return false;
        }

        // On a failed apply, the attachment is re-added locally from the saved bytes, and then an
        // exception is thrown. The attachment result error is used when the result is a
        // FeatureEditResult, the general result error otherwise.
        if (deleteSync.First().CompletedWithErrors)
        {
            await feature.AddAttachmentAsync(target.Name, target.ContentType, ms.ToArray());

            if (deleteSync.First() is FeatureEditResult fer)
            {
                throw new Exception(fer.AttachmentResults.First().Error?.Message);
            }

            throw new Exception(deleteSync.First().Error?.Message);
        }

        return true;
    }

    /// <summary>
    /// Queries one feature by object ID and fully loads it. It returns null when disconnected, when
    /// the ID is negative, when nothing is found, or when loading fails, so callers never edit a
    /// partly loaded feature.
    /// </summary>
    private async Task<ArcGISFeature> ConstructFeature(long featureId)
    {
        if (!IsConnected || featureId < 0)
        {
            return null;
        }

        var parameters = new QueryParameters();
        parameters.ObjectIds.Add(featureId);
        // With a branch set, the query goes to that branch's table from the version manager
        // instead of the layer's default table.
        var featureQueryResult = string.IsNullOrEmpty(BranchName)
            ? await FeatureTable.QueryFeaturesAsync(parameters)
            : await (await _versionManager.GetServiceFeatureTable(BranchName)).QueryFeaturesAsync(parameters);

        if (!featureQueryResult.Any())
        {
            return null;
        }

        var feature = featureQueryResult.FirstOrDefault() as ArcGISFeature;
        if (feature == null)
        {
            return null;
        }

        await feature.LoadAsync();

        // No silent errors for editing.
        return feature.LoadStatus != LoadStatus.Loaded ? null : feature;
    }

    /// <summary>
    /// Returns one "TableName - value" string per related record, using each related table's
    /// display field. Records whose table has no display field are skipped. Null is returned when
    /// the feature isn't found.
    /// </summary>
    public async Task<List<string>> QueryRelatedRecords(long featureId)
    {
        var parameters = new QueryParameters();
        parameters.ObjectIds.Add(featureId);
        var feature = (await FeatureTable.QueryFeaturesAsync(parameters)).FirstOrDefault() as ArcGISFeature;

        if (feature == null)
        {
            return null;
        }

        var relRecsResult = await (FeatureTable as ArcGISFeatureTable).QueryRelatedFeaturesAsync(feature);

        var relatedrecFeatures = new List<string>();

        foreach (var relRec in relRecsResult)
        {
            foreach (var rec in relRec)
            {
                if (rec.FeatureTable is ArcGISFeatureTable t)
                {
                    var displayField = t.LayerInfo?.DisplayFieldName;
                    var displayName = t.TableName;
                    if (displayField != null)
                    {
                        var displayValue = rec.Attributes?[displayField]?.ToString();
                        var outputString = $"{displayName} - {displayValue}";
                        relatedrecFeatures.Add(outputString);
                    }
                }
            }
        }

        return relatedrecFeatures;
    }

    /// <summary>
    /// Expects RGBA values. For example, [255, 0, 0, 128] gives half-transparent red. A null list
    /// or one with fewer than four entries gives a random color, and a value outside 0–255 makes
    /// Convert.ToByte throw.
    /// </summary>
    private static Color ReadColor(IList<int> values)
    {
        if (values == null)
        {
            return RandomColor;
        }

        return values.Count < 4
            ? RandomColor
            : new()
            {
                R = Convert.ToByte(values[0]),
                G = Convert.ToByte(values[1]),
                B = Convert.ToByte(values[2]),
                A = Convert.ToByte(values[3])
            };
    }

    /// <summary>
    /// Only line, fill, simple marker and multilayer symbols report a color; any other symbol gives
    /// Color.Empty, which callers skip.
    /// </summary>
    private static System.Drawing.Color GetSymbolColor(Esri.ArcGISRuntime.Symbology.Symbol symbol)
    {
        return symbol switch
        {
            LineSymbol lineSymbol => lineSymbol.Color,
            FillSymbol fillSymbol => fillSymbol.Color,
            SimpleMarkerSymbol pointSymbol => pointSymbol.Color,
            MultilayerSymbol multilayerSymbol => multilayerSymbol.Color,
            _ => System.Drawing.Color.Empty
        };
    }

    /// <summary>
    /// Reads colors from a Runtime renderer. A simple renderer's color goes under the layer name. A
    /// unique-value renderer puts its default symbol color under the layer name and each value's
    /// color under its label; later entries overwrite earlier ones with the same key.
    /// </summary>
    private static Dictionary<string, Color> ReadColors(FeatureLayer runtimeFeatureLayer)
    {
        Dictionary<string, Color> colorDictionary = new Dictionary<string, Color>();
        var layerName = runtimeFeatureLayer.Name;
        var renderer = runtimeFeatureLayer.Renderer;

        if (renderer is SimpleRenderer sRenderer)
        {
            System.Drawing.Color color = GetSymbolColor(sRenderer.Symbol);
            if (color != System.Drawing.Color.Empty)
            {
                colorDictionary[layerName] = Color.FromArgb(color.A, color.R, color.G, color.B);
            }
        }

        if (renderer is UniqueValueRenderer uRenderer)
        {
            System.Drawing.Color color = GetSymbolColor(uRenderer.DefaultSymbol);
            if (color != System.Drawing.Color.Empty)
            {
                colorDictionary[layerName] = Color.FromArgb(color.A, color.R, color.G, color.B);
            }

            foreach (var uv in uRenderer.UniqueValues)
            {
                System.Drawing.Color symbolColor = GetSymbolColor(uv.Symbol);
                if (symbolColor != System.Drawing.Color.Empty)
                {
                    colorDictionary[uv.Label] = Color.FromArgb(symbolColor.A, symbolColor.R, symbolColor.G, symbolColor.B);
                }
            }
        }

        return colorDictionary;
    }

    /// <summary>
    /// Reads colors from the REST renderer. The suggested renderer color goes under the layer name,
    /// and each unique value's symbol color goes under its value. For a repeated key the first
    /// entry wins, so a unique value equal to the layer name never replaces the layer color.
    /// </summary>
    private static Dictionary<string, Color> ReadColors(FeatureServiceLayerProperties layerProperties)
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        var layerName = layerProperties.Name;
        Color color = ReadColor(layerProperties.DrawingInfo?.Renderer?.GetSuggestedColor());
        colors[layerName] = color;

        var uniqueValueInfos = layerProperties.DrawingInfo?.Renderer?.UniqueValueInfos;
        if (uniqueValueInfos == null)
        {
            return colors;
        }

        foreach (var uniqueValueInfo in uniqueValueInfos)
        {
            var key = uniqueValueInfo.Value;
            Color uniqueColor = ReadColor(uniqueValueInfo.Symbol?.Color);
            if (!colors.ContainsKey(key))
            {
                colors[key] = uniqueColor;
            }
        }

        return colors;
    }

    /// <summary>
    /// Maps the REST geometry type string, for example esriGeometryPolyline to Polyline. Any other
    /// value throws InitializeException.
    /// </summary>
    private static GeometryType ReadGeometryType(FeatureServiceLayerProperties layerProperties)
    {
        return layerProperties.GeometryType switch
        {
            "esriGeometryPoint" => GeometryType.Point,
            "esriGeometryPolyline" => GeometryType.Polyline,
            "esriGeometryPolygon" => GeometryType.Polygon,
            _ => throw new InitializeException("GeometryType"),
        };
    }

    /// <summary>
    /// True only when the renderer has no rotation type of its own and its first rotationInfo
    /// visual variable uses geographic rotation. No renderer, no visual variables or no
    /// rotationInfo gives false.
    /// </summary>
    private bool RendererUsesGeographicRotation(FeatureServiceLayerProperties layerProperties)
    {
        var renderer = layerProperties?.DrawingInfo?.Renderer;
        if (renderer == null)
        {
            return false;
        }

        if (renderer.RotationType != null)
        {
            return false;
        }

        if (renderer.VisualVariables == null)
        {
            return false;
        }

        return renderer.VisualVariables.Where(v => v.Type == "rotationInfo")
            .Select(v => v.RotationType == "geographic").FirstOrDefault();
    }

    /// <summary>
    /// Sends changed CAD features to the service on the current branch. It scales Z from map to
    /// source units in the same way as AddFeatures.
    /// </summary>
    public List<FeatureServiceResult> UpdateFeatures(IEnumerable<CadFeature> features, AfcMap map)
    {
        if (features == null || !IsConnected)
        {
            return new List<FeatureServiceResult>();
        }

        LinearUnit targetUnits = map.SpatialReference.Unit as LinearUnit;
        LinearUnit sourceUnits = GetSourceVerticalUnits() as LinearUnit;

        double zFactor = 1;

        var convert = AfcSession.CurrentSession.AppSettings.ConvertVerticalUnits;

        if (convert && targetUnits != null && sourceUnits != null)
        {
            zFactor = targetUnits.ConvertTo(sourceUnits, 1);
        }

        _service.VersionName = BranchName;

        _service.DatumTransformationJsonString = map.DatumTransformationCollection.Lookup(SourceSpatialReference, map.SpatialReference)?.ToJsonString();

        // Features are cloned so that Z scaling does not change the CAD-side objects; inputs that
        // are not REST-cloneable are dropped.
        var clones = features.OfType<IDeepCloneable<ArcGISForCad.Rest.Dataset.Feature>>()
            .Select(f =>
            {
                var clone = f.DeepClone();
                if (convert)
                {
                    clone.Geometry.ScaleZ(zFactor);
                }

                return clone;
            }).ToList();

        return _service.UpdateFeatures(clones);
    }

    /// <summary>
    /// Name of the branch version used for queries and edits. Each request method copies it to the
    /// request object as VersionName.
    /// </summary>
    public InsensitiveComparisonString BranchName { get; set; }

    public AfcBranchVersionDetails CurrentBranchDetails { get; private set; }

    public AfcWebBranchVersioning BranchVersioning => new AfcWebBranchVersioning(this);

    /// <summary>
    /// Gives empty details, built from nulls, when branches aren't supported. Otherwise it asks the
    /// version manager, using the current branch when no name is given.
    /// </summary>
    public async Task<AfcBranchVersionDetails> GetBranchDetails(string branchName = null)
    {
        if (!SupportsBranchVersions || !_versionManager.IsConnected)
        {
            return new AfcBranchVersionDetails(null, null, null, null);
        }

        return await _versionManager.GetBranchDetailsAsync(branchName ?? BranchName);
    }

    /// <summary>
    /// Empty details are refused. Otherwise the branch becomes current, and editing is allowed or
    /// limited to viewing depending on whether the current user can edit that branch.
    /// </summary>
    public bool SetBranchVersion(AfcBranchVersionDetails branchDetails)
    {
        if (branchDetails.IsEmpty)
        {
            return false;
        }

        BranchName = branchDetails.Name;
        CurrentBranchDetails = branchDetails;

        UserDefinedEditCapabilities = branchDetails.CurrentUserCanEdit
            ? EditCapabilities.AfcEditDisconnectingStates
            : EditCapabilities.AfcViewDisconnectingStates;

        return true;
    }

    /// <summary>
    /// Looks the branch up by name through the version manager and applies it with the overload
    /// above. It returns false when branches aren't supported.
    /// </summary>
    public async Task<bool> SetBranchVersion(string branchName)
    {
        if (!SupportsBranchVersions || !_versionManager.IsConnected)
        {
            return false;
        }

        var branchDetails = await _versionManager.GetBranchDetailsAsync(branchName);

        return SetBranchVersion(branchDetails);
    }

    /// <summary>
    /// Tries a connect first if needed, and gives an empty list when either the layer or the
    /// version manager is still not connected.
    /// </summary>
    public async Task<IEnumerable<string>> GetBranchVersionNames()
    {
        if (!IsConnected)
        {
            await ConnectAsync();
        }

        if (!IsConnected || _versionManager?.IsConnected != true)
        {
            return new List<string>();
        }

        return await _versionManager.GetBranchVersionNames();
    }

    public async Task<Dictionary<string, string>> GetBranchVersionProperties(InsensitiveComparisonString versionName)
    {
        if (_versionManager?.IsConnected != true)
        {
            return new Dictionary<string, string>();
        }

        return await _versionManager.GetBranchVersionProperties(versionName);
    }

    /// <summary>
    /// Gives an empty string for a blank name, a failed connect, a disconnected version manager or
    /// any exception. Otherwise it returns what the version manager returns for the new branch.
    /// </summary>
    public async Task<string> CreateBranchVersion(string name, string description, BranchVersionAccessTypeEnum accessType)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return string.Empty;
            }

            // ConnectAsync forces a fresh runtime layer here, so the version manager reflects the
            // current service state.
            if (!await ConnectAsync())
            {
                return string.Empty;
            }

            if (!_versionManager.IsConnected)
            {
                return string.Empty;
            }

            return await _versionManager.CreateBranch(name, description, accessType);
        }
        catch (Exception)
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Refuses to delete the branch that the layer is currently set to. It connects if needed, and
    /// it turns any exception into false.
    /// </summary>
    public async Task<bool> DeleteBranchVersion(InsensitiveComparisonString branchName)
    {
        try
        {
            // Can't delete the current branch.
            if (BranchName != null && branchName.Equals((string)BranchName))
            {
                return false;
            }

            if (!IsConnected)
            {
                await ConnectAsync();
            }

            if (!IsConnected)
            {
                return false;
            }

            if (!_versionManager.IsConnected)
            {
                return false;
            }

            return await _versionManager.DeleteBranch(branchName);
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Requests may return one of three JsonValue types, String, Number, Null. Everything is intrinsically typed as a string.
    /// Convert the value base on the corresponding field (that is expected) from the layer.
    /// </summary>
    private static IConvertible CoerceJTokenValue(JToken jToken, FieldType fieldType)
    {
        // Null and JSON-null tokens give null for every field type.
        if (jToken == null)
        {
            return null;
        }

        switch (jToken.Type)
        {
            case JTokenType.None:
            case JTokenType.Null:
            case JTokenType.Undefined:
                return null;
        }

        try
        {
            switch (fieldType)
            {
                case FieldType.Text:
                case FieldType.GUID:
                    return jToken.ToString();
                case FieldType.Short:
                    return jToken.Value<short>();
                case FieldType.Integer:
                    return jToken.Value<int>();
                case FieldType.Float:
                    return jToken.Value<float>();
                case FieldType.Double:
                    return jToken.Value<double>();
                // Dates arrive as epoch milliseconds in UTC. For example, 0 gives 1970-01-01 00:00
                // UTC and 1000 gives one second later.
                case FieldType.DateTime:
                    var epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                    return epoch.AddMilliseconds(jToken.Value<long>());
                // Field types not listed above give null rather than a raw token.
                default:
                    return null;
            }
        }
        catch (InvalidCastException)
        {
            // A token that can't be cast to the field's type gives null instead of failing the
            // whole attribute read.
            return null;
        }
    }

    /// <summary>
    /// Null when no transformation is registered between the source and map spatial references.
    /// </summary>
    public AfcDatumTransformation FindMatchingDatumTransformation(AfcMap map)
    {
        return map.DatumTransformationCollection.Lookup(SourceSpatialReference, map.SpatialReference);
    }

    private SpatialReference GetSourceSpatialReference(FeatureServiceLayerProperties layerProperties)
    {
        // Get the source spatial reference from service properties
        // since the runtime layer doesn't expose it.
        if (layerProperties.SourceSpatialReference?.Wkid is int sourceWkid && SpatialReference.IsValidWkid(sourceWkid))
        {
            // A valid WKID is preferred over WKT.
            return SpatialReference.Create(sourceWkid);
        }

        string sourceWkt = layerProperties.SourceSpatialReference?.Wkt;
        if (!string.IsNullOrWhiteSpace(sourceWkt) && SpatialReference.IsValidWkt(sourceWkt))
        {
            return SpatialReference.Create(sourceWkt);
        }

        // Falls back to the runtime layer's spatial reference, which is null when no runtime layer
        // exists.
        return RuntimeLayer?.SpatialReference;
    }

    /// <summary>
    /// The web layer's schema is fixed by the service, matching the no-op field and subtype
    /// methods; feature edits depend only on IsLocked.
    /// </summary>
    bool IFeatureSchema.Editable => false;

    bool IFeatureSchema.SupportsFeatureEdits => !IsLocked;

    /// <summary>
    /// Needs both a subtype field and at least one built sublayer.
    /// </summary>
    bool IFeatureSchema.HasSubtypes => SubtypeField != null && _subtypes.Count > 0;

    bool ISubtypeSchema.Editable => false;

    IAfcField ISubtypeSchema.SubtypeField => SubtypeField;
}
