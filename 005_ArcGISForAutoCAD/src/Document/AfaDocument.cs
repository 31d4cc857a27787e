/*
 * Ties an AutoCAD drawing to the ArcGIS map model, and keeps the map's feature layers, domains,
 * templates and datum transformations stored in the drawing's named objects dictionary. The
 * constructor registers the document and hooks its save, close, view and activation events. It
 * then reads the stored settings back inside locked, undo-free transactions. Before each save, the
 * in-memory map is written back to the "ESRI_*" dictionaries and the web layers' CAD layers are
 * hidden; after the save, those symbol layers are repaired. View changes are queued per viewport
 * and drained by a 250 ms timer, which redraws web image layers on the captured dispatcher. Web
 * feature and image layers are added through async connect, count and draw steps that report to
 * the command line.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using ArcGISForAutoCAD.App;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForAutoCAD.Domain;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.DocumentFeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.RelateText;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Maps;
using ArcGISForAutoCAD.ProjectArea;
using ArcGISForAutoCAD.Services;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Domains;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Map;
using ArcGISForCad.Messaging;
using ArcGISForCad.Portal;
using ArcGISForCad.UI.Common.Progress;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Customization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.Civil.ApplicationServices;
using System;
using System.Threading;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Rest;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System.IO;
using System.Timers;
using RectangleF = System.Drawing.RectangleF;
using Timer = System.Timers.Timer;
using Exception = System.Exception;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Condition = ArcGISForCad.Common.FeatureLayer.Condition.Condition;

namespace ArcGISForAutoCAD.Document
{
    using Document = Autodesk.AutoCAD.ApplicationServices.Document;

    /// <summary>
    /// Application domain specific document behaviours.
    /// </summary>
    internal sealed class AfaDocument : AfcDocument
    {
        /// <summary>
        /// Process-wide switch read by SaveCurrentNamedDrawing; while it is true, that method
        /// returns without writing the file.
        /// </summary>
        internal static bool DisableSave = false;
        /// <summary>
        /// Highest stored document version this session accepts; IsRecognizedDocVersion compares
        /// each drawing's stored version against it.
        /// </summary>
        internal static double CurrentSessionDocVersion = 1.0;

        /// <summary>
        /// Moves the accepted version up or down by one for all documents at once. For example,
        /// from 1.0 one increment gives 2.0, and a drawing stored as 2.0 then counts as recognized.
        /// </summary>
        public static void SetDebugDocVersion(bool increment)
        {
            if (increment)
                CurrentSessionDocVersion++;
            else
                CurrentSessionDocVersion--;
        }
        /// <summary>
        /// Characters that FixSubtypeNames replaces with '_' so a subtype name can serve as a
        /// dictionary key; for example "Main/Old" becomes "Main_Old".
        /// </summary>
        internal static readonly char[] InvalidDictionaryCharacters = { '|', '*', '\\', '\'', '/', '*', '=', '"', ';', ':', '<', '>', ',', '?', '`' };

        /// <summary>
        /// Transient images drawn per map layer and view. DrawGeoImage replaces the entries,
        /// RemoveMapLayer and SetMapLayerVisibility drop them, and ExtractTransient and
        /// GetTransientPosition read them.
        /// </summary>
        private readonly TransientMapLayerCollection _drawnMapLayers = new TransientMapLayerCollection();
        /// <summary>
        /// Shared across every AfaDocument and post-incremented in the constructor, so documents
        /// get ids 0, 1, 2 in creation order.
        /// </summary>
        private static long _documentIdSeed;
        /// <summary>
        /// Total feature count across the web feature layers being added; above this,
        /// AddWebFeatureLayers asks the user before going on.
        /// </summary>
        private const int FeatureCountWarningThreshold = 15000;
        private AfaTrackingLayerManager _afaTrackingLayerManager;
        /// <summary>
        /// Gates DrawGeoImage and MapTimerElapsed. It is set by activation of this drawing and
        /// cleared by deactivation and by MapTimerStop, so queued or late images are not drawn
        /// while another drawing is in front.
        /// </summary>
        private bool _documentIsActive;
        private Timer _mapTimer;
        private int _mapTimerInterval;
        private readonly double _thisDocVersion;
        /// <summary>
        /// Latest view per viewport id waiting to be drawn. DrawViewport writes it and
        /// MapTimerElapsed drains it, both under a lock on this dictionary because the timer fires
        /// on a different thread.
        /// </summary>
        private Dictionary<int, DispatchViewSettings> _pendingViewSettings;

        /// <summary>
        /// Linetype id resolved by LoadFeatureLayers after the stored layers are read; it stays
        /// unset if that load throws earlier.
        /// </summary>
        internal ObjectId DashedLineStyle;
        /// <summary>
        /// Objects collected for the related-text reactors started at the end of the constructor;
        /// both sets are created empty just before the reactors start.
        /// </summary>
        internal HashSet<ObjectId> RelatedTextAppendedObjects;
        internal HashSet<ObjectId> RelatedTextModifiedObjects;
        /// <summary>
        /// Location markers drawn in the document. A non-empty list stops the automatic zoom that
        /// AddWebFeatureLayers and AddWebImageLayer apply to a blank drawing.
        /// </summary>
        internal List<Drawable> LocationMarkers = new List<Drawable>();

        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="acDocument">The AutoCAD MDI Document for this document.</param>
        public AfaDocument(Document acDocument)
        {
            // Without a session the constructor leaves at once: no id, no event hooks, no timer
            // and no registration with DocumentManager, and AcadDocument stays null.
            if (Active.Session == null)
                return;

            // Required
            Id = _documentIdSeed++;
            // The instance is stored in the AutoCAD document's user data under this key so it can
            // be found from the Document. Dictionary Add throws if the key is already present on
            // that document.
            acDocument.UserData.Add("ESRI_DocData", this);

            // Document events
            acDocument.BeginDocumentClose += Doc_Closing;
            // The save hooks bracket every save. BeginSave writes the map state into the drawing
            // and hides web layers, and SaveComplete repairs the symbol layers afterwards.
            acDocument.Database.BeginSave += Database_BeginSave;
            acDocument.Database.SaveComplete += Database_SaveComplete;
            // Set only after the event hooks are in place, and before MapTimerStart, which
            // subscribes to AcadDocument.ViewChanged.
            AcadDocument = acDocument;

            // Started before any layer loads, so view changes during loading are already queued.
            MapTimerStart();

            // Reads the version stored in the drawing; the constructor only warns when it is newer
            // than CurrentSessionDocVersion and still goes on loading.
            _thisDocVersion = DocumentDto.ReadDocumentVersion(this);
            if (!IsRecognizedDocVersion())
                CommandLineMessageService.WriteMessage(Strings.Document_VersionWarningShort);
            
            // Retrieve saved document data from database, to supplement defaults
            DocumentDto.SetupMap(this);

            // Load order matters. SetupMap fills the map first, and LoadFeatureLayers then reads
            // domains before the layers that refer to them. Each load runs in its own locked
            // transaction with undo recording turned off.
            LoadDatumTransformations();
            LoadFeatureLayers();
            LoadFeatureLayerPropertyTemplates();
            UpdateNumberFormatInfo();

            // Registration and making this the session's current document happen only after
            // loading, so other code that looks the document up sees it fully populated.
            DocumentManager.AddDocument(acDocument, this);

            AfcSession.CurrentSession.CurrentDocument = this;

            RelatedTextModifiedObjects = new HashSet<ObjectId>();
            RelatedTextAppendedObjects = new HashSet<ObjectId>();
            RelatedTextReactorsStarted = false;
            // The sets above and the started flag are reset first so the reactors begin from an
            // empty state.
            RelatedText.StartRelatedTextReactors(this);

            // Queues the map initialisation command on the AutoCAD document instead of running it
            // inside the constructor.
            AcadDocument?.SendCommand("esri_InitMap", true, true);
        }

        #endregion

        #region Methods (General)

        /// <summary>
        /// True when the stored version is at most the session version; for example, stored 1.0
        /// against session 1.0 passes, stored 1.5 against 1.0 does not.
        /// </summary>
        internal bool IsRecognizedDocVersion()
        {
            return _thisDocVersion <= CurrentSessionDocVersion;
        }

        public Document AcadDocument { get; }

        /// <summary>
        /// Looked up from the database on every access rather than cached.
        /// </summary>
        public CivilDocument CivilDocument => CivilDocument.GetCivilDocument(AcadDocument.Database);

        /// <summary>
        /// Drawing name without folder or extension; for example "C:\Work\Site.dwg" gives "Site".
        /// Any exception while building the name gives null.
        /// </summary>
        public string GetAcadDocumentName()
        {
            try
            {
                var fullName = AcadDocument.Name;
                var ext = Path.GetExtension(fullName)?.ToLower();
                return Path.GetFileName(fullName)?.Replace(ext, string.Empty);
            }
            catch 
            {
                return null; 
            }
        }

        public bool IsProjectAreaVisible { get; set; } = true;

        /// <summary>
        /// Created lazily on first use and then kept for the life of the document.
        /// </summary>
        public AfaTrackingLayerManager AfaTrackingLayerManager => _afaTrackingLayerManager ??= new AfaTrackingLayerManager(this);

        /// <summary>
        /// Reads the CVPORT system variable, which AutoCAD returns boxed as a short; 0 is used when
        /// it comes back null.
        /// </summary>
        internal static int CurrentViewportNumber()
        {
            var cvport = AcadApp.GetSystemVariable("CVPORT");
            if (cvport != null)
            {
                return (short)cvport;
            }
            return 0;
        }

        /// <summary>
        /// Builds a DocumentViewDto for the active viewport from the editor's current view. It can
        /// be null, because GetDocumentViewSettings returns null on any error, and callers check
        /// for that.
        /// </summary>
        public DocumentViewDto CurrentViewportDto
        {
            get
            {
                using (var view = AcadDocument.Editor.GetCurrentView())
                {
                    var viewportNumber = CurrentViewportNumber();
                    return GetDocumentViewSettings(view, viewportNumber);
                }
            }
        }

        /// <summary>
        /// Counts every entity in model space, including ones the extension itself drew, under a
        /// document lock and a read-only transaction. Zero entities gives true, which allows the
        /// first-layer zoom.
        /// </summary>
        internal bool DocumentIsEmpty
        {
            get
            {
                int count;
                using (AcadDocument.LockDocument())
                {
                    using (var transaction = AcadDocument.Database.TransactionManager.StartTransaction())
                    {
                        var modelSpace = (BlockTableRecord)transaction.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(AcadDocument.Database), OpenMode.ForRead);
                        count = modelSpace.Cast<ObjectId>().Count();
                        transaction.Commit();
                    }
                }
                return count == 0;
            }
        }

        internal TransientProjectArea DrawnProjectArea { get; set; }

        /// <summary>
        /// The setter ignores any value equal to the current one, any value outside 1 to 5000 ms,
        /// and any call made before the timer exists. For example, 500 stops the timer, sets the
        /// interval and restarts it.
        /// </summary>
        internal int MapTimerInterval
        {
            get => _mapTimerInterval;
            set
            {
                if (_mapTimerInterval == value)
                    return;
                if (_mapTimer == null)
                    return;
                if (value < 1)
                    return;
                if (value > 5000)
                    return;

                _mapTimerInterval = value;
                _mapTimer.Stop();
                _mapTimer.Interval = _mapTimerInterval;
                _mapTimer.Start();
            }
        }

        internal bool RelatedTextReactorsStarted { get; set; }

        /// <summary>
        /// One DocumentViewDto per non-erased viewport table record. UpdateViewportTable runs first
        /// so the table reflects the current on-screen views. Any exception yields an empty list,
        /// so callers draw nothing instead of failing.
        /// </summary>
        private IEnumerable<DocumentViewDto> ViewportSettings
        {
            get
            {
                try
                {
                    using (AcadDocument.LockDocument())
                    {
                        AcadDocument.UpdateViewportTable();
                        var database = AcadDocument.Database;
                        var result = new List<DocumentViewDto>();
                        using (var transaction = database.TransactionManager.StartTransaction())
                        {
                            var viewPortTable = transaction.GetObject(database.ViewportTableId, OpenMode.ForRead) as SymbolTable;
                            if (viewPortTable != null)
                            {
                                foreach (var id in viewPortTable)
                                {
                                    if (id.IsErased)
                                        continue;
                                    using (var viewPort = transaction.GetObject(id, OpenMode.ForRead) as ViewportTableRecord)
                                    {
                                        if (viewPort == null)
                                            continue;
                                        // Viewports whose settings could not be computed add null
                                        // to the list. RedrawLayers and AddWebImageLayer skip
                                        // those entries; DrawAll and RedrawLayer pass them on.
                                        var setting = GetDocumentViewSettings(viewPort, viewPort.Number);
                                        result.Add(setting);
                                    }
                                }
                            }
                            transaction.Commit();
                            return result;
                        }
                    }
                }
                catch
                {
                    return new List<DocumentViewDto>();
                }
            }
        }

        // Document FeatureLayer methods:

        public bool AddDocumentFeatureLayer(BlockTableRecord blockRecord, Transaction transaction)
        {
            // Creates a point feature layer from a block definition. It refuses xref, overlay,
            // anonymous and layout blocks, blocks with no references, and the extension's own
            // "ESRI_" blocks.
            if (blockRecord == null || transaction == null)
                return false;
            if (blockRecord.IsFromExternalReference || blockRecord.IsAnonymous || blockRecord.IsFromOverlayReference || blockRecord.IsLayout ||
                blockRecord.Name.StartsWith("*", StringComparison.Ordinal))
            {
                return false;
            }
            if (blockRecord.GetBlockReferenceIds(true, true).Count == 0)
                return false;

            if (blockRecord.Name.StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase))
                return false;


            // DXF group 2 is the block name, 0 is the entity type and 410 is the layout. Together
            // they match inserts of this block in model space; the name is escaped so wildcard
            // characters in it match literally.
            var filterExpression = ConditionFactory.MergeConditions<AndCondition>(
                new Condition("2", AfaConditionService.EscapeAutoCadWildCardCharacters(blockRecord.Name)),
                new Condition("0", "INSERT"),
                new Condition("410", "Model"));
            
            // The merged condition is wrapped in explicit "<and"/"and>" operators to form the
            // selection filter. The layer is created only if at least one matching insert exists.
            var selectionFilter = new SelectionFilter(new ResultBuffer()
                .AddRange(new TypedValue((int)DxfCode.Operator, "<and"))
                .AddRange(filterExpression.ToResultBuffer())
                .AddRange(new TypedValue((int)DxfCode.Operator, "and>"))
                .AsArray());
            var anyEntities = AcadDocument.Editor.GetIds(selectionFilter, GeometryType.Point).Any();
            if (!anyEntities)
                return false;

            var features = new DocumentFeatureLayerDto
            {
                Handle = Map.GenerateUniqueFeatureLayerName(new InsensitiveComparisonString(blockRecord.Name)),
                GeometryType = GeometryType.Point,
                FilterExpression = filterExpression,
                AssignedSymbolDescriptor = blockRecord.Name,
            };

            // Each distinct non-constant attribute definition becomes an editable 255-character
            // string field. The tag is the field name and the definition's text is the default
            // value; a repeated tag keeps only its first definition.
            foreach (var objectId in blockRecord)
            {
                if(objectId.ObjectClass != RXObject.GetClass(typeof(AttributeDefinition)))
                    continue;
                var attributeDefinition = transaction.GetObject(objectId, OpenMode.ForRead) as AttributeDefinition;
                if (attributeDefinition == null || attributeDefinition.Constant)
                    continue;
                if (features.Fields.Any(f => f.FieldName == attributeDefinition.Tag))
                    continue;
                features.Fields.Add(new AfcFieldDto
                {
                    FieldName = attributeDefinition.Tag,
                    ReadOnly = false,
                    FieldType = FieldType.String,
                    FieldLength = 255,
                    DefaultValue = attributeDefinition.TextString
                });
            }
            
            var layer = AfaDocumentFeatureLayer.Create(features);
            return AddDocumentFeatureLayer(layer);
        }

        // a.k.a. onEvent docNewFeatureDefinition
        public bool AddDocumentFeatureLayer(string name, GeometryType geometryType, bool checkForEntities = true)
        {
            // Passes an empty feature layer name, so the next overload derives it from the CAD
            // layer name and the geometry type.
            if (string.IsNullOrWhiteSpace(name))
                return false;
            return AddDocumentFeatureLayer(name, "", geometryType, checkForEntities);
        }

        // a.k.a. caImportFc (mostly)
        public bool AddDocumentFeatureLayer(string acadLayerName, string featureLayerName, GeometryType geometryType, bool checkForEntities = true)
        {
            if (string.IsNullOrWhiteSpace(acadLayerName))
                return false;

            // For example, CAD layer "Roads" with Polyline gives "Roads_Polyline";
            // Map.GenerateUniqueFeatureLayerName then makes it unique among existing layers.
            if (string.IsNullOrWhiteSpace(featureLayerName))
                featureLayerName = $"{acadLayerName}_{geometryType}";

            // DXF group 8 is the layer name, escaped so characters such as '*' in a real layer
            // name are not read as wildcards.
            var filterExpression = ConditionFactory.MergeConditions<AndCondition>(
                new Condition("8", AfaConditionService.EscapeAutoCadWildCardCharacters(acadLayerName)));
            if (checkForEntities)
            {
                // The entity check adds the model space flag, but the similarity check below uses
                // the bare layer filter, so a layer is refused when an existing layer of the same
                // geometry matches regardless of space.
                var selectionFilter = new SelectionFilter(filterExpression.ToResultBuffer().AddRange(FeatureLayerUtils.ModelSpaceFlag).AsArray());
                var anyEntities = AcadDocument.Editor.GetIds(selectionFilter, geometryType).Any();
                if (!anyEntities)
                    return false;
            }
            var selectionFilter2 = new SelectionFilter(filterExpression.ToResultBuffer()?.AsArray());
            if (HasSimilarDocumentFeatureLayer(geometryType, selectionFilter2))
                return false;

            var features = new DocumentFeatureLayerDto
            {
                Handle = Map.GenerateUniqueFeatureLayerName(new InsensitiveComparisonString(featureLayerName)),
                GeometryType = geometryType,
                FilterExpression = filterExpression
            };
            var layer = AfaDocumentFeatureLayer.Create(features);
            return AddDocumentFeatureLayer(layer);
        }

        // a.k.a. onEvent docNewFeatureDefinition
        public bool AddDocumentFeatureLayer(AfcDocumentFeatureLayer layer)
        {
            // Only a layer the base class actually added marks the drawing as modified, so a
            // refused add leaves the drawing unchanged.
            var added = base.AddDocumentFeatureLayer(layer);
            if (added)
                MarkAsModified();
            return added;
        }

        public bool AddDocumentFeatureLayers(IEnumerable<AfcDocumentFeatureLayer> layers)
        {
            // The result starts from true and is combined with &, so it is true only when every
            // layer is added. The non-short-circuit & makes sure each call runs.
            return layers.Aggregate(true, (current, lyr) => current & AddDocumentFeatureLayer(lyr));
        }

        /// <summary>
        /// Adds the three catch-all layers only when a layer of that name is missing, so calling
        /// this again does not duplicate them. Any failure is only logged.
        /// </summary>
        internal void AddDefaultFeatureLayers()
        {
            try
            {

                if (!ContainsFeatureLayer("All_Points"))
                {
                    var all_points = new DocumentFeatureLayerDto
                    {
                        Handle = "All_Points",
                        GeometryType = GeometryType.Point,
                        FilterExpression = new AndCondition(new LayerCondition("*"))
                    };
                    var pointLayer = AfaDocumentFeatureLayer.Create(all_points);
                    AddDocumentFeatureLayer(pointLayer);
                }

                if (!ContainsFeatureLayer("All_Lines"))
                {

                    // DXF-style filter pairs: group -4 items are the operators and group 0 items
                    // are entity types. Nested OR, AND and NOT groups combine LINE, ARC, MLINE and
                    // SPLINE tests with flag tests.
                    var typedValues = new[]
                    {
                        new TypedValue((int)DxfCode.Operator, "<OR"),
                        new TypedValue((int)DxfCode.Operator, "<AND"),
                        new TypedValue((int)DxfCode.Int16, "0"),
                        new TypedValue((int)DxfCode.Operator, "<NOT"),
                        new TypedValue((int)DxfCode.Start, "MLINE"),
                        new TypedValue((int)DxfCode.Operator, "NOT>"),
                        new TypedValue((int)DxfCode.Operator, "AND>"),
                        new TypedValue((int)DxfCode.Start, "LINE"),
                        new TypedValue((int)DxfCode.Start, "ARC"),
                        new TypedValue((int)DxfCode.Operator, "<AND"),
                        new TypedValue((int)DxfCode.Start, "MLINE"),
                        new TypedValue((int)DxfCode.Operator, "="),
                        new TypedValue(71, 1),
                        new TypedValue((int)DxfCode.Operator, "AND>"),
                        new TypedValue((int)DxfCode.Operator, "<AND"),
                        new TypedValue((int)DxfCode.Start, "SPLINE"),
                        new TypedValue((int)DxfCode.Operator, "<NOT"),
                        new TypedValue((int)DxfCode.Operator, "<AND"),
                        new TypedValue((int)DxfCode.Start, "SpLINE"),
                        new TypedValue((int)DxfCode.Operator, "&"),
                        new TypedValue((int)DxfCode.Int16, "1"),
                        new TypedValue((int)DxfCode.Operator, "AND>"),
                        new TypedValue((int)DxfCode.Operator, "NOT>"),
                        new TypedValue((int)DxfCode.Operator, "AND>"),
                        new TypedValue((int)DxfCode.Operator, "OR>")
                    };
                    // Each pair becomes a Condition keyed by its group code as text, with the
                    // value as text and the operator markers kept in sequence, so the order above
                    // must not change.
                    var filterExpression = new AndCondition();
                    foreach (var typedValue in typedValues)
                    {
                        filterExpression.AddCondition(new Condition($"{typedValue.TypeCode}", typedValue.Value.ToString()));
                    }

                    var all_lines = new DocumentFeatureLayerDto
                    {
                        Handle = "All_Lines",
                        GeometryType = GeometryType.Polyline,
                        FilterExpression = filterExpression
                    };
                    var lineLayer = AfaDocumentFeatureLayer.Create(all_lines);
                    AddDocumentFeatureLayer(lineLayer);
                }

                if (!ContainsFeatureLayer("All_Polygons"))
                {

                    var all_polygons = new DocumentFeatureLayerDto
                    {
                        Handle = "All_Polygons",
                        GeometryType = GeometryType.Polygon,
                        FilterExpression = new AndCondition(new LayerCondition("*"))
                    };
                    var polyLayer = AfaDocumentFeatureLayer.Create(all_polygons);
                    AddDocumentFeatureLayer(polyLayer);
                }
            }
            catch (Exception ex)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(ex);
            }

        }

        /// <summary>
        /// Writes a single feature layer into its dictionary: document layers go under
        /// "ESRI_FEATURES" and web layers under "ESRI_WEBFEATURELAYERS". Any exception is logged
        /// and gives false.
        /// </summary>
        public bool CommitFeatureLayer(AfcFeatureLayer featureLayer, Database database, Transaction transaction)
        {
            var documentLayer = featureLayer as AfcDocumentFeatureLayer;
            var portalLayer = featureLayer as AfcWebFeatureLayer;
            try
            {
                var namedObjectsDictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
                if (documentLayer != null)
                {
                    var featureLayerDictionary = namedObjectsDictionary.CreateDBDictionary("ESRI_FEATURES", transaction, false);
                    documentLayer.WriteToDbDictionary(this, featureLayerDictionary, transaction);
                    return true;
                }
                if (portalLayer != null)
                {
                    var webFeatureLayersDictionary = namedObjectsDictionary.CreateDBDictionary("ESRI_WEBFEATURELAYERS", transaction, false);
                    portalLayer.WriteToDbDictionary(this, webFeatureLayersDictionary, transaction);
                }
            }
            catch (Exception e)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(e);
                return false;
            }

            return false;
        }

        /// <summary>
        /// Builds the choices offered when editing layer filter conditions. Each DXF group code (8
        /// layer, 62 color, 2 block, 6 linetype, 370 lineweight) is paired with suggested values.
        /// </summary>
        public ConditionDto CreateCompositeConditionSettings(Transaction transaction)
        {
            var database = AcadDocument.Database;
            // a.k.a. InitCompCondition
            var layerOptions = Enumerable.Repeat("*", 1)
                .Concat(database.Layers(transaction, OpenMode.ForRead)
                    .Select(record => AfaConditionService.EscapeAutoCadWildCardCharacters(record.Name)).OrderBy(s => s)
                    .Where(name => !name.StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase)))
                .ToDictionary(x => x, x => (IConvertible)x);
            var layerValue = new ConditionValueDto
            {
                SuggestedValues = layerOptions,
                CanCustomize = true,
                AllowMultiple = true
            };
            var layerKey = new ConditionKeyDto
            {
                Code = (short)8,
                DisplayName = "Layer",
                ValueTypeCode = TypeCode.String,
            };

            var lineTypeOptions = database.GetLineTypeTableRecords(transaction)
                .Select(record => AfaConditionService.EscapeAutoCadWildCardCharacters(record.Name))
                .ToDictionary(x => x, x => (IConvertible)x);
            var lineTypeValue = new ConditionValueDto
            {
                SuggestedValues = lineTypeOptions,
                CanCustomize = true,
                AllowMultiple = true
            };
            var lineTypeKey = new ConditionKeyDto
            {
                Code = (short)6,
                DisplayName = "LineType",
                ValueTypeCode = TypeCode.String,
            };

            var blockOptions = database.GetBlockNames().Select(AfaConditionService.EscapeAutoCadWildCardCharacters).ToDictionary(x => x, x => (IConvertible)x);
            var blockValue = new ConditionValueDto
            {
                SuggestedValues = blockOptions,
                CanCustomize = true,
                AllowMultiple = true
            };
            var blockKey = new ConditionKeyDto
            {
                Code = (short)2,
                DisplayName = "Block",
                ValueTypeCode = TypeCode.String,
            };
            // Display text in millimetres mapped to AutoCAD lineweight values in hundredths of a
            // millimetre, for example "0.25" to 25. The negative entries are the ByLayer, ByBlock
            // and Default settings. Only one value may be chosen and custom entries are not
            // allowed.
            var lineWeightValue = new ConditionValueDto
            {
                SuggestedValues = new Dictionary<string, IConvertible>
                {
                    {"ByLayer", -1},
                    {"ByBlock", -2},
                    {"Default", -3},
                    {"0.00", 0d },
                    {"0.05", 5d },
                    {"0.09", 9d },
                    {"0.13", 13d },
                    {"0.15", 15d },
                    {"0.18", 18d },
                    {"0.20", 20d },
                    {"0.25", 25d },
                    {"0.30", 30d },
                    {"0.35", 35d },
                    {"0.40", 40d },
                    {"0.50", 50d },
                    {"0.53", 53d },
                    {"0.60", 60d },
                    {"0.70", 70d },
                    {"0.80", 80d },
                    {"0.90", 90d },
                    {"1.00", 100d },
                    {"1.06", 106d },
                    {"1.20", 120d },
                    {"1.40", 140d },
                    {"1.58", 158d },
                    {"2.00", 200d },
                    {"2.11", 211d },
                },
                AllowMultiple = false,
                CanCustomize = false
            };
            var lineWeightKey = new ConditionKeyDto
            {
                Code = (short)370,
                DisplayName = "LineWeight",
                ValueTypeCode = TypeCode.Int16,
            };

            // ACI indexes, where 256 is ByLayer, 0 is ByBlock and 1 to 7 are the standard colors.
            // Each shown name is the color's display name with its first letter upper-cased.
            var colorOptions = new List<short>
            {
                256, 0, 1, 2, 3, 4, 5, 6, 7
            };
            var colorValue = new ConditionValueDto
            {
                SuggestedValues = colorOptions.ToDictionary(
                    i =>
                    {
                        var chars = Autodesk.AutoCAD.Colors.Color.FromColorIndex(ColorMethod.ByAci, i).ColorNameForDisplay.ToCharArray();
                        chars[0] = char.ToUpperInvariant(chars[0]);
                        return new string(chars);
                    },
                    i => (IConvertible)i),
                CanCustomize = true,
                AllowMultiple = false
            };

            // An extra entry whose key and value are both the localized select-color text, so
            // choosing it can be recognized when the condition is edited.
            colorValue.SuggestedValues.Add(Strings.ColorPicker_SelectColor, Strings.ColorPicker_SelectColor);

            var colorKey = new ConditionKeyDto
            {
                Code = (short)62,
                DisplayName = "Color",
                ValueTypeCode = TypeCode.Int32,
                IsEditable = false
            };

            var coreConditionSettings = new Dictionary<ConditionKeyDto, ConditionValueDto>
            {
                { layerKey, layerValue },
                { colorKey, colorValue },
                { blockKey, blockValue },
                { lineTypeKey, lineTypeValue },
                { lineWeightKey, lineWeightValue },
            };
            // The shared condition and color services travel with the settings so editors can
            // escape values and pick colors.
            return new ConditionDto
            {
                CoreSettings = coreConditionSettings,
                ConditionService = AfaConditionService.Instance,
                ColorService = AfaColorActionService.Instance
            };
        }
        
        // a.k.a. blowWindowsCloseHook
        public void Doc_Closing(object sender, EventArgs e)
        {
            // The timer stops and view and activation events are unhooked before the null check,
            // so no redraw can start while the drawing closes.
            MapTimerStop();
            if (AcadDocument == null)
                return;
            AcadDocument.Database.BeginSave -= Database_BeginSave;
            AcadDocument.Database.SaveComplete -= Database_SaveComplete;
            RelatedText.StopRelatedTextReactors(this);
        }

        /// <summary>
        /// Draws every map layer for every viewport, one viewport at a time, awaiting each draw.
        /// ignoreDynamic is copied onto each viewport's settings, and the screen is refreshed once
        /// at the end.
        /// </summary>
        public async Task DrawAll(bool ignoreDynamic)
        {
            if (NetworkMonitor.Disconnected())
                return;

            var viewportSettings = new List<DocumentViewDto>(ViewportSettings);
            foreach (var viewport in viewportSettings)
            {
                viewport.IgnoreDynamic = ignoreDynamic;
                await Map.DrawMapLayers(viewport, DrawGeoImage);
            }
            Active.ScreenUpdate();
        }

        public bool ExtractTransient(AfcWebImageLayer mapLayer, int viewId, string fileName)
        {
            // Delegates to the drawn-image store by layer id and view id; the result is whatever
            // that store reports.
            return _drawnMapLayers.ExtractTransient(mapLayer.LayerId, viewId, fileName);
        }

        /// <summary>
        /// Turns a web feature layer into a plain document layer. Its tracked CAD layers are
        /// downgraded, its filter is pointed at them, and an editable copy replaces the original in
        /// the map.
        /// </summary>
        public void ExtractWebFeatureLayer(AfcWebFeatureLayer layer, Transaction transaction)
        {
            if (layer == null)
                return;
            var downgrade = AfaTrackingLayerManager.GetTrackingLayer(layer).DowngradeLayer(transaction);
            // The main layer's name comes first, then each subtype's, joined by commas; for
            // example "Parcels,Parcels_A,Parcels_B" as a single layer condition.
            var downgrades = AfaConditionService.EscapeAutoCadWildCardCharacters(downgrade);

            foreach (var symbol in layer.Subtypes.Values)
            {
                var otherDowngrade = AfaTrackingLayerManager.GetTrackingLayer(symbol).DowngradeLayer(transaction);
                downgrades += $",{AfaConditionService.EscapeAutoCadWildCardCharacters(otherDowngrade)}";
            }

            // Set on the original before DeepClone so the copy inherits the new filter.
            layer.FilterExpression = new AndCondition()
                .AddCondition(new LayerCondition(downgrades));
            var copyLayer = layer.DeepClone();
            copyLayer.DomainCollection = DomainCollection;
            copyLayer.SymbolLayerName = downgrade;
            copyLayer.Fields.ForEach(f => f.Editable = true);
            copyLayer.Subtypes.ForEach(st => st.Fields.ForEach(f => f.Editable = true));

            copyLayer.Fields.ForEach(f => f.ReadOnly = false);
            copyLayer.Subtypes.ForEach(st => st.Fields.ForEach(f => f.ReadOnly = false));
            
            // remove the default edit/reporting fields
            foreach (var reportingField in AfcWebFeatureLayer.DefaultEditFields)
            {
                // Removes the server-managed edit and reporting fields from the copy; a field that
                // is not present makes Find return null and Remove does nothing.
                var field = copyLayer.Fields.Find(x => Equals(x.FieldName, reportingField.FieldName));
                copyLayer.Fields.Remove(field);
            }

            // The web layer is deleted before the document copy is added, so the copy's name does
            // not collide with it.
            DeleteWebFeatureLayer(layer);
            var documentLayer = new AfaDocumentFeatureLayer(copyLayer);
            AddDocumentFeatureLayer(documentLayer);
        }

        /// <summary>
        /// Collects entity ids for the given features in one locked read transaction. Each feature
        /// must be an AfaCadFeature; any other type makes the cast throw.
        /// </summary>
        internal IReadOnlyList<ObjectId> GetEntityIds(IEnumerable<CadFeature> features)
        {
            var result = new List<ObjectId>();

            using (AcadDocument.LockDocument())
            {
                using (var transaction = AcadDocument.TransactionManager.StartTransaction())
                {
                    foreach (var feature in features)
                    {
                        result.AddRange(((AfaCadFeature)feature).GetEntityIds(transaction));
                    }

                    transaction.Commit();
                }
            }

            return result;
        }

        public Point3d? GetTransientPosition(AfcWebImageLayer mapLayer, int viewId, out double geogHeight, out double geogWidth)
        {
            geogHeight = geogWidth = 0;
            // Both out values stay 0 and the result is null when no image has been drawn yet.
            return _drawnMapLayers.Count == 0 ? null : _drawnMapLayers.GetTransientPosition(mapLayer.LayerId, viewId, out geogHeight, out geogWidth);
        }

        public async Task<MapIdentifyResults> IdentifyLayer(AfcMapImageLayer afcLayer, Point3d pickPoint)
        {
            // Without a layer or a network connection this returns null instead of querying the
            // service.
            if (afcLayer == null || NetworkMonitor.Disconnected())
                return null;

            var pickPointArray = new[] { pickPoint.X, pickPoint.Y };
            // Uses the current viewport's view and the map's spatial parameters so the service can
            // relate the pick point to the displayed image.
            var identifyResults = await afcLayer.Identify(pickPointArray, CurrentViewportDto, Map.SpatialParametersDto);
            return identifyResults;
        }

        public async Task<MapIdentifyResults> IdentifyLayer(AfcMapImageLayer afcLayer, BoundingBox bBox)
        {
            if (afcLayer == null)
                return null;

            var identifyResults = await afcLayer.IdentifyArea(bBox, CurrentViewportDto, Map.SpatialParametersDto);
            return identifyResults;
        }

        /// <summary>
        /// Sets the map's spatial reference from a file. A .dwg is read with ReadWktFromDrawing,
        /// and other files go to the base class. It refuses when the WKT may not change or the file
        /// is missing.
        /// </summary>
        public override bool ImportWkt(string fileName)
        {
            if (!WktCanChange)
                return false;

            if (!File.Exists(fileName))
                return false;

            // Locator results are cleared before the spatial reference changes.
            AfaLocatorService.Instance.ClearResult(this);
            var imported = false;
            var ext = Path.GetExtension(fileName)?.ToLower();
            if (ext == ".dwg")
            {
                var projection = ReadWktFromDrawing(fileName, ext);
                if (string.IsNullOrWhiteSpace(projection))
                {
                    return false;
                }
                imported = Map.SetSpatialReference(projection);
            }
            else
            {
                imported = base.ImportWkt(fileName);
            }
            if (!imported)
                return false;

            // After a successful import the project area outline is redrawn in the new reference,
            // and web image layers are redrawn through a queued command.
            if (DrawnProjectArea != null)
                DrawProjectAreaTransient();

            if (Map.HasWebImageLayers)
                AcadDocument.SendCommand("ESRI_RedrawMapLayers", true, false);

            return true;
        }

        // read:
        public void LoadDomainsFromNamedObjectDictionary(DBDictionary namedObjectDictionary, Transaction transaction)
        {
            if (namedObjectDictionary == null)
                return;

            var domainDictionary = namedObjectDictionary.Contains("ESRI_DOMAINS")
                ? transaction.GetObjectAs<DBDictionary>(namedObjectDictionary.GetAt("ESRI_DOMAINS"))
                : null;

            if (domainDictionary != null)
                LoadDomains(DomainCollection, domainDictionary, transaction);
        }

        // read:
        public void LoadDocumentFeatureLayersFromNamedObjectDictionary(DBDictionary namedObjectDictionary, Transaction transaction)
        {
            if (namedObjectDictionary == null)
                return;
            var featuresDictionary = namedObjectDictionary.Contains("ESRI_FEATURES")
                ? transaction.GetObjectAs<DBDictionary>(namedObjectDictionary.GetAt("ESRI_FEATURES"))
                : null;
            if (featuresDictionary != null)
                LoadDocumentFeatureLayers(featuresDictionary, transaction);
        }

        // read:
        public void LoadWebFeatureLayersFromNamedObjectDictionary(DBDictionary namedObjectDictionary, Transaction transaction)
        {
            if (namedObjectDictionary == null)
                return;
            var webServicesDictionary = namedObjectDictionary.Contains("ESRI_WEBFEATURELAYERS")
                ? transaction.GetObjectAs<DBDictionary>(namedObjectDictionary.GetAt("ESRI_WEBFEATURELAYERS"))
                : null;
            if (webServicesDictionary != null)
            {
                LoadWebFeatureLayers(webServicesDictionary, transaction);
                return;
            }

            var old_featureServicesDictionary = namedObjectDictionary.Contains("ESRI_FEATURESERVICES")
                ? transaction.GetObjectAs<DBDictionary>(namedObjectDictionary.GetAt("ESRI_FEATURESERVICES"))
                : null;
            if (old_featureServicesDictionary == null)
                return;

            LoadWebFeatureLayers(old_featureServicesDictionary, transaction);

            // The named objects dictionary was opened for read, so it is upgraded before the
            // legacy entry is removed; the next save writes these layers under the current key.
            namedObjectDictionary.UpgradeOpen();
            namedObjectDictionary.Remove("ESRI_FEATURESERVICES");
        }

        public void LoadFeatureLayerPropertyTemplateCollectionFromNamedObjectDictionary(DBDictionary namedObjectDictionary, Transaction transaction)
        {
            if (namedObjectDictionary == null)
                return;

            var featureLayerPropertyTemplatesDictionary = namedObjectDictionary.Contains("ESRI_FEATURELAYERPROPERTYTEMPLATES")
                ? transaction.GetObjectAs<DBDictionary>(namedObjectDictionary.GetAt("ESRI_FEATURELAYERPROPERTYTEMPLATES"))
                : null;

            if (featureLayerPropertyTemplatesDictionary == null)
                return;

            LoadFeatureLayerPropertyTemplates(featureLayerPropertyTemplatesDictionary, transaction);
        }


        /// <summary>
        /// Domains are loaded first because document and web layer records are read against
        /// DomainCollection.
        /// </summary>
        public void LoadFeatureLayersFromNamedObjectDictionary(DBDictionary namedObjectDictionary, Transaction transaction)
        {
            if (namedObjectDictionary == null)
                return;
            LoadDomainsFromNamedObjectDictionary(namedObjectDictionary, transaction);
            LoadDocumentFeatureLayersFromNamedObjectDictionary(namedObjectDictionary, transaction);
            LoadWebFeatureLayersFromNamedObjectDictionary(namedObjectDictionary, transaction);
        }

        // Load helper function
        private void LoadDatumTransformationCollectionFromDictionary(DBDictionary namedObjectDictionary, Transaction transaction)
        {
            if (namedObjectDictionary == null)
                return;

            var datumTransformationsDictionary = namedObjectDictionary.Contains("ESRI_DATUMTRANSFORMATIONS")
                ? transaction.GetObjectAs<DBDictionary>(namedObjectDictionary.GetAt("ESRI_DATUMTRANSFORMATIONS"))
                : null;

            // An empty dictionary is skipped, leaving the map's collection unchanged.
            if (datumTransformationsDictionary != null && datumTransformationsDictionary.Count > 0)
                LoadDatumTransformations(datumTransformationsDictionary, transaction);
        }

        /// <summary>
        /// Assigning the header variable its own value leaves the data unchanged but is still a
        /// write to the database, so the drawing registers a change and AutoCAD treats it as
        /// unsaved.
        /// </summary>
        public void MarkAsModified()
        {
            using (AcadDocument.LockDocument())
            {
                using (var transaction = AcadDocument.Database.TransactionManager.StartTransaction())
                {
                    var temp = AcadDocument.Database.Useri1;
                    AcadDocument.Database.Useri1 = temp;
                    transaction.Commit();
                }
            }
        }

        // a.k.a. handleViewportChanged
        public async Task<bool> RedrawCurrentViewport(IReadOnlyCollection<AfcWebImageLayer> layers)
        {
            if (!AppUtilities.CheckNetwork())
                return false;

            var viewportSettings = CurrentViewportDto;
            if (viewportSettings == null)
                return false;

            foreach (var afcMapLayer in layers)
            {
                if (!afcMapLayer.IsConnected)
                    await afcMapLayer.ConnectAsync();

                if (!afcMapLayer.IsConnected)
                    CommandLineMessageService.WriteMessage(afcMapLayer.ConnectErrorMessage);

                viewportSettings.IgnoreDynamic = true;
                await afcMapLayer.DrawAsync(viewportSettings, Map.SpatialParametersDto, DrawGeoImage);

            }
            Active.ScreenUpdate();
            return true;
        }

        // a.k.a. RedrawMapLayer
        public async Task<bool> RedrawLayer(AfcWebImageLayer afcMapLayer)
        {
            // Unlike the multi-layer variants, a layer that cannot connect ends this method with
            // false and nothing is drawn.
            if (!AppUtilities.CheckNetwork())
                return false;

            if (!afcMapLayer.IsConnected)
                await afcMapLayer.ConnectAsync();

            if (!afcMapLayer.IsConnected)
            {
                CommandLineMessageService.WriteMessage(afcMapLayer.ConnectErrorMessage);
                return false;
            }
            var viewportSettings = new List<DocumentViewDto>(ViewportSettings);
            foreach (var viewport in viewportSettings)
            {
                viewport.IgnoreDynamic = true;
                await afcMapLayer.DrawAsync(viewport, Map.SpatialParametersDto, DrawGeoImage);
            }

            Active.ScreenUpdate();
            return true;
        }

    
        // a.k.a. handleViewportChanged
        public async Task<bool> RedrawLayers(IReadOnlyCollection<AfcWebImageLayer> layers)
        {
            if (!AppUtilities.CheckNetwork())
                return false;

            var viewportSettings = new List<DocumentViewDto>(ViewportSettings);
            foreach (var afcMapLayer in layers)
            {
                if (!afcMapLayer.IsConnected)
                    await afcMapLayer.ConnectAsync();

                if (!afcMapLayer.IsConnected)
                    CommandLineMessageService.WriteMessage(afcMapLayer.ConnectErrorMessage);

                foreach (var viewport in viewportSettings.Where(x => x != null))
                {
                    viewport.IgnoreDynamic = true;
                    await afcMapLayer.DrawAsync(viewport, Map.SpatialParametersDto, DrawGeoImage);
                }
            }
            Active.ScreenUpdate();
            return true;
        }

        // a.k.a. deleteContentsCommand
        public bool RemoveMapLayer(AfcWebImageLayer mapLayer)
        {
            // The transient image is removed only after the map agrees to remove the layer.
            if (!Map.RemoveLayer(mapLayer))
                return false;
            _drawnMapLayers.RemoveTransientLayer(mapLayer.LayerId);
            return true;
        }

        public void RelayMessage(Severity severity, string message)
        {
            MessageMonitor.RelayMessage(new StatusMessage(severity, message));
        }

        // a.k.a. saveCurrentNamedDrawing
        internal void SaveCurrentNamedDrawing()
        {
            // Writes the drawing back to its own file only when saving is enabled, this drawing is
            // the active one and it has been saved under a name before (DWGTITLED not 0).
            if (DisableSave)
                return;

            if (Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != AcadDocument)
                return;

            if (Convert.ToInt16(AcadApp.GetSystemVariable("DWGTITLED")) == 0)
                return;

            // Save current drawing
            var fileName = AcadDocument.Name;
            // The save raises BeginSave and SaveComplete, so the map state is written and web
            // layers are hidden and repaired as part of this call.
            AcadDocument.Database.SaveAs(fileName, true, DwgVersion.Current, AcadDocument.Database.SecurityParameters);
        }

        // a.k.a. saveFeatureLayer
        private void SaveFeatureLayersToNamedObjectDictionary(Database database, Transaction transaction)
        {
            if (database == null)
                return;

            try
            {
                var namedObjectsDictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
                var domainsDictionary = namedObjectsDictionary.CreateDBDictionary("ESRI_DOMAINS", transaction, true);

                foreach (var domain in DomainCollection.Domains)
                {
                    try
                    {
                        domain.WriteToDbDictionary(domainsDictionary, transaction);
                    }
                    catch (Exception ex)
                    {
                        ex.LogDebug();
                        CommandLineMessageService.WriteMessage(Strings.Domain_ErrorSaving);
                    }
                }

                var featureLayersDictionary = namedObjectsDictionary.CreateDBDictionary("ESRI_FEATURES", transaction, true);
                foreach (var featureLayer in Map.DocumentFeatureLayers)
                {
                    try
                    {
                        featureLayer.WriteToDbDictionary(this, featureLayersDictionary, transaction);
                    }
                    catch (Exception ex)
                    {
                        ex.LogDebug();
                        CommandLineMessageService.WriteMessage(string.Format(Strings.DocumentFeatureLayer_ErrorSaving, featureLayer.Name));
                    }
                }

                var webServicesDictionary = namedObjectsDictionary.CreateDBDictionary("ESRI_WEBFEATURELAYERS", transaction, true);

                foreach (var layer in Map.WebFeatureLayers)
                {
                    try
                    {
                        layer.WriteToDbDictionary(this, webServicesDictionary, transaction);
                    }
                    catch (Exception ex)
                    {
                        ex.LogDebug();
                        CommandLineMessageService.WriteMessage(string.Format(Strings.WebFeatureLayer_ErrorSaving, layer.Name));
                    }
                }
            }
            catch (Exception e)
            {
                CommandLineMessageService.WriteExceptionMessage(e);
            }
        }

        // a.k.a. saveFeatureLayer
        private void SaveFeatureLayerPropertTemplatesToNamedObjectDictionary(Database database, Transaction transaction)
        {
            if (database == null)
                return;

            try
            {
                var namedObjectsDictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // The template collection writes its own entries under the named objects
                // dictionary; failures are logged and reported.
                FeatureLayerPropertyTemplateCollection.WriteToDbDictionary(namedObjectsDictionary, transaction);
            }
            catch (Exception e)
            {
                e.LogDebug();
                CommandLineMessageService.WriteExceptionMessage(e);
            }
        }

        // a.k.a. saveFeatureLayer
        private void SaveDatumTransformationsToNamedObjectDictionary(Database database, Transaction transaction)
        {
            if (database == null)
                return;

            try
            {
                var namedObjectsDictionary = (DBDictionary)transaction.GetObject(database.NamedObjectsDictionaryId, OpenMode.ForWrite);
                // The collection writes its own entries; failures are logged and reported.
                Map.DatumTransformationCollection.WriteToDbDictionary(this, namedObjectsDictionary, transaction);
            }
            catch (Exception e)
            {
                e.LogDebug();
                CommandLineMessageService.WriteExceptionMessage(e);
            }
        }

        public bool SetMapLayerDynamic(AfcWebImageLayer layer, bool dynamic)
        {
            if (layer == null)
                return false;

            layer.Dynamic = dynamic;
            return true;
        }

        public bool SetMapLayerTransparency(AfcWebImageLayer layer, int transparency)
        {
            if (layer == null)
                return false;

            // Returning early when the value is unchanged skips the property setter.
            if (layer.Transparency == transparency)
                return true;

            layer.Transparency = transparency;
            return true;
        }

        public bool SetMapLayerVisibility(AfcWebImageLayer layer, bool visibility)
        {
            if (layer == null)
                return false;

            // Layers that refuse visibility changes give false and keep their state.
            if (!layer.CanChangeVisibility)
                return false;

            layer.IsVisible = visibility;
            // Hiding drops the drawn image at once; showing draws nothing here, and the image
            // returns on the next redraw.
            if (!layer.IsVisible)
                _drawnMapLayers.RemoveTransientLayer(layer.LayerId);
            return true;
        }

        // a.k.a. setAppPointStyle
        public void UpdatePointStyle()
        {
            // Replaces only the defaults: PDMODE 0 and a PDSIZE of zero. A negative size makes
            // AutoCAD size points relative to the screen; values the user set are kept.
            using (AcadDocument.LockDocument())
            {
                if(AcadDocument.Database.Pdmode == 0)
                    AcadDocument.Database.Pdmode = 36;
                if (Math.Abs(AcadDocument.Database.Pdsize) < 0.001)
                    AcadDocument.Database.Pdsize = -2.5;
            }
        }

        /// <summary>
        /// Runs only while the map has no known spatial reference; it then takes both reference and
        /// extent from the collection's bounding box.
        /// </summary>
        private void InitializeMapExtentFromLayerCollection(AfcLayerCollection layerCollection)
        {
            if (!Map.IsUnknownWkt)
                return;
            AfaLocatorService.Instance.ClearResult(this);
            Map.InitializeFromBoundingBox(layerCollection.BoundingBox);
            if (DrawnProjectArea != null)
                DrawProjectAreaTransient();
        }

        /// <summary>
        /// Like InitializeMapExtentFromLayerCollection, but only the spatial reference is taken
        /// from the box's WKT.
        /// </summary>
        private void InitializeMapSpatialReferenceFromLayerCollection(AfcLayerCollection layerCollection)
        {
            if (!Map.IsUnknownWkt)
                return;
            AfaLocatorService.Instance.ClearResult(this);
            Map.SetSpatialReference(layerCollection.BoundingBox.Wkt);
            if (DrawnProjectArea != null)
                DrawProjectAreaTransient();
        }

        #endregion

        #region Methods (Datum Transformation)

        // a.k.a. onEvent addDtCommand
        public bool AddDatumTransformation(AfcDatumTransformation dt)
        {
            // Datum transformations cannot be added while web feature layers are in the map; the
            // method gives false.
            if (Map.HasWebFeatureLayers)
                return false;


            if (!Map.DatumTransformationCollection.AddDatumTransformation(dt))
                return false;

            if (Active.Map.HasRasterServiceLayers)
                CommandLineMessageService.WriteMessage(Strings.DatumTransformation_SupportWarning);

            MarkAsModified();
            if (Active.Map.HasWebImageLayers)
                _ = Active.AfaDoc.DrawAll(true);
            return true;
        }

        // a.k.a. onEvent deleteDtCommand
        public bool RemoveDatumTransformation(string source, string target)
        {
            if (Map.HasWebFeatureLayers)
                return false;

            var removed = Map.DatumTransformationCollection.RemoveDatumTransformation(source, target);
            if (removed)
                MarkAsModified();
            return removed;
        }

        #endregion

        #region Methods (Parse portal items/layers)

        // a.k.a. addFeatureClasstoMap
        internal async Task<bool> AddWebFeatureLayers(AfcLayerCollection layerCollection, ProgressCallback callback = null)
        {
            if (layerCollection == null || NetworkMonitor.Disconnected())
                return false;
            var webFeatureLayers = layerCollection.OfType<AfcWebFeatureLayer>().ToArray();
            if (!webFeatureLayers.Any())
                return false;

            InitializeMapExtentFromLayerCollection(layerCollection);
            // Zoom to the layers' approximate extent only for a blank drawing with no layers and
            // no location markers.
            if (DocumentIsEmpty && Map.LayerCount == 0 && LocationMarkers.Count == 0)
            {
                AcadDocument.Editor.Zoom(Map.ApproximateExtent(layerCollection));
            }


            // Warning about feature counts
            var badLayers = new List<AfcWebFeatureLayer>();
            // The per-layer count has three outcomes. 0 is reported and the layer is still added.
            // A negative count or an exception marks the layer bad and skips it. Any positive
            // count adds to the total.
            using (var commandHelper = new CommandHelper())
            {
                long totalFeatureCount = 0;
                foreach (var layer in webFeatureLayers)
                {
                    try
                    {
                        var featureCount = layer.GetFeatureCount(this, layer.DefinitionExpression);
                        if(featureCount == 0)
                        {
                            CommandLineMessageService.WriteMessage($"{layer.Name}: {Strings.FeatureLayerCommand_NoFeaturesFoundInProjectArea}");
                            continue;
                        }
                        if (featureCount < 0)
                        {
                            CommandLineMessageService.WriteMessage($"{layer.Name}: {Strings.WebFeatureLayer_FeatureCountFail}");
                            badLayers.Add(layer);
                            continue;
                        }

                        totalFeatureCount += featureCount;
                    }
                    catch (Exception ex)
                    {
                        CommandLineMessageService.WriteMessage($"{layer.Name}: {Strings.WebFeatureLayer_FeatureCountFail}  {ex.Message}");
                        badLayers.Add(layer);
                        continue;
                    }
                }

                // Gives up only when every layer failed its count; for example, two of three bad
                // still adds the third.
                if (badLayers.Count == webFeatureLayers.Length)
                    return false;
                if(totalFeatureCount == 0)
                    CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFoundInProjectArea);
                // For example, 8,000 plus 9,000 features gives 17,000, which is above 15,000, so
                // the user is asked; declining cancels the whole add.
                if (totalFeatureCount > FeatureCountWarningThreshold && 
                    !commandHelper.PromptYesNo(string.Format(Strings.WebFeatureLayer_ExceedsMaximum, totalFeatureCount, FeatureCountWarningThreshold)))
                    return false;
            }

            var allSucceeded = true;
            foreach (var layer in webFeatureLayers)
            {
                if (badLayers.Contains(layer))
                    continue;
                using (new AfaStatusBarMessage(string.Format(Strings.AddData_AddingLayerFromWebFeatureLayer, layer.Name)))
                {
                    AcadApp.StatusBar.Update();
                    // Names are made unique in the map and subtype names fixed before connecting,
                    // because both are used to build CAD layer names and dictionary keys.
                    layer.Name = Map.GenerateUniqueFeatureLayerName(layer.Name);
                    FixSubtypeNames(layer);
                    bool layerSuccess = true;
                    try 
                    {
                        layerSuccess = await AddWebFeatureLayer(layer, callback: callback);
                    }
                    catch (Exception ex)
                    {
                        layerSuccess = false;
                        CommandLineMessageService.WriteMessage(ex.Message);
                    }
                    finally
                    {
                        // The finally block reports the branch for a versioned layer that
                        // succeeded. It removes a layer that failed, so no half-added layer stays
                        // in the map.
                        if (layerSuccess && layer.SupportsBranchVersions)
                            CommandLineMessageService.WriteMessage($"{Strings.WebFeatureLayer_UI_CurrentBranchVersion} {layer.BranchName}");
                        else if (!layerSuccess)
                        {
                            CommandLineMessageService.WriteMessage($"{layer.Name} {Strings.Common_AnErrorOccurred}");
                            DeleteWebFeatureLayer(layer);
                        }
                    }

                    // Non-short-circuit &= so one failure makes the result false while the loop
                    // goes on with the remaining layers.
                    allSucceeded &= layerSuccess;
                }
            }

            if (DrawnProjectArea != null)
                DrawProjectAreaTransient();
            
            return allSucceeded;
        }

        /// <summary>
        /// Gives every subtype a usable, distinct name. Blank names become t1, t2 and so on. If any
        /// names clash, every subtype gets ".Handle" appended. Invalid characters then become '_'
        /// and outer spaces are trimmed.
        /// </summary>
        internal static void FixSubtypeNames(AfcWebFeatureLayer layer)
        {
            var namedLayers = layer.WebSubtypes.ToArray();
            var toName = namedLayers.Where(x => string.IsNullOrWhiteSpace(x.Name));

            int count = 1;
            foreach (var webSubtypeLayer in toName)
            {
                webSubtypeLayer.Name = $"t{count}";
                count++;
            }

            // Grouping is by exact, case-sensitive name. For example, "Main" and "Main" with
            // handles 1 and 2 become "Main.1" and "Main.2", and every other subtype also gets its
            // handle.
            if (namedLayers.GroupBy(x => new { x.Name })
                .Any(x => x.Skip(1).Any()))
            {
                foreach (var webSubtypeLayer in namedLayers)
                {
                    webSubtypeLayer.Name = webSubtypeLayer.Name + "." + webSubtypeLayer.Handle;
                }
            }

            foreach (var webSubtypeLayer in namedLayers)
            {
                string name = webSubtypeLayer.Name;
                webSubtypeLayer.Name = InvalidDictionaryCharacters.Aggregate(name, (current, invalidCharacter) => current.Replace(invalidCharacter, '_')).Trim();
            }
        }

        // a.k.a. addFeatureClasstoMap
        internal async Task<bool> ImportSchemaFromWebFeatureLayers(AfcLayerCollection layerCollection, ProgressCallback callback = null)
        {
            if (layerCollection == null || NetworkMonitor.Disconnected())
                return false;
            var webFeatureLayers = layerCollection.OfType<AfcWebFeatureLayer>().ToArray();
            if (!webFeatureLayers.Any())
                return false;

            InitializeMapSpatialReferenceFromLayerCollection(layerCollection);
            foreach (var layer in webFeatureLayers)
            {
                using (new AfaStatusBarMessage(string.Format(Strings.AddData_AddingLayerFromWebFeatureLayer, layer.Name)))
                {
                    AcadApp.StatusBar.Update();
                    layer.Name = Map.GenerateUniqueFeatureLayerName(layer.Name);
                    FixSubtypeNames(layer);
                    if (!await ImportSchemaFromWebFeatureLayer(layer, callback: callback))
                        CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                }
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Connects one web image layer, adds it to the map and draws it into every viewport. It
        /// can set the map's spatial reference from the layer and zoom a blank drawing to it. False
        /// only when it cannot connect or there is no network.
        /// </summary>
        internal async Task<bool> AddWebImageLayer(AfcWebImageLayer afcWebImageLayer)
        {
            // Condition: Network required to connect to WebImageLayer
            if (afcWebImageLayer == null || NetworkMonitor.Disconnected())
                return false;

            // Attempt to connect to the web image layer (may retrieve authentication)
            using (new AfaStatusBarMessage(Strings.AddData_ConnectingToLayers))
            {
                await afcWebImageLayer.ConnectAsync();
                if (!afcWebImageLayer.IsConnected)
                {
                    CommandLineMessageService.WriteMessage(afcWebImageLayer.ConnectErrorMessage);
                    return false;
                }
            }

            // When map is unknown, initialize spatial reference when adding a web image layer
            var initialWkt = Map.Wkt;
            if (Map.IsUnknownWkt)
            {
                Map.InitializeFromBoundingBox(afcWebImageLayer.FullExtent);
                AfaLocatorService.Instance.ClearResult(this);
            }

            // Viewports are captured after any spatial reference change, so their bounding boxes
            // carry the map's final WKT.
            var viewportSettings = new List<DocumentViewDto>(ViewportSettings);
            // Add Map Layer
            Map.AddLayer(afcWebImageLayer);

            CommandLineMessageService.WriteMessage(Strings.AddData_Success);
            // Locator results and the project area outline depend on the spatial reference, so
            // both are refreshed only when it changed.
            if (Map.Wkt != initialWkt)
            {
                AfaLocatorService.Instance.ClearResult(this);
                if (DrawnProjectArea != null)
                    DrawProjectAreaTransient();
            }
            
            // Adjust zoom if this is the first layer loaded
            if (DocumentIsEmpty && LocationMarkers.Count == 0 && Map.LayerCount == 1) 
            {
                var area = ProjectArea;
                AcadDocument.Editor.Zoom(area);
                // attempting to fix invalid zoom issue
                using (AcadDocument.LockDocument())
                {
                    // The drawing extents are recalculated right after the zoom.
                    AcadDocument.Database.UpdateExt(true);
                }
            }

            // Raster service layers with datum transformations in the map get the support warning.
            if (afcWebImageLayer is AfcRasterServiceLayer && ArcGISForAutoCAD.Common.Active.Map.DatumTransformationCollection.HasDatumTransformations)
            {
                CommandLineMessageService.WriteMessage(Strings.DatumTransformation_SupportWarning);
            }

            using (new AfaStatusBarMessage(Strings.MapLayer_Drawing))
            {
                foreach (var viewport in viewportSettings)
                {
                    if(viewport == null) continue;
                    viewport.IgnoreDynamic = true;
                    var success = await afcWebImageLayer.DrawAsync(viewport, Map.SpatialParametersDto, DrawGeoImage);

                    // Some formats (thinking wms) may not return an image if no visible layers in the area. For now, increase the drawn extent.
                    if (!success)
                    {
                        // Up to ten more attempts per viewport, scaling the same extent by 2
                        // before each; the extent change stays on that viewport's settings.
                        for (int retryIndex = 0; !success && retryIndex <10; retryIndex++)
                        {
                            viewport.Extent.Scale(2.00);
                            success = await afcWebImageLayer.DrawAsync(viewport, Map.SpatialParametersDto, DrawGeoImage);
                        }
                    }
                }
            }

            Active.ScreenUpdate();
            return true;
        }
        /// <summary>
        /// Only the first web image layer in the list is added; others are ignored, and an empty
        /// list passes null, which gives false.
        /// </summary>
        internal async Task<bool> AddWebImageLayers(AfcLayerCollection layerList)
        {
            // Condition: Network required to add or connect to WebImageLayer
            if (layerList == null || NetworkMonitor.Disconnected())
                return false;

            var afcWebImageLayer = layerList.FirstOrDefault(x => x.IsWebImageLayer) as AfcWebImageLayer;
            return await AddWebImageLayer(afcWebImageLayer);
        }

        /// <summary>
        /// Adds the portal item's web image layers, then its web feature layers; true if either
        /// group was added.
        /// </summary>
        internal async Task<bool> AddLayersByItem(AfcPortalItem portalItem)
        {
            var layers = await CreateLayers(portalItem);
            var webImageLayers = new AfcLayerCollection(layers.OfType<AfcWebImageLayer>());
            var webFeatureLayers = new AfcLayerCollection(layers.OfType<AfcWebFeatureLayer>());

            // Each group is tried only when it is non-empty; && skips the await otherwise.
            bool imageLayersAdded = webImageLayers.Any() && await AddWebImageLayers(webImageLayers);
            // ConfigureAwait(true) resumes on the captured context, so AutoCAD calls after the
            // await stay on the calling thread.
            bool featureLayersAdded = webFeatureLayers.Any() && await AddWebFeatureLayers(webFeatureLayers).ConfigureAwait(true);
            return imageLayersAdded || featureLayersAdded;
        }

        /// <summary>
        /// Imports the schema of the portal item's web feature layers; false when it has none.
        /// </summary>
        internal async Task<bool> ImportSchema(AfcPortalItem portalItem, ProgressCallback callback = null)
        {
            var webFeatureLayers = new AfcLayerCollection((await CreateLayers(portalItem)).OfType<AfcWebFeatureLayer>());
            return webFeatureLayers.Any() && await ImportSchemaFromWebFeatureLayers(webFeatureLayers, callback).ConfigureAwait(true);
        }

        /// <summary>
        /// A null result from layer creation becomes an empty collection, so callers can use Any
        /// and OfType without null checks.
        /// </summary>
        private async Task<AfcLayerCollection> CreateLayers(AfcPortalItem portalItem) =>
            await AfcLayer.CreateAfcLayers(portalItem, DomainCollection, FeatureLayerPropertyTemplateCollection) ?? new AfcLayerCollection();

        // a.k.a. displayExtent
        internal void ClearProjectAreaTransient()
        {
            // Erasing from the transient manager and disposing the outline keeps DrawnProjectArea
            // null whenever nothing is shown; other methods use that null to decide whether to
            // redraw.
            if (DrawnProjectArea == null)
                return;
            TransientManager.CurrentTransientManager.EraseTransient(DrawnProjectArea, new IntegerCollection());
            DrawnProjectArea.Dispose();
            DrawnProjectArea = null;
        }

        // a.k.a. displayExtent
        internal void DrawProjectAreaTransient()
        {
            // A missing or NaN project area draws nothing and leaves any current outline in place.
            var bBox = ProjectArea;
            if (bBox == null || bBox.IsNan())
                return;

            // The old outline is removed first so repeated calls never leave two outlines on
            // screen.
            ClearProjectAreaTransient();
            DrawnProjectArea = new TransientProjectArea(bBox);
            TransientManager.CurrentTransientManager.AddTransient(
                DrawnProjectArea, TransientDrawingMode.Main, 128, new IntegerCollection());
        }

        internal void ShowProjectArea(bool show)
        {
            if (show)
            {
                DrawProjectAreaTransient();
            }
            else
            {
                ClearProjectAreaTransient();
            }
        }

        internal void UpdateNumberFormatInfo()
        {
            // LUPREC is the drawing's linear unit precision; for example 4 sets four decimal
            // digits in the session culture's number format.
            var lunits = Convert.ToInt32(AcadApp.GetSystemVariable("LUPREC"));
            AfcSession.CurrentSession.CurrentCulture.NumberFormat.NumberDecimalDigits = lunits;
        }

        // a.k.a. UpdateProjection
        internal void UpdateWkt(string wkt)
        {
            // Nothing is redrawn when the map rejects the WKT.
            if (!Map.SetSpatialReference(wkt))
                return;

            if (DrawnProjectArea != null)
                DrawProjectAreaTransient();

            // Redraw the map using the new wkt
            if (Map.HasWebImageLayers)
                AcadDocument.SendCommand("ESRI_RedrawMapLayers", true, false);
        }

        #region Methods (Private and internal)
        /// <summary>
        /// Convert an Autocad image transparency to image transparency (Autocad value is backwards)
        /// </summary>
        /// <param name="transparency">Autocad transparency</param>
        /// <returns>image transparency</returns>
        private static byte AcadTransparencyToImageTransparency(int transparency)
        {
            // Out-of-range input falls back to 50. The result uses (100 - t) / 100 * 255 and
            // Convert.ToByte's round-to-even. For example, 30 gives 178.5, which becomes 178; 0
            // gives 255 and 100 gives 0.
            if (transparency < 0)
                transparency = 50;
            if (transparency > 100)
                transparency = 50;
            return Convert.ToByte(((100 - transparency) / 100.0) * 255);
        }

        /// <summary>
        /// Search all open documents for a match with the specified filename
        /// </summary>
        /// <param name="fileName">Full path to the file to search for</param>
        /// <returns>An open document matching the filename.  If no open document is found, returns null.</returns>
        private static Document FindOpenDocument(string fileName)
        {
            foreach (Document document in Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager)
            {
                // Compares each open document's database file name with the given path, ignoring
                // case in the current culture.
                if (string.Equals(document?.Database.Filename, fileName, StringComparison.CurrentCultureIgnoreCase))
                {
                    return document;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the "ModifiedIDs" Xrecord and returns every group 330 object id that is still
        /// usable; a missing record or empty data gives an empty sequence.
        /// </summary>
        private static IEnumerable<ObjectId> GetModifiedObjectIds(DBDictionary dictionary, Transaction transaction)
        {
            if (!dictionary.Contains("ModifiedIDs"))
            {
                return Enumerable.Empty<ObjectId>();
            }

            var modifiedObjects = transaction.GetObjectAs<Xrecord>(dictionary["ModifiedIDs"]);
            if (modifiedObjects == null || modifiedObjects.Data == null)
            {
                return Enumerable.Empty<ObjectId>();
            }
            return modifiedObjects.Data.AsArray().Where(t => t.TypeCode == 330 && ((ObjectId)t.Value).IsGood()).Select(x => (ObjectId)x.Value);
        }

        /// <summary>
        /// Records for features still drawn come first, followed by records for deleted features,
        /// which carry a null ObjectId.
        /// </summary>
        private static IEnumerable<WebFeatureRecord> GetOriginalWebFeatureRecords(DBDictionary dictionary, Transaction transaction)
        {
            var records = GetNonNullOriginalWebFeatureRecords(dictionary, transaction).ToList();
            var deletedRecords = GetDeletedOriginalWebFeatureRecords(dictionary, transaction).ToList();
            records.AddRange(deletedRecords);
            return records;
        }

        private static IEnumerable<WebFeatureRecord> GetNonNullOriginalWebFeatureRecords(DBDictionary dictionary, Transaction transaction)
        {
            if (!dictionary.Contains("OriginalIDs"))
            {
                return Enumerable.Empty<WebFeatureRecord>();
            }

            var originalIDs = transaction.GetObjectAs<Xrecord>(dictionary["OriginalIDs"]);
            if (originalIDs.Data == null)
            {
                return Enumerable.Empty<WebFeatureRecord>();
            }
            var arr = originalIDs.Data.AsArray();
            var objectIds = arr.Where(t => t.TypeCode == 330);
            var featureIds = arr.Where(t => t.TypeCode == 90);
            // Object ids (330) and feature ids (90) are paired by position. For example, [330:A,
            // 90:17, 330:B, 90:42] gives (A,17) and (B,42), and an unpaired trailing value is
            // dropped.
            return objectIds.Zip(featureIds, (objectId, featureId) => new WebFeatureRecord((ObjectId)objectId.Value, Convert.ToInt64(featureId.Value))).ToList();
        }

        private static IEnumerable<WebFeatureRecord> GetDeletedOriginalWebFeatureRecords(DBDictionary dictionary, Transaction transaction)
        {
            if (!dictionary.Contains("DeletedOriginalIDs"))
            {
                return Enumerable.Empty<WebFeatureRecord>();
            }

            var originalIDs = transaction.GetObjectAs<Xrecord>(dictionary["DeletedOriginalIDs"]);
            if (originalIDs.Data == null)
            {
                return Enumerable.Empty<WebFeatureRecord>();
            }

            // Only feature ids are stored for deleted features, so each record gets ObjectId.Null.
            return originalIDs.Data.AsArray().Where(t => t.TypeCode == 90).Select(tv => new WebFeatureRecord(ObjectId.Null, Convert.ToInt64(tv.Value))).ToList();
        }

        private static void LoadDomains(DomainCollection domainCollection, DBDictionary dictionary, Transaction transaction)
        {
            if (dictionary == null)
                return;

            // Each stored domain is read on its own; one that fails is logged and skipped.
            foreach (var entry in dictionary)
            {
                try
                {
                    domainCollection.AddDomain(entry.ToCadDomainDto(transaction));
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(e);
                }
            }
        }

        /// <summary>
        /// Reads the WKT stored in a drawing file, reusing the database of a document that is
        /// already open. Otherwise a side database without a document is read with shared read
        /// access. Any failure returns the empty default.
        /// </summary>
        private static string ReadWktFromDrawing(string fileName, string ext)
        {
            var wkt = "";
            try
            {
                Database database = null;
                Document document = null;
                if (string.Equals(ext, ".dwg", StringComparison.CurrentCultureIgnoreCase))
                {
                    document = FindOpenDocument(fileName);
                    if (document == null)
                    {
                        database = new Database(false, true);
                        database.ReadDwgFile(fileName, FileShare.Read, false, "");
                    }
                    else
                    {
                        database = document.Database;
                    }
                }

                if (database != null)
                    wkt = DocumentDto.ReadWkt(database);

                // Only the side database created here is disposed; an open document's database is
                // left to its document.
                if (document == null)
                    database?.Dispose();
                return wkt;
            }
            catch (Exception e)
            {
                e.LogDebug();
                return wkt;
            }
        }
        #endregion

        #region Helpers

        /// <summary>
        /// Adds one web feature layer. The order matters: duplicate check, connect, set up CAD
        /// layers, add to the map, draw features into the drawing, then commit the layer record.
        /// Any exception is reported and gives false.
        /// </summary>
        private async Task<bool> AddWebFeatureLayer(AfcWebFeatureLayer layer, ProgressCallback callback = null)
        {
            if (NetworkMonitor.Disconnected())
            {
                CommandLineMessageService.WriteMessage(Strings.Command_RequiresNetworkConnection);
                return false;
            }

            if (Map.HasWebFeatureLayer(layer))
            {
                CommandLineMessageService.WriteMessage(Strings.AddData_IsDuplicateFeatureLayer);
                return false;
            }

            try
            {
                using (new AfaStatusBarMessage(Strings.AddData_ConnectingToLayers))
                {
                    if (!await layer.ConnectAsync(true))
                    {
                        CommandLineMessageService.WriteMessage(layer.ConnectErrorMessage);
                        return false;
                    }
                }

                using (new AfaStatusBarMessage(string.Format(Strings.WebFeatureLayer_DrawingFrom, layer.Name)))
                {
                    AcadApp.StatusBar.Update();
                    // CAD layers and filters are set up before Map.AddLayer, so the layer enters
                    // the map already knowing where its entities go.
                    SetupCadLayers(layer);
                    if (!Map.AddLayer(layer))
                    {
                        CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                        return false;
                    }

                    // On a branch the user cannot edit, the layer's own edit capabilities are set
                    // to none.
                    if (layer.SupportsBranchVersions && !layer.CurrentBranchDetails.CurrentUserCanEdit)
                        layer.UserDefinedEditCapabilities = EditCapabilities.None;

                    var curvesMessage = layer.HasCurves ? Strings.WebFeatureLayer_SupportsCurves : Strings.WebFeatureLayer_NoSupportCurves;
                    var zMessage = layer.HasZ ? Strings.WebFeatureLayer_SupportsZ : Strings.WebFeatureLayer_NoSupportZ;
                    CommandLineMessageService.WriteMessageWithStatusBar(layer.GeometryType == GeometryType.Point
                        ? $"{layer.Name}: {zMessage}."
                        : $"{layer.Name}: {curvesMessage}; {zMessage}.");
                    // Entities are drawn into the drawing before the layer record is committed, so
                    // the stored record follows the drawn state.
                    layer.DrawIntoDatabase(this, callback);
                }

                if (DrawnProjectArea != null)
                    DrawProjectAreaTransient();

                AfaFeatureLayerService.Instance.CommitFeatureLayer(this, layer);
                return true;
            }
            catch (Exception e)
            {
                CommandLineMessageService.WriteMessage(e.Message);
                return false;
            }
        }

        internal async Task<bool> ImportSchemaFromWebFeatureLayer(AfcWebFeatureLayer webFeatureLayer, ProgressCallback callback = null)
        {
            // Makes a document feature layer with the web layer's schema and no features. Its
            // symbol layers are repaired and a layer filter is built from the handle and the
            // subtype descriptions.
            if (!AppUtilities.CheckNetwork())
                return false;
            // Undo recording is disabled here and re-enabled once the transaction is committed.
            using (AcadDocument.LockDocument())
            {
                AcadDocument.Database.DisableUndoRecording(true);
                using (var transaction = AcadDocument.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        using (new AfaStatusBarMessage(Strings.AddData_ConnectingToLayers))
                        {
                            if (!await webFeatureLayer.ConnectAsync(true))
                            {
                                CommandLineMessageService.WriteMessage(webFeatureLayer.ConnectErrorMessage);
                                return false;
                            }
                        }

                        using (new AfaStatusBarMessage(string.Format(Strings.AddData_AddingLayerFromWebFeatureLayer, webFeatureLayer.Name)))
                        {
                            AcadApp.StatusBar.Update();

                            AfaFeatureLayerSymbol.RepairSymbolLayer(this, webFeatureLayer);

                            foreach (var subtypeLayer in webFeatureLayer.SubLayers.OfType<AfcWebSubtypeLayer>())
                            {
                                AfaFeatureLayerSymbol.RepairSymbolLayer(this, subtypeLayer);
                            }

                            webFeatureLayer.AdjustFieldValues();
                            var copyOfLayer = webFeatureLayer.DeepClone();
                            copyOfLayer.DomainCollection = DomainCollection;
                            // For example, handle "Parcels" with subtypes "Res" and "Com" gives
                            // the layer condition "Parcels,Parcels_Res,Parcels_Com". Each subtype
                            // also gets its own single-layer condition.
                            var webDocumentLayerCondition = new LayerCondition(AfaConditionService.EscapeAutoCadWildCardCharacters(copyOfLayer.Handle));
                            foreach (var subLayer in copyOfLayer.Subtypes)
                            {
                                var value = AfaConditionService.EscapeAutoCadWildCardCharacters($"{copyOfLayer.Handle}_{subLayer.Description}");
                                ConditionFactory.MergeConditions<CompositeCondition>(subLayer.FilterExpression, new LayerCondition(value));
                                webDocumentLayerCondition.TargetValue = webDocumentLayerCondition.TargetValue + "," + value;
                            }
                            ConditionFactory.MergeConditions<CompositeCondition>(copyOfLayer.FilterExpression, webDocumentLayerCondition);

                            var layer = new AfaDocumentFeatureLayer(copyOfLayer);
                            if (!Map.AddLayer(layer))
                            {
                                CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                                return false;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        CommandLineMessageService.WriteMessage(e.Message);
                        return false;
                    }
                    finally
                    {
                        // Runs on every path, including the early returns above, so the
                        // transaction is always committed and undo recording always turned back
                        // on.
                        transaction.Commit();
                        AcadDocument.Database.DisableUndoRecording(false);
                    }
                }
            }
            return true;
        }
        // load:
        private void LoadDocumentFeatureLayers(DBDictionary dictionary, Transaction transaction)
        {
            if (dictionary == null)
                return;
            // Each stored entry becomes a document feature layer on its own; a broken entry is
            // reported by key and the rest still load.
            foreach (var entry in dictionary)
            {
                try
                {
                    var featureLayer = entry.ToDocumentFeatureLayerDto(DomainCollection, transaction);
                    var documentLayer =  new AfaDocumentFeatureLayer(featureLayer);
                    Map.AddLayer(documentLayer);
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteMessage(string.Format(Strings.DocumentFeatureLayer_ErrorReading, entry.Key));
                    CommandLineMessageService.WriteExceptionDebugMessage(e);                    
                }
            }
        }
        
        // a.k.a. retrieveFromDocumentCustomObjects
        private void LoadDatumTransformations()
        {
            using (AcadDocument.LockDocument())
            {
                // Undo recording is turned off while stored data is read, and the transaction is
                // committed whether or not reading threw.
                AcadDocument.Database.DisableUndoRecording(true);
                using (var transaction = AcadDocument.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        var namedObjectsDictionary = (DBDictionary) transaction.GetObject(AcadDocument.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                        LoadDatumTransformationCollectionFromDictionary(namedObjectsDictionary, transaction);
                    }
                    catch (Exception e)
                    {
                        CommandLineMessageService.WriteExceptionDebugMessage(e);
                    }
                    transaction.Commit();
                    AcadDocument.Database.DisableUndoRecording(false);
                }
            }
        }

        // a.k.a. retrieveFromDocumentCustomObjects
        private void LoadFeatureLayers()
        {
            using (AcadDocument.LockDocument())
            {
                AcadDocument.Database.DisableUndoRecording(true);
                using (var transaction = AcadDocument.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // The shared ConditionDto.Instance is rebuilt from this drawing's layers,
                        // linetypes and blocks before layers load, so the last document loaded
                        // supplies the settings.
                        ConditionDto.Instance = CreateCompositeConditionSettings(transaction);
                        var namedObjectsDictionary = (DBDictionary) transaction.GetObject(AcadDocument.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                        LoadFeatureLayersFromNamedObjectDictionary(namedObjectsDictionary, transaction);

                        DashedLineStyle = AcadDocument.Database.GetDashedLineStyle(transaction);
                    }
                    catch (Exception e)
                    {
                        CommandLineMessageService.WriteExceptionDebugMessage(e);
                    }
                    transaction.Commit();
                    AcadDocument.Database.DisableUndoRecording(false);

                    // Graphics are flushed and regenerated only when web feature layers were
                    // loaded, since their symbol layers may have been repaired.
                    if (!Map.HasWebFeatureLayers)
                        return;
                    AcadDocument.TransactionManager.FlushGraphics();
                    if (AcadDocument.IsActive)
                    {
                        AcadDocument.Editor.UpdateScreen();
                    }
                    AcadDocument.Editor.Regen();
                }
            }
        }

        
        // load:
        private void LoadWebFeatureLayers(DBDictionary dictionary, Transaction transaction)
        {
            // For each stored entry, the layer is rebuilt and its tracking layer restored from the
            // original and modified records. Its CAD layers are set up and it is added to the map.
            foreach (var entry in dictionary)
            {
                string layerName = entry.Key;
                string symbolLayerName = string.Empty;
                try
                {
                    var layer = AfcWebFeatureLayer.CreateWebFeatureLayer(entry.ToWebFeatureLayerDto(DomainCollection, transaction));
                    symbolLayerName = layer.Symbol.LayerName;
                    var layerSubRecord = transaction.GetObjectAs<DBDictionary>(entry.Value);

                    // Original records include deleted features, so the tracking layer can tell
                    // which server features were removed.
                    var originalRecords = GetOriginalWebFeatureRecords(layerSubRecord, transaction);

                    var modifiedIds = GetModifiedObjectIds(layerSubRecord, transaction);


                    var trackingLayer = AfaTrackingLayerManager.AddTrackingLayer(layer, this);
                    trackingLayer.SetAutoTrackedFeatureRecords(originalRecords, transaction);
                    trackingLayer.TagModifiedId(modifiedIds);

                    SetupCadLayers(layer);
                    Map.AddLayer(layer);
                }
                catch (Exception e)
                {
                    // did not fully load, do not hide a layer.
                    CommandLineMessageService.WriteMessage(string.Format(Strings.WebFeatureLayer_ErrorReading, layerName));
                    CommandLineMessageService.WriteExceptionDebugMessage(e);
                    // Save hides web symbol layers, so a layer that fails to load has its CAD
                    // layer shown again; otherwise its entities would stay invisible.
                    ShowHiddenLayer(symbolLayerName, transaction);
                }
            }
            // Symbol layers are repaired once, after every entry has been tried.
            RepairWebLayers();
        }

        // a.k.a. retrieveFromDocumentCustomObjects
        private void LoadFeatureLayerPropertyTemplates()
        {
            using (AcadDocument.LockDocument())
            {
                AcadDocument.Database.DisableUndoRecording(true);
                using (var transaction = AcadDocument.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        var namedObjectsDictionary = (DBDictionary) transaction.GetObject(AcadDocument.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                        LoadFeatureLayerPropertyTemplateCollectionFromNamedObjectDictionary(namedObjectsDictionary, transaction);
                    }
                    catch (Exception e)
                    {
                        CommandLineMessageService.WriteExceptionDebugMessage(e);
                    }
                    transaction.Commit();
                    AcadDocument.Database.DisableUndoRecording(false);
                }
            }
        }

        private void LoadFeatureLayerPropertyTemplates(DBDictionary dictionary, Transaction transaction)
        {
            if (dictionary == null)
                return;

            // A template entry that fails to read is logged and skipped.
            foreach (var entry in dictionary)
            {
                try
                {
                    FeatureLayerPropertyTemplateCollection.Add(entry.ToAfcFeatureLayerPropertyTemplate(transaction));
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(e);
                }
            }
        }

        private void LoadDatumTransformations(DBDictionary dictionary, Transaction transaction)
        {
            // Each entry is a sub-dictionary with "SourceWkt", "TargetWkt" and numbered steps. A
            // missing part or a blank step WKT returns from the whole method, so later entries are
            // not read.
            foreach (var entry in dictionary)
            {
                try
                {
                    var datumTransformation = transaction.GetObjectAs<DBDictionary>(entry.Value);
                    
                    if (datumTransformation == null)
                        return;

                    if (!datumTransformation.Contains("SourceWkt") || !datumTransformation.Contains("TargetWkt"))
                        return;

                    var source = transaction.GetObjectAs<Xrecord>(datumTransformation["SourceWkt"]).Data.GetArgAt(0).Value.ToString();
                    var target = transaction.GetObjectAs<Xrecord>(datumTransformation["TargetWkt"]).Data.GetArgAt(0).Value.ToString();
                    if (!datumTransformation.Contains("Steps"))
                        return;

                    var steps = transaction.GetObjectAs<DBDictionary>(datumTransformation["Steps"]);

                    int stepCount = 1;
                    var wkts = new List<string>();
                    var isNativeDirectionFlags = new List<bool>();
                    // Steps are read from 1 upward until a Direction or GeoTransformationStepWkt
                    // key is missing. For example, keys for 1 and 2 give two steps and leave
                    // stepCount at 3.
                    while (steps.Contains($"Direction{stepCount}") && steps.Contains($"GeoTransformationStepWkt{stepCount}"))
                    {
                        var isNativeDirection = Convert.ToBoolean(transaction.GetObjectAs<Xrecord>(steps[$"Direction{stepCount}"]).Data.GetArgAt(0).Value);
                        var wkt = transaction.GetObjectAs<Xrecord>(steps[$"GeoTransformationStepWkt{stepCount}"]).Data.GetArgAt(0).Value.ToString();
                        if (string.IsNullOrWhiteSpace(wkt))
                            return;
                        wkts.Add(wkt);
                        isNativeDirectionFlags.Add(isNativeDirection);
                        ++stepCount;
                    }
                    // A stepCount below 2 means no step was found, and no transformation is built.
                    if (stepCount < 2)
                        return;
                    var transformation = AfcDatumTransformation.TryCreate_DatumTransformation(source, target, wkts, isNativeDirectionFlags);
                    Map.DatumTransformationCollection.AddDatumTransformation(transformation);
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(e);
                }
            }
        }

        /// <summary>
        /// Creates the pending-view queue and the redraw timer. The interval field is set directly
        /// because the MapTimerInterval setter returns early while _mapTimer is still null.
        /// </summary>
        private void MapTimerStart()
        {
            _pendingViewSettings = new Dictionary<int, DispatchViewSettings>();
            _documentIsActive = true;
            _mapTimerInterval = 250;
            _mapTimer = new Timer();
            _mapTimer.Elapsed += MapTimerElapsed;
            _mapTimer.Interval = MapTimerInterval;
            _mapTimer.Start();
            // View changes queue redraws, and the activation events turn drawing on and off for
            // this drawing.
            AcadDocument.ViewChanged += Doc_ViewChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDeactivated += DocumentManager_DocumentToBeDeactivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;
        }

        /// <summary>
        /// Stops and disposes the timer, empties the queue and unhooks the events added in
        /// MapTimerStart.
        /// </summary>
        private void MapTimerStop()
        {
            _documentIsActive = false;
            _mapTimer?.Stop();
            _mapTimer?.Dispose();
            _pendingViewSettings.Clear();
            AcadDocument.ViewChanged -= Doc_ViewChanged;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentToBeDeactivated -= DocumentManager_DocumentToBeDeactivated;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.DocumentActivated -= DocumentManager_DocumentActivated;
        }

        /// <summary>
        /// Repairs the symbol layer of each web layer and each of its subtype layers. Each failure
        /// is reported, and an exception on one layer does not stop the others.
        /// </summary>
        private void RepairWebLayers()
        {
            foreach (var webLayer in Map.WebFeatureLayers)
            {
                try
                {
                    if (!AfaFeatureLayerSymbol.RepairSymbolLayer(this, webLayer))
                    {
                        CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_UnavailableSymbolLayer);
                    }

                    foreach (var subtypeLayer in webLayer.SubLayers.OfType<AfcWebSubtypeLayer>())
                    {
                        if (!AfaFeatureLayerSymbol.RepairSymbolLayer(this, subtypeLayer))
                        {
                            CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_UnavailableSymbolLayer);
                        }
                    }
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(e);
                }
            }
        }

        /// <summary>
        /// Gives a web feature layer its CAD layers and layer filter. The main layer is
        /// "ESRI_"+name unless a symbol layer name is already set, made unique and created if
        /// missing. Each subtype gets "&lt;layer&gt;_&lt;subtype&gt;" by default.
        /// </summary>
        internal void SetupCadLayers(AfcWebFeatureLayer featureLayer)
        {
            using (AcadDocument.LockDocument())
            {
                var layerName = string.IsNullOrWhiteSpace(featureLayer.Symbol.LayerName)
                    ? new InsensitiveComparisonString("ESRI_" + featureLayer.Name)
                    : featureLayer.Symbol.LayerName;
                layerName = AfaTrackingLayerManager.GetUniqueCadLayerNameForFeatureLayer(layerName, featureLayer);
                var database = AcadDocument.Database;
                AfaFeatureLayerSymbol.ConfirmLayerExists(database, layerName, featureLayer.Color);
                featureLayer.Symbol.LayerName = layerName;
                var combinedSublayerFilter = new LayerCondition(AfaConditionService.EscapeAutoCadWildCardCharacters(layerName));
                foreach (AfcWebSubtypeLayer sublayer in featureLayer.SubLayers.OfType<AfcWebSubtypeLayer>())
                {
                    var sublayerName = string.IsNullOrWhiteSpace(sublayer.Symbol.LayerName)
                        ? new InsensitiveComparisonString(layerName + "_" + sublayer.Name)
                        : sublayer.Symbol.LayerName;
                    var filterValue = AfaConditionService.EscapeAutoCadWildCardCharacters(sublayerName);
                    AfaFeatureLayerSymbol.ConfirmLayerExists(database, sublayerName, sublayer.Color);
                    ConditionFactory.MergeConditions<CompositeCondition>(sublayer.FilterExpression, new LayerCondition(filterValue));
                    // The main layer's filter matches its own layer and every subtype layer; for
                    // example "ESRI_Roads,ESRI_Roads_Paved,ESRI_Roads_Gravel".
                    combinedSublayerFilter.TargetValue = (combinedSublayerFilter.TargetValue) + "," + filterValue;
                }
                ConditionFactory.MergeConditions<CompositeCondition>(featureLayer.FilterExpression, combinedSublayerFilter);
            }
        }
        #endregion
        #region Event Handlers

        /// <summary>
        /// Before the file is written: stores layers, templates and transformations in the drawing,
        /// hides web symbol layers and saves document settings. The transaction is committed in
        /// finally so partial writes are kept.
        /// </summary>
        private void Database_BeginSave(object sender, DatabaseIOEventArgs e)
        {
            var database = sender as Database;
            if (database == null)
                return;

            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.GetDocument(database);
            if (document == null)
                return;

            using (document.LockDocument())
            {
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        SaveFeatureLayersToNamedObjectDictionary(database, transaction);
                        SaveFeatureLayerPropertTemplatesToNamedObjectDictionary(database, transaction);
                        SaveDatumTransformationsToNamedObjectDictionary(database, transaction);
                        // Hiding happens after the records are written, so the saved file holds
                        // the hidden state; SaveComplete then runs RepairWebLayers.
                        HideWebLayers(transaction);

                        DocumentDto.SaveSettings(this);
                    }
                    catch (Exception ex)
                    {
                        CommandLineMessageService.WriteExceptionMessage(ex);
                    }
                    finally
                    {
                        transaction.Commit();
                    }
                }
            }
        }

        /// <summary>
        /// After the file is written, symbol layers are repaired and, when web feature layers
        /// exist, the drawing is regenerated. The early return still passes through finally and
        /// commits.
        /// </summary>
        private void Database_SaveComplete(object sender, DatabaseIOEventArgs e)
        {
            var database = sender as Database;
            if (database == null)
                return;

            var document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.GetDocument(database);
            if (document == null)
                return;

            using (document.LockDocument())
            {
                using (var transaction = database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        RepairWebLayers();
                        if (!Map.HasWebFeatureLayers)
                            return;
                        AcadDocument.TransactionManager.FlushGraphics();
                        if (AcadDocument.IsActive)
                        {
                            AcadDocument.Editor.UpdateScreen();
                        }
                        AcadDocument.Editor.Regen();
                    }
                    catch (Exception ex)
                    {
                        CommandLineMessageService.WriteExceptionMessage(ex);
                    }
                    finally
                    {
                        transaction.Commit();
                    }
                }
            }
        }

        // a.k.a. AddOnDocumentActivated
        private void Doc_ViewChanged(Object sender, EventArgs e)
        {
            try
            {
                // Only the active drawing with web image layers and a network connection queues a
                // redraw.
                if (AcadDocument == null || Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument != AcadDocument)
                    return;
                if (!Map.HasWebImageLayers)
                    return;
                if (NetworkMonitor.IsConnected())
                    DrawViewport();
            }
            catch (Exception ex)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(ex);
            }
        }

        private void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e)
        {
            if (AcadDocument == null)
                return;
            if (e.Document == null)
                return;
            // Only this drawing's activation re-enables drawing; other drawings' events are
            // ignored.
            if (e.Document.Equals(AcadDocument))
            {
                _documentIsActive = true;
            }
        }

        private void DocumentManager_DocumentToBeDeactivated(object sender, DocumentCollectionEventArgs e)
        {
            if (AcadDocument == null)
                return;
            if (e.Document == null)
                return;
            if (!e.Document.Equals(AcadDocument))
                return;

            // Queued views are dropped on deactivation so they are not drawn when the drawing
            // comes back.
            _pendingViewSettings?.Clear();
            _documentIsActive = false;
        }

        /// <summary>
        /// Callback passed to every map draw. It turns a returned image into the transient shown
        /// for that layer and view. Images with no data, images for a hidden or removed layer, and
        /// images arriving while the drawing is inactive are ignored.
        /// </summary>
        private void DrawGeoImage(GeoImage geoImage)
        {
            if (geoImage.Image == null)
                return;

            if (!_documentIsActive)
                return;

            var mapLayer = Map.GetLayer(geoImage.MapLayerId) as AfcWebImageLayer;
            if (mapLayer == null)
                return;
            if (!mapLayer.IsVisible)
                return;

            var transparency = AcadTransparencyToImageTransparency(geoImage.Transparency);
            var transientMapLayer = new TransientMapLayer(new TransientGeoImage(geoImage, transparency), geoImage.ViewId, geoImage.MapLayerId);
            // Replacing by layer id and view id keeps one image per layer per viewport.
            _drawnMapLayers.ReplaceTransientLayer(geoImage.MapLayerId, geoImage.ViewId, transientMapLayer);

            Active.ScreenUpdate();
        }

        private void DrawViewport(bool ignoreDynamic = false)
        {
            // Cannot do anything if network is not available
            if(NetworkMonitor.Disconnected())
                return;
            var viewportSettings = CurrentViewportDto;
            if (viewportSettings == null)
                return;
            viewportSettings.IgnoreDynamic = ignoreDynamic;
            // Each viewport keeps only its latest view, so rapid pan and zoom steps collapse into
            // one draw. The dispatcher of the calling thread is stored so the draw later runs
            // there, and the view settings are copied so later changes do not affect the queued
            // entry.
            lock (_pendingViewSettings)
            {
                _pendingViewSettings[viewportSettings.ViewportId] = new DispatchViewSettings
                {
                    ViewDispatcher = Dispatcher.CurrentDispatcher,
                    ViewDto = new DocumentViewDto(viewportSettings)
                };
            }
        }

        internal override List<int> ColorFromLayer(AfcDocumentFeatureLayer documentFeatureLayer)
        {
            return AfaColorActionService.GetColorFromDocumentFeatureLayer(this, documentFeatureLayer);
        }

        /// <summary>
        /// Converts a view record into pixel size and a map bounding box. The view rectangle is
        /// built around CenterPoint and then transformed by a matrix from view direction, target
        /// and twist. Its corners are projected to screen points; the DTO uses 96 DPI. Returns null
        /// on error.
        /// </summary>
        private DocumentViewDto GetDocumentViewSettings(AbstractViewTableRecord viewport, int viewportNumber)
        {
            try
            {
                var plane = Matrix3d.WorldToPlane(viewport.ViewDirection);
                plane = Matrix3d.Displacement(viewport.Target - Point3d.Origin) * plane;
                plane = Matrix3d.Rotation(-viewport.ViewTwist, viewport.ViewDirection, viewport.Target) * plane;

                // For example, center (100,50), width 40, height 20 gives corners (80,40) and
                // (120,60).
                var min = viewport.CenterPoint + new Vector2d((-viewport.Width / 2), (-viewport.Height / 2));
                var max = viewport.CenterPoint + new Vector2d((viewport.Width / 2), (viewport.Height / 2));
                var extents = new Autodesk.AutoCAD.DatabaseServices.Extents3d(new Point3d(min.X, min.Y, 0), new Point3d(max.X, max.Y, 0));
                extents.TransformBy(plane);

                var minScreenPoint = AcadDocument.Editor.PointToScreen(extents.MinPoint, viewportNumber);
                var maxScreenPoint = AcadDocument.Editor.PointToScreen(extents.MaxPoint, viewportNumber);
                
                var width = Convert.ToInt32(Math.Abs(maxScreenPoint.X - minScreenPoint.X));
                var height = Convert.ToInt32(Math.Abs(maxScreenPoint.Y - minScreenPoint.Y));
                return new DocumentViewDto(extents.ToBoundingBox(Map.Wkt), height, width, 96, viewportNumber);
            }
            catch (Exception e)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(e);
                return null;
            }
        }

        // a.k.a. docOverrideSimilarDocument
        private bool HasSimilarDocumentFeatureLayer(GeometryType geometryType, SelectionFilter selectionFilter)
        {
            // A layer is similar when it has the same geometry type and its filter matches the
            // given selection filter. Layers that throw during the check are treated as not
            // similar.
            foreach (var layer in Map.DocumentFeatureLayers)
            {
                try
                {
                    if (layer.GeometryType != geometryType)
                        continue;

                    if (FeatureLayerUtils.SelectionFilterMatches(layer, selectionFilter))
                        return true;
                }
                catch
                {
                    // ignored
                }
            }
            return false;
        }

        /// <summary>
        /// Hides the usable symbol layer of each web layer and each subtype layer. Records are
        /// opened for write even on locked layers, and each web layer's failure is logged
        /// separately.
        /// </summary>
        private void HideWebLayers(Transaction transaction)
        {
            foreach (var layer in Map.WebFeatureLayers)
            {
                try
                {
                    var symbol = AfaFeatureLayerSymbol.GetUsableSymbol(this, layer);
                    if (symbol != null)
                    {
                        ((LayerTableRecord)transaction.GetObject(symbol.LayerObjectId, OpenMode.ForWrite, false, true)).Hide();
                    }

                    foreach (var subtypeLayer in layer.SubLayers.OfType<AfcWebSubtypeLayer>())
                    {
                        var symbol2 = AfaFeatureLayerSymbol.GetUsableSymbol(this, subtypeLayer);
                        if (symbol2 != null)
                        {
                            ((LayerTableRecord)transaction.GetObject(symbol2.LayerObjectId, OpenMode.ForWrite, false, true)).Hide();
                        }
                    }
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(e);
                }
            }
        }

        /// <summary>
        /// Shows again a CAD layer that was left hidden; a blank name or a layer that is not hidden
        /// does nothing.
        /// </summary>
        private void ShowHiddenLayer(string layerName, Transaction transaction)
        {
            if (string.IsNullOrWhiteSpace(layerName))
                return;
            var layer = AcadDocument.Database.GetHiddenLayer(layerName, transaction);
            if (layer == null)
                return;

            layer.UpgradeOpen();
            layer.Show();
        }
        #endregion

        // a.k.a. waitTimerElapsed
        private void MapTimerElapsed(Object sender, ElapsedEventArgs e)
        {
            if (!_documentIsActive)
                return;

            if (_pendingViewSettings == null || _pendingViewSettings.Count == 0)
                return;

            // Viewport may have changed several times during the timer countdown
            // Only display the last one
            _mapTimer.Stop();
            // Takes a snapshot so that view changes arriving during dispatch do not change the
            // collection being enumerated. The snapshot and the Clear happen together, so only
            // what was captured is dropped.
            List<DispatchViewSettings> viewportSettings;
            lock (_pendingViewSettings)
            {
                viewportSettings = new List<DispatchViewSettings>(_pendingViewSettings.Values);
                _pendingViewSettings.Clear();
            }
            foreach (var viewport in viewportSettings)
            {
                viewport.ViewDispatcher.InvokeAsync(async () =>
                {
                    await Map.DrawMapLayers(viewport.ViewDto, DrawGeoImage);
                });
            }
            // The timer restarts only after all draws are queued, so ticks do not overlap while
            // the queue is drained.
            _mapTimer.Start();
        }

        /// <summary>
        /// Pairs a queued view with the dispatcher of the thread that queued it.
        /// </summary>
        private sealed class DispatchViewSettings
        {
            public Dispatcher ViewDispatcher;
            public DocumentViewDto ViewDto;
        }
    }
}
