/*
 * Implements the feature layer service as a set of delegates that route each layer command to a
 * private static or instance method. Most handlers follow one pattern. They cast the incoming
 * document to AfaDocument and return early otherwise. They lock the AutoCAD document and turn undo
 * recording off around a transaction. They call the document, layer or tracking layer, then write
 * any outcome to the command line. Web-layer handlers also connect to the service, check
 * branch-version permissions and screen out layers with proxy objects before syncing, discarding
 * or showing attachments. Selection and zoom handlers work through the editor's pick-first
 * selection, which some of them save and restore.
 */
using ArcGISForAutoCAD.App;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.DocumentFeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Labels;
using ArcGISForAutoCAD.Sharing;
using SelectSymbol = ArcGISForCad.UI.FeatureDataset.SelectSymbol;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Services;
using ArcGISForCad.Sharing;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.Common.Progress;
using ArcGISForCad.UI.FeatureDataset.ElevateField;
using ArcGISForCad.UI.FeatureDataset.Model;
using ArcGISForCad.UI.FeatureDataset.SelectSymbol;
using ArcGISForCad.UI.FeatureDataset.View;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Windows;
using Autodesk.Windows;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Color = Autodesk.AutoCAD.Colors.Color;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.Services
{
  internal partial class AfaFeatureLayerService : IFeatureLayerService
  {
    #region Instance and IFeatureLayerService

    public static AfaFeatureLayerService Instance => new Lazy<AfaFeatureLayerService>().Value;

    /// <summary>
    /// Each interface member returns a method group or lambda, so callers invoke the delegate with
    /// the document and schema and the matching private method below does the work.
    /// </summary>
    public Action<AfcDocument, IFeatureSchema> ActivateSymbolLayer => _setCurrentLayer;
    public Func<AfcDocument, AfcDocumentFeatureLayer> AddNewDocumentFeatureLayer => _addNewDocumentFeatureLayer;
    public Action<AfcDocument, IFeatureSchema, string, string> AssignSymbol => _assignSymbol;
    public Func<AfcDocument, IFeatureSchema, string, bool> AssignSymbolLayer => _assignSymbolLayer;
    public Func<AfcDocument, AfcWebFeatureLayer, string, Task<bool>> ChangeBranchVersion => _changeBranchVersion;
    public Action<AfcDocument, IEnumerable<ModifiedFeatureDto>> CommitFeatureChanges => _commitFeatureChanges;
    public Func<AfcDocument, AfcFeatureLayer, bool> CommitFeatureLayer => _commitFeatureLayer;
    public Func<AfcDocument, InsensitiveComparisonString, bool> ContainsFeatureLayer => _containsFeatureLayer;
    public Action<AfcDocument, IFeatureSchema> CreateFeature => _createFeature;
    public Action<AfcDocument, IFeatureSchema> CreateFeatureLayerPropertyTemplate => _createFeatureLayerPropertyTemplate;
    public Func<AfcDocument, DocumentFeatureLayerDto, AfcDocumentFeatureLayer> CreateNewDocumentFeatureLayer => _createNewDocumentFeatureLayer;
    public Func<AfcDocument, IReadOnlyList<AfcWebFeatureLayer>, Task<bool>> DiscardEdits => _discardEdits;
    public Action<AfcDocument, AfcFeatureLayer, IReadOnlyList<AfcFeatureLayer>> ElevateToField => _elevateToField;
    public Func<AfcDocument, IReadOnlyList<AfcWebFeatureLayer>, bool> Extract => _extract;
    /// <summary>
    /// The document argument is ignored here; the label window is opened from the schema alone.
    /// </summary>
    public Action<AfcDocument, IFeatureSchema> GenerateLabels => (doc, selectedSchema) =>
    {
      LabelCommands.GenerateLabelWindow(selectedSchema);
    };
    public Func<AfcDocument, IFeatureSchema, IReadOnlyList<CadFeature>> GetCadFeatures => _getCadFeatures;
    public Action<AfcDocument, IFeatureSchema> Identify => IdentifyFeatureLayer;
    public Action<AfcDocument, IFeatureSchema> ManageSymbol => _manageSymbol;
    public Action<AfcDocument, IFeatureSchema> OpenAttributeTable => _openAttributeTable;
    public Func<AfcWebFeatureLayer, Task> OpenBranchVersionCreate => _openBranchVersionCreate;
    public Func<AfcWebFeatureLayer, Task> OpenBranchVersionManage => _openBranchVersionManageAsync;
    public Action<AfcWebFeatureLayer> OpenDefinitionQuerySet => _openDefinitionQuerySet;
    public Action<AfcDocument, IFeatureSchema> OpenFeatureLayerSymbolLayerAssign => _openFeatureLayerSymbolLayerAssign;
    public Func<AfcDocument, AfcFeatureLayer, AfcSubtypeLayer, Task> OpenProperties => _openProperties;
    public Action<AfcDocument, IFeatureSchema> PickLabel => _pickLabel;
    public Action<AfcDocument, IFeatureSchema, string, string> RedrawFeatures => _redrawFeatures;
    public Action<AfcDocument, IReadOnlyList<AfcFeatureLayer>, bool> RemoveFeatureLayer => _removeFeatureLayers;
    public Action<AfcDocument, AfcFeatureLayer> RemoveLabel => _removeLabel;
    public Action<AfcDocument, IFeatureSchema> SelectAllFeatures => _selectAllFeatures;
    public Action<AfcDocument, IFeatureSchema> SelectAllFeaturesAndZoom => _selectAllFeaturesAndZoom;
    public Action<AfcDocument, List<CadFeature>> SelectAndZoomFeatures => _selectAndZoomFeatures;
    public Action<AfcDocument, IFeatureSchema, EventHandler<EventArgs>> SelectByAttributes => SelectByAttributeAction;
    public Action<AfcDocument, IFeatureSchema> SelectFeatureObjects => _selectFeatureObjects;
    public Action<AfcDocument, IEnumerable<CadFeature>> SelectFeatures => _selectFeatures;
    public Action<AfcDocument, IReadOnlyList<AfcWebFeatureLayer>, bool> SetLocked => _setLocked;
    /// <summary>
    /// Sharing is handed straight to the feature sharing service's own instance, so no document
    /// cast or locking happens in this class for it.
    /// </summary>
    public Func<AfcDocument, IReadOnlyList<AfcDocumentFeatureLayer>, IReadOnlyList<AfcDocumentFeatureLayer>, Task<AfcFeatureServicePublishResponse>> ShareAsFeatureServiceAsync => AfaFeatureSharingService.Instance.ShareAsFeatureServiceAsync;
    /// <summary>
    /// Elevation support is decided by the elevate-to-field service from the layer's schema,
    /// independently of any document.
    /// </summary>
    public Func<AfcFeatureLayer, bool> SupportsElevateToField => ElevateToFieldService.SchemaSupportsElevation;
    public Func<AfcDocument, IFeatureSchema, bool> SupportsSymbolLayerActivation => _hasSymbolLayer;
    public Func<AfcDocument, IReadOnlyList<AfcWebFeatureLayer>, bool, Task> Synchronize => _synchronize;
    public Action<AfcDocument, IReadOnlyList<AfcFeatureLayer>, bool> ToggleVisibility => _toggleVisibility;
    public Func<AfcDocument, AfcDocumentFeatureLayer, string, bool> TryChangeFeatureLayerName => _tryChangeFeatureLayerName;
    public Action<AfcDocument, IFeatureSchema> ViewAttachment => _viewAttachment;
    public Func<AfcDocument, IFeatureSchema, CadFeature, Task<bool>> ViewAttachmentOnFeatureAsync => _viewAttachmentOnFeatureAsync;
    public Action<AfcDocument, IReadOnlyList<CadFeature>, AfcWebFeatureLayer> ViewRelatedItems => _viewRelatedItems;
    public Action<AfcDocument, IReadOnlyList<IFeatureSchema>> ZoomFeatureLayer => _zoomFeatureLayer;
    public Action<AfcDocument, List<CadFeature>> ZoomFeatures => _zoomFeatures;

    #endregion

    /// <summary>
    /// Opens the elevate-to-field dialog for the supported layers. It does nothing when the
    /// document is not an AfaDocument, when no layers are supported or when the document fails the
    /// service's validation.
    /// </summary>
    private void _elevateToField(AfcDocument doc, AfcFeatureLayer selectedLayer, IReadOnlyList<AfcFeatureLayer> supportedLayers)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null || !supportedLayers.Any())
        return;

      if (!ElevateToFieldService.ValidateDocumentForElevateToField(afaDoc))
        return;

      using (afaDoc.AcadDocument.LockDocument())
      {
        // Maps each supported layer to its numeric fields so the dialog can offer only fields that
        // can carry an elevation value.
        var featureLayersWithValidFields =
            supportedLayers.ToDictionary(lyr => lyr, lyr => lyr.GetNumericFields().ToList());
        var vm = new ElevateFieldViewModel(afaDoc, AfaUnitConverterService.Instance, featureLayersWithValidFields, selectedLayer);
        // When the user confirms, elevation is applied to the pick-first selection of that layer's
        // entities if any, otherwise to all of its features (see GetSelectedFeaturesOrAll).
        vm.ElevateToFieldRequested += (s, e) => { ElevateToFieldService.ElevateToFieldCommand(afaDoc, e.FeatureLayer, e.Field, e.ConversionFactor, Instance.GetSelectedFeaturesOrAll(afaDoc, e.FeatureLayer)); };
        var view = new ElevateFieldView(vm);
        // Height, MinHeight and MaxHeight are all 300, which fixes the dialog's height.
        var dw = new DialogWindow
        {
          Content = view,
          Height = 300,
          MinHeight = 300,
          MaxHeight = 300,
        };
        Application.ShowModalWindow(dw);
      }
    }

    /// <summary>
    /// Assigns a symbol type and descriptor to the schema through the symbol helper. It returns
    /// silently for a non-AfaDocument or a null schema.
    /// </summary>
    private static void _assignSymbol(AfcDocument afcDoc, IFeatureSchema featureSchema, string symbolType, string symbolDescriptor)
    {
      AfaDocument afaDoc = afcDoc as AfaDocument;
      if (afaDoc == null || featureSchema == null)
        return;

      AfaFeatureLayerSymbol.AssignSymbolType(afaDoc, featureSchema, symbolType, symbolDescriptor);
    }

    /// <summary>
    /// Binds a CAD layer to a web feature schema; a subtype layer is resolved to its parent web
    /// layer first. It returns false when the document is not an AfaDocument or no web layer can be
    /// found, including for document feature layers.
    /// </summary>
    private static bool _assignSymbolLayer(AfcDocument afcDoc, IFeatureSchema featureSchema, string symbolLayer)
    {
      AfaDocument afaDoc = afcDoc as AfaDocument;
      AfcWebSubtypeLayer subtypeLayer = featureSchema as AfcWebSubtypeLayer;
      AfcWebFeatureLayer webFeatureLayer = subtypeLayer == null
        ? featureSchema as AfcWebFeatureLayer
        : subtypeLayer.Parent as AfcWebFeatureLayer;
      if (afaDoc == null || webFeatureLayer == null)
        return false;

      // The parent's lock state is passed so the CAD layer matches it. The parent web layer itself
      // is passed only for subtypes and is null for a top-level layer.
      return afaDoc.AfaTrackingLayerManager.SetCadLayerForFeatureSchema(featureSchema, symbolLayer, webFeatureLayer.IsLocked, subtypeLayer == null ? null : webFeatureLayer);
    }

    /// <summary>
    /// Switches a web layer to another branch version. It connects if needed, fetches and checks
    /// the branch details, sets the branch, then discards local edits so the drawing is redrawn
    /// from the new branch. It returns false at the first step that fails.
    /// </summary>
    private async Task<bool> _changeBranchVersion(AfcDocument doc, AfcWebFeatureLayer webFeatureLayer, string newBranchName)
    {
      var afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return false;

      if (!webFeatureLayer.IsConnected)
        await webFeatureLayer.ConnectAsync(true);

      // Getting branch details from service
      var branchVersionDetails = await webFeatureLayer.GetBranchDetails(newBranchName);
      // An empty details object means the branch could not be resolved, so nothing is changed.
      if (branchVersionDetails.IsEmpty)
        return false;
      // Called with forEditing left false, so this accepts any non-empty branch, whether or not
      // the user can edit it.
      if (!BranchValidatePermissions(branchVersionDetails, webFeatureLayer.Name))
        return false;

      // Setting new branch version
      if (!webFeatureLayer.SetBranchVersion(branchVersionDetails))
        return false;

      // Discarding local edits since we're switching branch versions
      var layersToDiscard = new List<AfcWebFeatureLayer>() { webFeatureLayer };
      // The result of the discard, including its network and proxy checks, becomes the result of
      // the whole switch.
      return await _discardEdits(afaDoc, layersToDiscard);
    }

    /// <summary>
    /// Saves attribute edits of modified features in one transaction with undo recording off, then
    /// marks the document modified.
    /// </summary>
    private static void _commitFeatureChanges(AfcDocument doc, IEnumerable<ModifiedFeatureDto> modifiedFeatures)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;
      using (afaDoc.AcadDocument.LockDocument())
      {
        afaDoc.AcadDocument.Database.DisableUndoRecording(true);
        using (var tran = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
        {
          // Only features that have attribute edits and are not read-only are saved; any other
          // entry is skipped.
          foreach (ModifiedFeatureDto mod in modifiedFeatures.Where(x => x.Feature.HasAttributeEdits && !x.Feature.IsReadOnly))
          {
            AfaCadFeature afaAfaCadFeature = mod.Feature as AfaCadFeature;
            IFeatureSchema schema = mod.FeatureSchema;
            // Features that are not AfaCadFeature are skipped by the null-conditional call rather
            // than failing.
            afaAfaCadFeature?.SaveAttributes(schema, tran);
          }

          tran.Commit();
        }
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
        afaDoc.MarkAsModified();
      }
    }

    /// <summary>
    /// Commits one feature layer into the drawing database and returns the document's result. It
    /// returns false for a non-AfaDocument or a null layer.
    /// </summary>
    private static bool _commitFeatureLayer(AfcDocument doc, AfcFeatureLayer featureLayer)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return false;
      if (featureLayer == null)
        return false;

      using (afaDoc.AcadDocument.LockDocument())
      {
        using (var tran = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
        {
          afaDoc.AcadDocument.Database.DisableUndoRecording(true);
          // The commit runs inside the transaction and the transaction is committed before undo
          // recording is restored, so the layer's changes are written even when the result is
          // false.
          var result = afaDoc.CommitFeatureLayer(featureLayer, afaDoc.AcadDocument.Database, tran);
          tran.Commit();
          afaDoc.AcadDocument.Database.DisableUndoRecording(false);
          afaDoc.MarkAsModified();
          return result;
        }
      }
    }

    /// <summary>
    /// Name lookup is delegated to the document; a non-AfaDocument simply reports false.
    /// </summary>
    private static bool _containsFeatureLayer(AfcDocument doc, InsensitiveComparisonString featureLayerName)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      return afaDoc != null && afaDoc.ContainsFeatureLayer(featureLayerName);
    }

    /// <summary>
    /// Starts interactive placement of a new feature for point, polyline or polygon schemas. Other
    /// geometry types get a message and nothing is drawn.
    /// </summary>
    private static void _createFeature(AfcDocument doc, IFeatureSchema featureSchema)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null || featureSchema == null)
        return;

      var supportedGeometryTypes = new List<GeometryType> { GeometryType.Point, GeometryType.Polyline, GeometryType.Polygon };
      if (!supportedGeometryTypes.Contains(featureSchema.GeometryType))
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_UnsupportedGeometryType);
        return;
      }

      // A usable symbol must exist and its layer must become current before placement. If either
      // step fails, the user is told the symbol layer is unavailable and no prompt is started.
      var symbol = AfaFeatureLayerSymbol.GetUsableSymbol(doc, featureSchema);
      if (symbol == null || !symbol.MakeLayerCurrent(afaDoc))
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_UnavailableSymbolLayer);
        return;
      }

      // The default branch cannot be reached after the check above but keeps the same message if
      // the supported list and this switch ever differ.
      switch (featureSchema.GeometryType)
      {
        case GeometryType.Point:
          FeaturePlacer.CreateFeaturePoint(afaDoc, symbol);
          break;
        case GeometryType.Polyline:
          FeaturePlacer.CreateFeaturePolyline(afaDoc, symbol);
          break;
        case GeometryType.Polygon:
          FeaturePlacer.CreateFeaturePolygon(afaDoc, symbol);
          break;
        default:
          DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_UnsupportedGeometryType);
          break;
      }
    }

    /// <summary>
    /// Saves the schema's properties as a template in the document's template collection, replacing
    /// any entry it matches, then confirms with a message box. The document is used as given
    /// without a cast.
    /// </summary>
    private static void _createFeatureLayerPropertyTemplate(AfcDocument doc, IFeatureSchema featureSchema)
    {
      doc.FeatureLayerPropertyTemplateCollection.AddOrReplace(WebFeatureLayerExtensions.ExtractFeatureLayerPropertyTemplate(featureSchema));
      DisplayMessageService.AfaMessageBox.Show(Strings.WebFeatureLayerProperties_UI_TemplateSaved, null, Strings.WebFeatureLayerProperties_UI_TemplateSavedSuccess);
    }

    /// <summary>
    /// Prepares layers for discarding edits. All given layers are connected and any connection
    /// errors are reported. Layers that still hold proxy objects are dropped with a message. The
    /// result keeps only layers that are connected and pass the branch permission check. It returns
    /// an empty list when nothing connected.
    /// </summary>
    private static async Task<IReadOnlyList<AfcWebFeatureLayer>> ValidateForDiscardEdits(IReadOnlyList<AfcWebFeatureLayer> featureLayers)
    {
      var connectedLayers = await ConnectLayers(featureLayers);

      // Render message showing connection errors
      foreach (var l in featureLayers) if (!string.IsNullOrWhiteSpace(l.ConnectErrorMessage)) DisplayMessageService.CommandLineMessageService.WriteMessage($"{l.Name} : {l.ConnectErrorMessage}");

      if (!connectedLayers.Any())
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.WebFeatureLayer_NoConnectedLayersFound);
        return new List<AfcWebFeatureLayer>();
      }

      // ValidateEntities keeps the layers with no proxy objects. The loop below reports the
      // connected layers that were removed, matched by service URI.
      IReadOnlyList<AfcWebFeatureLayer> validWebLayers = ValidateEntities(connectedLayers, FeatureSelectionUtilities.EntitySelectionCriteria.ProxyObjectsPresent);
      foreach (var p in connectedLayers.Where(p => !validWebLayers.Any(p2 => p2.ServiceUri.Equals(p.ServiceUri))))
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage($"{p.Name} : {Strings.WebFeatureLayer_ProxyPresentError}");
      }
      // BranchValidatePermissions with the default forEditing=false rejects layers that are
      // disconnected or that support branch versions but have empty branch details.
      return validWebLayers.Where(x => x.IsConnected && BranchValidatePermissions(x)).ToList();
    }

    /// <summary>
    /// Discards the local edits of the given layers by removing their features
    /// from the database and re-drawing them from the service.
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="featureLayers"></param>
    private static async Task<bool> _discardEdits(AfcDocument doc, IReadOnlyList<AfcWebFeatureLayer> featureLayers)
    {
      // The pattern match both tests and casts the document.
      if (!(doc is AfaDocument afaDoc))
        return false;
      // The network check runs before anything is locked, and a failed check returns false.
      if (!AppUtilities.CheckNetwork(true))
        return false;

      // The status bar message, command helper and document lock stay in place until validation,
      // removal and redraw have all finished.
      using (new AfaStatusBarMessage(Strings.WebFeatureLayer_DiscardingEdits))
      using (new CommandHelper())
      using (afaDoc.AcadDocument.LockDocument())
      {
        // If validation leaves no layers, the method returns false before undo recording is
        // switched off.
        var validLayers = await ValidateForDiscardEdits(featureLayers);
        if (!validLayers.Any())
          return false;

        // Undo recording stays off across every layer. Both the failure path and the normal end
        // switch it back on.
        afaDoc.AcadDocument.Database.DisableUndoRecording(true);
        foreach (AfcWebFeatureLayer f in validLayers)
        using (new AfaStatusBarMessage($"{Strings.WebFeatureLayer_DiscardingEdits} - {f.Name}"))
        {
          try
          {
            // Local features are removed first and then drawn again from the service, so any local
            // edit is replaced by the service's current state.
            f.RemoveFromDatabase(afaDoc);

            var drawnIds = f.DrawIntoDatabase(afaDoc);
            var featuresCountRedrawn = drawnIds.Count;

            // The number of object ids returned by the redraw is reported as the count of features
            // redrawn.
            DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.FeatureServiceCommands_FeaturesRedrawn, featuresCountRedrawn));
          }
          catch (Exception e)
          {
            // A failure stops processing at this layer. Layers already redrawn keep their new
            // state, and the method returns false.
            DisplayMessageService.CommandLineMessageService.WriteExceptionMessage(e);
            afaDoc.AcadDocument.Database.DisableUndoRecording(false);
            return false;
          }
        }
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
        return true;
      }
    }

    /// <summary>
    /// Extracts each given web layer inside one transaction and writes each layer's name to the
    /// command line. It returns false only for a null list or a non-AfaDocument, otherwise true.
    /// </summary>
    private static bool _extract(AfcDocument doc, IReadOnlyList<AfcWebFeatureLayer> webFeatureLayers)
    {
      if (webFeatureLayers == null)
        return false;
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return false;

      using (afaDoc.AcadDocument.LockDocument())
      {
        afaDoc.AcadDocument.Database.DisableUndoRecording(true);
        using (var tran = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
        {
          foreach (AfcWebFeatureLayer featureLayer in webFeatureLayers)
          {
            // Every layer shares the same transaction, so all extractions are committed together
            // at the end.
            afaDoc.ExtractWebFeatureLayer(featureLayer, tran);
            DisplayMessageService.CommandLineMessageService.WriteMessage(featureLayer.Name);
          }
          tran.Commit();
        }
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
        afaDoc.MarkAsModified();
        return true;
      }
    }

    /// <summary>
    /// Builds CadFeature objects for every entity of the schema inside a locked, undo-free
    /// transaction. It returns null rather than an empty list when the document is not an
    /// AfaDocument.
    /// </summary>
    private static IReadOnlyList<CadFeature> _getCadFeatures(AfcDocument afcDocument, IFeatureSchema schema)
    {
      var afaDoc = afcDocument as AfaDocument;
      if (afaDoc == null)
        return null;

      IReadOnlyList<CadFeature> result;
      using (afaDoc.AcadDocument.LockDocument())
      {
        afaDoc.AcadDocument.Database.DisableUndoRecording(true);
        using (var tran = afaDoc.AcadDocument.TransactionManager.StartTransaction())
        {
          result = FeatureLayerUtils.BuildCadFeatures(schema, afaDoc, tran);
          tran.Commit();
        }
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
      }
      return result;
    }

    /// <summary>
    /// Reports whether the symbol helper can find a usable symbol for the schema; a non-AfaDocument
    /// is passed on as null.
    /// </summary>
    private static bool _hasSymbolLayer(AfcDocument doc, IFeatureSchema featureSchema)
    {
      return AfaFeatureLayerSymbol.GetUsableSymbol(doc as AfaDocument, featureSchema) != null;
    }

    /// <summary>
    /// Opens the symbol selector for point layers only; other geometry types and null inputs return
    /// without a message.
    /// </summary>
    private static void _manageSymbol(AfcDocument doc, IFeatureSchema featureLayer)
    {
      if ((doc as AfaDocument) == null)
        return;

      if (featureLayer == null)
        return;

      if (featureLayer.GeometryType != GeometryType.Point)
        return;

      // Option sets are keyed by the display name of each symbol type. Automatic and Point take no
      // extra option. Insert lists block names. CogoPoint takes a prefix string.
      var options = new Dictionary<string, SelectSymbol.ElementOptions>();
      var automaticOptions = new SelectSymbol.ElementOptions
      {
        SupportsOptions = false,
        OptionList = new List<string>(),
        OptionPrompt = string.Empty,
        DefaultOption = string.Empty
      };
      options[AfaSymbolTypeEnum.Automatic.DisplayName] = automaticOptions;

      // Block names come from the active document's database, sorted alphabetically, so the first
      // name is the default block when none was chosen before.
      var symbolNames = (from q in Active.AfaDoc.AcadDocument.Database.GetBlockNames() orderby q select q).ToList();

      // The Insert option is only offered when the drawing has at least one block.
      if (symbolNames.Any())
      {
        var insertPointSymbol = new SelectSymbol.ElementOptions
        {
          SupportsOptions = true,
          OptionList = symbolNames,
          OptionPrompt = Strings.SymbolSelector_PromptChooseBlock,
          DefaultOption = (string)featureLayer.Symbol.SymbolType == AfaPointSymbolTypeEnum.Insert.DisplayName ? featureLayer.Symbol.SymbolDescriptor.ToString() : symbolNames[0],
        };
        options[AfaPointSymbolTypeEnum.Insert.DisplayName] = insertPointSymbol;
      }

      var cogoPointOptions = new SelectSymbol.ElementOptions
      {
        SupportsOptions = true, // User should be able to select a prefix string to filter Cogo points
        OptionList = new List<string>(),
        OptionPrompt = Strings.SymbolSelector_PromptCogoPrefix,
        DefaultOption = (string)featureLayer.Symbol.SymbolType == AfaPointSymbolTypeEnum.CogoPoint.DisplayName ? featureLayer.Symbol.SymbolDescriptor : featureLayer.Name,
      };
      options[AfaPointSymbolTypeEnum.CogoPoint.DisplayName] = cogoPointOptions;

      var pointOptions = new SelectSymbol.ElementOptions
      {
        SupportsOptions = false,
        OptionList = new List<string>(),
        OptionPrompt = string.Empty,
        DefaultOption = string.Empty
      };
      options[AfaPointSymbolTypeEnum.Point.DisplayName] = pointOptions;

      // A blank symbol type is normalized to Automatic before the view model gets it as the
      // initial selection, and a blank descriptor is normalized to an empty string.
      if (string.IsNullOrWhiteSpace(featureLayer.Symbol.SymbolType))
        featureLayer.Symbol.SymbolType = AfaSymbolTypeEnum.Automatic.DisplayName;
      if (string.IsNullOrWhiteSpace(featureLayer.Symbol.SymbolDescriptor))
        featureLayer.Symbol.SymbolDescriptor = string.Empty;

      var vm = new SelectSymbol.SelectSymbolViewModel(doc, featureLayer, options, featureLayer.Symbol.SymbolType);
      var view = new SelectSymbol.SelectSymbolView(vm);
      Application.ShowModalWindow(Application.MainWindow.Handle, view);
    }

    /// <summary>
    /// Opens the attribute table for a layer or a subtype. A subtype is resolved to its parent
    /// feature layer, and the subtype is passed along so the table can show that subtype.
    /// </summary>
    private static void _openAttributeTable(AfcDocument doc, IFeatureSchema featureSchema)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      AfcFeatureLayer featureLayer = featureSchema as AfcFeatureLayer;
      AfcSubtypeLayer subtypeLayer = featureSchema as AfcSubtypeLayer;
      if (featureLayer == null && subtypeLayer != null)
        featureLayer = subtypeLayer.Parent as AfcFeatureLayer;

      var database = afaDoc.AcadDocument.Database;
      using (afaDoc.AcadDocument.LockDocument())
      {
        afaDoc.AcadDocument.Database.DisableUndoRecording(true);
        using (var tran = database.TransactionManager.StartTransaction())
        {
          // Only one layer is passed. When the schema is neither a feature layer nor a subtype,
          // that entry is null.
          FeatureLayerCommands.LayerAttributes(afaDoc, tran, new List<AfcFeatureLayer>() { featureLayer }, subtypeLayer);

          tran.Commit();
        }
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
      }
    }

    /// <summary>
    /// Both branch-version handlers forward to the feature layer commands and await them so callers
    /// can await completion.
    /// </summary>
    private static async Task _openBranchVersionManageAsync(AfcWebFeatureLayer webFeatureLayer)
    {
      await FeatureLayerCommands.ManageBranchVersionCommand(webFeatureLayer);
    }

    private static async Task _openBranchVersionCreate(AfcWebFeatureLayer webFeatureLayer)
    {
      await FeatureLayerCommands.CreateBranchVersionCommand(webFeatureLayer);
    }

    private static void _openDefinitionQuerySet(AfcWebFeatureLayer featureSchema)
    {
      FeatureLayerCommands.FeatureLayerDefinitionQuerySet(featureSchema);
    }

    /// <summary>
    /// Opens the symbol layer assignment command for the schema; a non-AfaDocument returns
    /// silently.
    /// </summary>
    private static void _openFeatureLayerSymbolLayerAssign(AfcDocument doc, IFeatureSchema featureSchema)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;
      FeatureLayerCommands.FeatureLayerSymbolLayerAssign(afaDoc, featureSchema);
    }

    /// <summary>
    /// Opens the properties dialog for a layer and an optional subtype. Web layers get the web
    /// properties view after connecting, and other layers get the plain feature layer view.
    /// </summary>
    private static async Task _openProperties(AfcDocument doc, AfcFeatureLayer featureLayer, AfcSubtypeLayer subLayer = null)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      using (afaDoc.AcadDocument.LockDocument())
      {
        afaDoc.AcadDocument.Database.DisableUndoRecording(true);

        using (var tran = afaDoc.AcadDocument.TransactionManager.StartTransaction())
        {
          // The composite condition settings are built from the drawing and stored in the static
          // ConditionDto.Instance before either dialog opens, so the dialog reads settings that
          // match the current document.
          ConditionDto.Instance = afaDoc.CreateCompositeConditionSettings(tran);
          tran.Commit();
        }

        if (featureLayer is AfcWebFeatureLayer webFeatureLayer)
        {
          // The web layer is connected before its view model is created; the result of the connect
          // is not checked.
          await webFeatureLayer.ConnectAsync(true);
          Application.ShowModalWindow(new WebFeatureLayerPropertiesView(new FeatureLayerViewModel(doc, featureLayer, subLayer)));
        }
        else
        {
          Application.ShowModalWindow(new FeatureLayerView(new FeatureLayerViewModel(doc, featureLayer, subLayer)));
        }
        // Undo recording stays off while the modal dialog is open and is switched back on once it
        // closes.
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
      }
    }

    /// <summary>
    /// Lets the user pick a field and then place a label for the layer. It stops with a message
    /// when the layer does not support labels or has no label-capable fields.
    /// </summary>
    private static void _pickLabel(AfcDocument doc, IFeatureSchema featureLayer)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null || featureLayer == null)
        return;

      using (afaDoc.AcadDocument.LockDocument())
      {
        afaDoc.AcadDocument.Database.DisableUndoRecording(true);
        using (var tran = Active.Database.TransactionManager.StartTransaction())
        {
          using (var commandHelper = new CommandHelper())
          {
            if (!featureLayer.SupportsLabeling)
            {
              DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.GenerateLabel_NoSupportedFieldsFound);
              // These early returns leave the using blocks without committing, so undo recording
              // is restored here by hand.
              afaDoc.AcadDocument.Database.DisableUndoRecording(false);
              return;
            }

            var fields = featureLayer.GetFieldsThatSupportLabels().ToList();
            if (!fields.Any())
            {
              DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.GenerateLabel_NoSupportedFieldsFound);
              afaDoc.AcadDocument.Database.DisableUndoRecording(false);
              return;
            }

            // The keyword prompt may return null on cancel. The layer is still unlocked and
            // relocked, but no label is picked.
            var field = commandHelper.PromptKeyword(Strings.FeatureLayerCommands_SelectField, fields);

            // The tracking layer's lock state is read before LayerUnlock changes it, so the picker
            // knows whether the layer was locked originally. It counts as unlocked when there is
            // no tracking layer.
            bool wasLocked = afaDoc.AfaTrackingLayerManager.GetTrackingLayer(featureLayer)?.GetLayerTableRecord(tran).IsLocked ?? false;

            using (new LayerUnlock(featureLayer, afaDoc, tran))
            {
              if (field != null)
              {
                // Pick label
                Labels.LabelPicker.PickLabel(featureLayer, field, wasLocked, afaDoc, tran);
              }
            }
          }

          tran.Commit();
        }
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
      }
    }

    /// <summary>
    /// Redraws point features with a newly chosen symbol, then refreshes the screen and marks the
    /// document modified.
    /// </summary>
    private static void _redrawFeatures(AfcDocument afcDoc, IFeatureSchema featureSchema, string symbolType, string symbolName)
    {
      AfaDocument afaDoc = afcDoc as AfaDocument;
      if (afaDoc == null)
        return;

      // The layer's features are redrawn, only the picked ones when there is a pick-first
      // selection, grouped by subtype schema.
      var idsPerSchema = featureSchema.GetEntityIdsPerSubtypeFromSelected(afaDoc);
      // An empty map means the layer, or the pick-first selection, holds no features, so nothing
      // is redrawn.
      if (!idsPerSchema.Any())
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
        return;
      }

      // The symbol is built once from the requested type and name. A null result means the
      // combination is invalid for this schema and nothing is changed.
      var symbol = AfaFeatureLayerSymbol.CreatePointSymbol(afaDoc, (InsensitiveComparisonString)symbolType, (InsensitiveComparisonString)symbolName, featureSchema);
      if (symbol == null)
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayer_InvalidSymbol);
        return;
      }

      foreach (IFeatureSchema schema in idsPerSchema.Keys)
      {
        // With Automatic, each subtype schema gets its own usable symbol instead of the shared
        // one. For example, two subtypes can end up with two different symbols, while an explicit
        // block choice applies the same symbol to both.
        if (symbolType == AfaSymbolTypeEnum.Automatic.DisplayName)
          symbol = AfaFeatureLayerSymbol.GetUsableSymbol(afaDoc, schema);
        EntityUtilities.ReplacePointFeaturesWithNewSymbol(afaDoc, idsPerSchema[schema], symbol, schema);
      }

      // The screen is only updated when this document is the active one.
      if (afaDoc.AcadDocument.IsActive)
        afaDoc.AcadDocument.Editor.UpdateScreen();
      afaDoc.MarkAsModified();
      DisplayMessageService.CommandLineMessageService.WriteMessage(featureSchema.Name + ": " + Strings.FeatureLayer_SymbolAppliedToLayer);
    }

    /// <summary>
    /// Removes layers from the map, and for web layers also removes their drawn features and their
    /// user-defined type domain. When confirm is true, the user is asked once for the whole set and
    /// again for each web layer with pending edits.
    /// </summary>
    private static void _removeFeatureLayers(AfcDocument doc, IReadOnlyList<AfcFeatureLayer> featureLayers, bool confirm)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null || featureLayers == null || featureLayers.Count == 0)
        return;

      if (confirm)
      {
        // With more than one layer, the dialog uses the remove-all title and text. For example,
        // two layers selected shows the remove-all wording, one shows the single remove wording.
        bool allowAll = featureLayers.Count > 1;
        TaskDialog confirmationDialog = new TaskDialog
        {
          MainIcon = (TaskDialogIcon)ushort.MaxValue,
          WindowTitle = allowAll ? Strings.RemoveAll : Strings.Remove,
          ContentText = allowAll ? Strings.RemoveAll_Layer_Confirm : Strings.Remove_Layer_Confirm,
          AllowDialogCancellation = false,
          CanBeMinimized = false,
          CommonButtons =
              TaskDialogCommonButtons.Yes |
              TaskDialogCommonButtons.No
        };
        int button = confirmationDialog.Show(Application.MainWindow.Handle);
        // Any answer other than Yes cancels the whole removal before anything is touched.
        if (button != (int)TaskDialogResult.Yes)
          return;
      }

      bool changesMade = false;

      using (afaDoc.AcadDocument.LockDocument())
      {
        afaDoc.AcadDocument.Database.DisableUndoRecording(true);
        foreach (AfcFeatureLayer layer in featureLayers)
        {
          if (layer is AfcWebFeatureLayer webFeatureLayer)
          {
            // Pending edits are counted in a short transaction of their own that is committed at
            // once, so the dialog below opens with no transaction holding objects.
            using (var tran = afaDoc.AcadDocument.TransactionManager.StartTransaction())
            {
              bool hasPendingEdits = webFeatureLayer.PendingEditCount(afaDoc, tran) > 0;
              tran.Commit();

              if (confirm && hasPendingEdits)
              {
                TaskDialog confirmationDialog = new TaskDialog
                {
                  MainIcon = (TaskDialogIcon)ushort.MaxValue,
                  WindowTitle = Strings.TableOfContents_RemoveLayer,
                  MainInstruction = Strings.FeatureLayer_HasPendingEdits,
                  ContentText = $"{webFeatureLayer.Name}: {Strings.Remove_Layer_Confirm}",
                  AllowDialogCancellation = false,
                  CanBeMinimized = false,
                  CommonButtons =
                    TaskDialogCommonButtons.Yes |
                    TaskDialogCommonButtons.No
                };
                int button = confirmationDialog.Show(Application.MainWindow.Handle);
                // Declining here skips only this layer; the remaining layers are still processed.
                if (button != (int)TaskDialogResult.Yes)
                  continue;
              }
            }

            webFeatureLayer.RemoveFromDatabase(afaDoc);
            afaDoc.DomainCollection.DeleteDomain(webFeatureLayer.UserDefinedTypeDomainName);
          }

          // Non-web layers reach this point directly and are only removed from the map.
          afaDoc.Map.RemoveLayer(layer);
          changesMade = true;
        }
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
      }

      // The document is marked modified only when at least one layer was actually removed.
      if (changesMade)
        afaDoc.MarkAsModified();
    }

    /// <summary>
    /// Removes the labels of one chosen field from features the user picks. Labels are highlighted
    /// while the user picks, and the number of features changed is reported.
    /// </summary>
    private static void _removeLabel(AfcDocument doc, AfcFeatureLayer featureLayer)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      using (afaDoc.AcadDocument.LockDocument())
      {
        using (var commandHelper = new CommandHelper())
        {
          // The label support check and the field prompt both run before undo recording is
          // switched off, so these early returns need no cleanup.
          if (!featureLayer.SupportsLabeling)
          {
            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommands_NoFieldsSupportingLabeling);
            return;
          }

          var fields = featureLayer.GetFieldsThatSupportLabels().ToList();
          var field = commandHelper.PromptKeyword(Strings.FeatureLayerCommands_SelectField, fields);
          if (field == null)
          {
            DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.Command_Cancelled));
            return;
          }

          afaDoc.AcadDocument.Database.DisableUndoRecording(true);
          using (var tran = Active.Database.TransactionManager.StartTransaction())
          {
            // All of the layer's features are built up front so the highlighter can mark their
            // existing labels for the chosen field.
            var features = featureLayer.GetEntityObjectIds(afaDoc).Select(id => new AfaCadFeature(id, afaDoc, featureLayer, tran)).ToList();

            if (!features.Any())
            {
              DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.FeatureLayerCommand_NoFeaturesFound));
              // The transaction is committed and undo recording restored by hand, because the
              // return skips the normal end of the block.
              tran.Commit();
              afaDoc.AcadDocument.Database.DisableUndoRecording(false);
              return;
            }

            // The layer is unlocked and labels highlighted only while picking; both are undone
            // when these usings close, before the transaction commits.
            using (new LayerUnlock(featureLayer, afaDoc, tran))
            using (new FeatureLayer.LabelHighlighter(features, field, afaDoc.DashedLineStyle, tran))
            {
              var pickResults = commandHelper.PromptFeatures(featureLayer, tran, out var promptStatus);

              if (promptStatus == PromptStatus.Cancel)
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
              else if (promptStatus == PromptStatus.OK)
              {
                var pickedFeatures = pickResults.Select(id => new AfaCadFeature(id, afaDoc, featureLayer, tran)).ToList();

                if (pickedFeatures.Any())
                {
                  int count = 0;
                  foreach (var feature in pickedFeatures)
                  {
                    // A feature is counted and its labels saved only when it actually had a label
                    // for that field. For example, picking five features of which three had the
                    // label reports 3.
                    if (feature.RemoveFieldLabel(field.FieldName, featureLayer, tran))
                    {
                      count++;
                      feature.SaveLabels(featureLayer, tran);
                    }
                  }
                  DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.Label_RemoveCount, count, field.FieldName));
                }
              }
              else
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
            }
            tran.Commit();
            afaDoc.AcadDocument.Database.DisableUndoRecording(false);
          }
        }
      }
    }

    /// <summary>
    /// Selects every entity of the layer through the shared layer-select command while the document
    /// is locked.
    /// </summary>
    private static void _selectAllFeatures(AfcDocument doc, IFeatureSchema featureLayer)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      using (afaDoc.AcadDocument.LockDocument())
      {
        FeatureLayerCommands.LayerSelect(new IFeatureSchema[] { featureLayer }, afaDoc);
      }
    }

    /// <summary>
    /// Makes all of the layer's entities the pick-first selection, then zooms. It returns with a
    /// message when the layer has none.
    /// </summary>
    private static void _selectAllFeaturesAndZoom(AfcDocument doc, IFeatureSchema featureLayer)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      using (afaDoc.AcadDocument.LockDocument())
      {
        var solids = featureLayer.GetEntityIds(afaDoc);
        if (!solids.Any())
        {
          DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
          return;
        }

        afaDoc.AcadDocument.Editor.SetImpliedSelection(solids.ToArray());
        Utils.RedrawGrips();
        // The zoom is called while the layer's entities are the implied selection, the same order
        // _zoomToObjectIds uses.
        Utils.ZoomObjects(false);

        DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.FeatureLayer_EntitiesSelected, solids.Count));
      }
    }

    /// <summary>
    /// Sets the selection first and then zooms, so the zoom works on the features just selected. If
    /// _selectFeatures finds no ids it only prints its message, and the zoom still runs on whatever
    /// selection exists.
    /// </summary>
    private static void _selectAndZoomFeatures(AfcDocument doc, List<CadFeature> features)
    {
      _selectFeatures(doc, features);
      Utils.ZoomObjects(false);
      Utils.RedrawGrips();
    }

    private static void _selectFeatureObjects(AfcDocument doc, IFeatureSchema featureSchema)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      PromptForFeatureEntities(afaDoc, featureSchema);
    }

    /// <summary>
    /// Maps the features to entity ids and makes them the pick-first selection. No matching ids
    /// gives a message and leaves the selection unchanged.
    /// </summary>
    private static void _selectFeatures(AfcDocument doc, IEnumerable<CadFeature> features)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      var ids = afaDoc.GetEntityIds(features);
      if (!ids.Any())
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
        return;
      }

      afaDoc.AcadDocument.Editor.SetImpliedSelection(ids.ToArray());
      Utils.RedrawGrips();
    }

    /// <summary>
    /// The current feature layer will be the symbol layer
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="featureSchema"></param>
    private static void _setCurrentLayer(AfcDocument doc, IFeatureSchema featureSchema)
    {
      // Both the editing check and the symbol lookup must pass before the symbol's layer is made
      // current. Each failure only prints a message.
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null || featureSchema == null)
        return;

      if (!featureSchema.SupportsFeatureEdits)
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_EditingNotSupported);
        return;
      }

      var symbol = AfaFeatureLayerSymbol.GetUsableSymbol(afaDoc, featureSchema);
      if (symbol == null)
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoSymbolLayerFound);
        return;
      }
      if (!symbol.MakeLayerCurrent(afaDoc))
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoSymbolLayerFound);
      }
    }

    /// <summary>
    /// Set the feature layer as editable or not.
    /// If editable, downloaded features may be modified locally, and sync back to the source feature layer
    /// </summary>
    /// <param name="doc"></param>
    /// <param name="featureLayers"></param>
    /// <param name="readOnly"></param>
    private static void _setLocked(AfcDocument doc, IReadOnlyList<AfcWebFeatureLayer> featureLayers, bool readOnly)
    {
      var afaDoc = doc as AfaDocument;
      if (afaDoc == null || featureLayers == null || !featureLayers.Any())
        return;

      using (new CommandHelper())
      {
        foreach (AfcWebFeatureLayer webFeatureLayer in featureLayers)
        {
          // Unlocking a layer whose service does not support editing ends the whole call, so
          // layers after it in the list are left as they were.
          if (!readOnly && !webFeatureLayer.ServiceSupportsEditing)
          {
            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_EditingNotSupported);
            return;
          }

          using (afaDoc.AcadDocument.LockDocument())
          {
            using (var tran = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
            {
              // A layer with pending edits cannot be locked; it gets a message and stays unlocked
              // while the loop goes on.
              if (readOnly && webFeatureLayer.PendingEditCount(afaDoc, tran) != 0)
              {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_LockedPendingEdits);
              }
              else
              {
                webFeatureLayer.SetLocked(readOnly, afaDoc, tran);
              }

              tran.Commit();
            }
          }
        }
      }
    }

    /// <summary>
    /// Sends locally modified features of the layer to the service and returns the layer's count.
    /// Failures are added to errLog.
    /// </summary>
    private static int UpdateFeatures(AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, List<WebFeatureErrorRecord> errLog, Transaction transaction)
    {
      return featureLayer.SynchronizeModifiedFeatures(afaDoc, errLog, transaction);
    }

    /// <summary>
    /// Appends the records to the layer's tracking layer so those features are recorded as
    /// auto-tracked.
    /// </summary>
    private static void UpdateTrackedFeatures(List<WebFeatureRecord> newFeatures, IFeatureSchema featureLayer, AfaDocument afaDoc)
    {
      var tracker = afaDoc.AfaTrackingLayerManager.GetTrackingLayer(featureLayer);
      tracker.AppendToAutoTrackedFeatureRecords(newFeatures);
    }

    /// <summary>
    /// Sends new local features to the service, then registers the returned records with the
    /// tracking layer. Without that step the added features would not be listed as tracked.
    /// </summary>
    private static List<WebFeatureRecord> AddFeatures(AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, List<WebFeatureErrorRecord> errLog, Transaction transaction)
    {
      List<WebFeatureRecord> resultRecords = featureLayer.SynchronizeNewFeatures(afaDoc, errLog, transaction);

      UpdateTrackedFeatures(resultRecords, featureLayer, afaDoc);

      return resultRecords;
    }

    /// <summary>
    /// Builds one change summary per web layer, in input order, with the pending additions,
    /// deletions and updates and the layer's geometry capabilities.
    /// </summary>
    internal static FeatureLayerChange[] GetFeatureLayerSynchronizationChanges(AfaDocument afaDoc, IReadOnlyList<AfcWebFeatureLayer> webFeatureLayers)
    {
      FeatureLayerChange[] list = new FeatureLayerChange[webFeatureLayers.Count];

      using (afaDoc.AcadDocument.LockDocument())
      {
        using (var tran = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
        {
          try
          {
            for (int i = 0; i < webFeatureLayers.Count; i++)
            {
              AfcWebFeatureLayer featureLayer = webFeatureLayers[i];
              // Label edits are pushed into the features first, so the pending counts taken next
              // include them.
              featureLayer.UpdateFeaturesFromLabels(afaDoc, tran);
              list[i] =
                  new FeatureLayerChange
                  {
                    LayerName = featureLayer.Name,
                    SupportsCurves = featureLayer.HasCurves,
                    SupportsZ = featureLayer.HasZ,
                    SupportsM = featureLayer.HasM,
                    Additions = featureLayer.PendingAdditionCounts(afaDoc, tran),
                    Deletions = featureLayer.PendingDeletionCount(afaDoc, tran),
                    Updates = featureLayer.PendingUpdateCount(afaDoc, tran),
                  };
            }
          }
          catch (Exception e)
          {
            // A failure is only logged. Entries for the failing layer and all later ones stay null
            // in the returned array.
            e.LogDebug();
          }
          finally
          {
            // The transaction is committed even after a failure, so label updates already applied
            // to earlier layers are kept.
            tran.Commit();
          }
        }
      }

      return list;
    }

    /// <summary>
    /// Collects the entity ids of all given schemas and zooms to them together. It returns with a
    /// message if none of the schemas has entities.
    /// </summary>
    private static void _zoomFeatureLayer(AfcDocument doc, IReadOnlyList<IFeatureSchema> featureSchemas)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      var ids = new List<ObjectId>();
      foreach (IFeatureSchema featureSchema in featureSchemas)
        ids.AddRange(featureSchema.GetEntityIds(afaDoc));

      if (!ids.Any())
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
        return;
      }

      _zoomToObjectIds(afaDoc, ids.ToArray());
    }

    /// <summary>
    /// Zooms to the entities of the given features; when none map to an entity, nothing happens and
    /// no message is written.
    /// </summary>
    private static void _zoomFeatures(AfcDocument doc, IEnumerable<CadFeature> features)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      var ids = afaDoc.GetEntityIds(features);
      if (ids.Any())
        _zoomToObjectIds(afaDoc, ids.ToArray());
    }

    /// <summary>
    /// Zooms to the ids by briefly making them the pick-first selection, then puts back the
    /// selection the user had.
    /// </summary>
    private static void _zoomToObjectIds(AfaDocument afaDoc, ObjectId[] objectIds)
    {
      if (afaDoc == null)
        return;

      Editor editor = afaDoc.AcadDocument.Editor;
      PromptSelectionResult selectionResult = editor.SelectImplied();
      // previousSelection stays null when there was no pick-first selection, and that null is what
      // is set back afterwards.
      SelectionSet previousSelection = null;
      if (selectionResult.Status == PromptStatus.OK)
        previousSelection = selectionResult.Value;

      editor.SetImpliedSelection(objectIds);
      Utils.ZoomObjects(false);
      editor.SetImpliedSelection(previousSelection);
      Utils.RedrawGrips();
    }

    private void _toggleVisibility(AfcDocument doc, IReadOnlyList<AfcFeatureLayer> featureLayers, bool isVisible)
    {
    }

    /// <summary>
    /// Renames a document feature layer. It returns false for a blank name, for a name that
    /// standardizing would change, and for a name already used in the document.
    /// </summary>
    private bool _tryChangeFeatureLayerName(AfcDocument doc, AfcDocumentFeatureLayer documentFeatureLayer, string newName)
    {
      AfaDocument afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return false;

      if (string.IsNullOrWhiteSpace(newName))
        return false;

      // The name must already be in standardized form, so the user's exact input is kept rather
      // than silently altered.
      InsensitiveComparisonString standardizedName = AfcFeatureLayer.StandardizeName(newName);
      if (!newName.Equals(standardizedName))
        return false;

      InsensitiveComparisonString standardizedNameU = new InsensitiveComparisonString(standardizedName);
      // The uniqueness check and the stored name both use the case-insensitive wrapper, so for
      // example "Roads" is rejected if "roads" exists.
      if (afaDoc.ContainsFeatureLayer(standardizedNameU))
        return false;

      documentFeatureLayer.Name = standardizedNameU;
      return true;
    }

    /// <summary>
    /// Shows the attachments of one feature of a web layer. It returns false when the inputs are
    /// not Afa types, the layer is not ready for attachments, the feature is not tracked, or the
    /// server query fails.
    /// </summary>
    private async Task<bool> _viewAttachmentOnFeatureAsync(AfcDocument doc, IFeatureSchema featureSchema, CadFeature feature)
    {
      if (!(doc is AfaDocument afaDoc))
        return false;
      if (!(feature is AfaCadFeature afaCadFeature))
        return false;

      var webFeatureLayerTuple = await _isWebFeatureLayerReadyForAttachments(featureSchema);
      // The readiness check returns either null or a tuple whose flag is true, so this test
      // rejects exactly the null case.
      if (webFeatureLayerTuple?.Item1 != true)
        return false;

      var webFeatureLayer = webFeatureLayerTuple.Item2;
      var trackingLayer = webFeatureLayerTuple.Item3;

      using (afaDoc.AcadDocument.LockDocument())
      {
        AttachmentsView dw;
        using (new WaitCursor())
        {
          AttachmentsViewModel avm;
          try
          {
            // First find Autocad's id for this feature
            ObjectId featureId;
            using (var tran = Active.Database.TransactionManager.StartOpenCloseTransaction())
            {
              // The group id is looked up because the tracking layer keys features by group, not
              // by the picked entity.
              featureId = afaCadFeature.AcadObjectId.GetGroupId(tran);
              tran.Commit();
            }

            // Then, check if feature is tracked by ArcGIS's tool
            long gisFeatureId = trackingLayer.GetTrackedFeatureId(featureId);
            // -1 means the tracking layer has no service id for this feature, so there is nothing
            // to query on the server.
            if (gisFeatureId == -1L)
            {
              DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Attachments_FeatureNotSynchronized);
              return false;
            }

            avm = AttachmentsViewModel.CreateAttachmentsInstance(
              await webFeatureLayer.QueryAttachmentsAsync(gisFeatureId), webFeatureLayer, gisFeatureId);
          }
          catch (Exception)
          {
            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Attachments_Error_From_Server);
            return false;
          }

          // The view is built while the wait cursor is shown, and the modal window opens only
          // after the cursor is restored.
          dw = new AttachmentsView(avm);
        }
        Application.ShowModalWindow(dw);
      }

      return true;
    }

    private void _viewRelatedItems(AfcDocument doc, IReadOnlyList<CadFeature> cadFeatures, AfcWebFeatureLayer webFeatureLayer)
    {
    }

    /// <summary>
    /// Checks that the document is an AfaDocument whose AutoCAD document and database exist and
    /// whose AutoCAD document has not been disposed.
    /// </summary>
    private static bool IsValidAfaDocument(AfcDocument doc)
    {
      if (!(doc is AfaDocument a))
        return false;
      return a.AcadDocument != null && a.AcadDocument.Database != null && !a.AcadDocument.IsDisposed;
    }

    /// <summary>
    /// Returns the parent of a subtype layer, or the schema itself when it is a feature layer. Any
    /// other schema kind gives null.
    /// </summary>
    private static IFeatureSchema GetParentSchema(IFeatureSchema featureSchema)
    {
      if (featureSchema is AfcSubtypeLayer subtypeLayer)
        return subtypeLayer.Parent as IFeatureSchema;
      return featureSchema as AfcFeatureLayer;
    }

    /// <summary>
    /// Decides branch access from the details. An empty details object gives false. A user who can
    /// edit gives true. A user who cannot edit still gives true unless forEditing is set, in which
    /// case the refusal is printed and the result is false.
    /// </summary>
    internal static bool BranchValidatePermissions(AfcBranchVersionDetails versionDetails, string featureLayerName, bool forEditing = false)
    {
      if (versionDetails.IsEmpty)
        return false;

      if (versionDetails.CurrentUserCanEdit)
        return true;

      if (!forEditing)
        return true;

      DisplayMessageService.CommandLineMessageService.WriteMessage($"{featureLayerName} : {versionDetails.Name} : {Strings.WebFeatureLayer_BranchAccessNotPermitted}");
      return false;
    }

    /// <summary>
    /// Disconnected layers fail. Layers without branch versioning pass at once. Others are judged
    /// by their current branch details.
    /// </summary>
    internal static bool BranchValidatePermissions(AfcWebFeatureLayer featureLayer, bool forEditing = false)
    {
      if (!featureLayer.IsConnected)
        return false;

      if (!featureLayer.SupportsBranchVersions)
        return true;

      return BranchValidatePermissions(featureLayer.CurrentBranchDetails, featureLayer.Name, forEditing);
    }

    /// <summary>
    /// Connects layers one after another and returns those whose connect call succeeded, in input
    /// order. With no network, it returns an empty list without trying any.
    /// </summary>
    public static async Task<IReadOnlyList<AfcWebFeatureLayer>> ConnectLayers(IEnumerable<AfcWebFeatureLayer> layers, bool forceConnect = true)
    {
      var connectedLayerList = new List<AfcWebFeatureLayer>();

      if (!Active.Session.NetworkAvailable)
        return connectedLayerList;

      foreach (var layer in layers)
      {
        // With forceConnect true every layer is connected again. With false, ConnectAsync gets
        // true only for layers not yet connected.
        if (await layer.ConnectAsync(forceConnect || !layer.IsConnected))
        {
          connectedLayerList.Add(layer);
        }
      }

      return connectedLayerList;
    }

    /// <summary>
    /// Keeps only layers that have no entities matching the criteria in the active document. With
    /// ProxyObjectsPresent, any layer that has a proxy object is dropped.
    /// </summary>
    internal static IReadOnlyList<AfcWebFeatureLayer> ValidateEntities(IEnumerable<AfcWebFeatureLayer> layers, FeatureSelectionUtilities.EntitySelectionCriteria criteria)
    {
      return layers
        .Select(tLayer => new { tLayer, objectIds = FeatureSelectionUtilities.GetEntityIdsByCriteria(tLayer, Active.AfaDoc, criteria).ToArray() })
        .Where(a => !a.objectIds.Any())
        .Select(a => a.tLayer)
        .ToList();
    }

    /// <summary>
    /// Returns the layer's features limited to the pick-first selection when there is one,
    /// otherwise all of them. For example, with ids {1,2,3} in the layer and {2,9} selected, only
    /// feature 2 is returned.
    /// </summary>
    internal List<CadFeature> GetSelectedFeaturesOrAll(AfaDocument afaDoc, IFeatureSchema featureLayer)
    {
      // When the pick-first selection contains none of the layer's entities, the intersection is
      // empty and an empty list is returned rather than every feature.
      var impliedIds = afaDoc.AcadDocument.Editor.SelectImpliedIds(out var pStatus).ToArray();
      var tableIds = (impliedIds.Any())
        ? featureLayer.GetEntityIds(afaDoc).Intersect(impliedIds)
        : featureLayer.GetEntityIds(afaDoc);

      var features = new List<CadFeature>();
      using (var tr = Active.AfaDoc.AcadDocument.TransactionManager.StartTransaction())
      {
        try
        {
          features.AddRange(tableIds.Select(x => new AfaCadFeature(x, afaDoc, featureLayer, tr)));
        }
        catch (Exception e)
        {
          // A failure while building features is only logged, so the list holds the features built
          // before the error.
          e.LogDebug();
        }
        finally
        {
          tr.Commit();
        }
      }

      if (!features.Any())
        return new List<CadFeature>(0);

      return features;
    }

    /// <summary>
    /// Prompts the user to select entities of the feature layer and sets them as the implied selection
    /// </summary>
    /// <param name="afaDoc"></param>
    /// <param name="featureLayer"></param>
    private static void PromptForFeatureEntities(AfaDocument afaDoc, IFeatureSchema featureLayer)
    {
      // Clears the pick-first selection, asks the user to select among the layer's entities only,
      // then makes the result the new pick-first selection and reports how many were chosen.
      Editor editor = afaDoc.AcadDocument.Editor;

      using (afaDoc.AcadDocument.LockDocument())
      {
        // Clearing first ensures the earlier selection is not carried into the prompt or the
        // result.
        editor.SetImpliedSelection(new ObjectId[] { });

        try
        {
          var allSelectedSchemaIds = editor.SelectWithin(featureLayer.GetEntityIds(afaDoc), out var pStatus).ToArray();
          editor.SetImpliedSelection(allSelectedSchemaIds);
          DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.FeatureLayer_EntitiesSelected, allSelectedSchemaIds.Length));
        }
        catch (Exception ex)
        {
          DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerError_InvalidQuery);
        }
      }
    }

    /// <summary>
    /// Opens the select-by-attributes dialog for a schema. When the pick-first selection contains
    /// features of the schema, only those features are passed to the dialog.
    /// </summary>
    private static void SelectByAttributeAction(AfcDocument doc, IFeatureSchema featureSchema, EventHandler<EventArgs> refresh = null)
    {
      var afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;
      var editor = afaDoc.AcadDocument.Editor;

      var cadFeatures = new List<CadFeature>();

      var ids = featureSchema.GetEntityIds(afaDoc);
      // A schema with no entities in the drawing is reported and no dialog opens.
      if (!ids.Any())
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Common_NoEntities);
        return;
      }

      using (afaDoc.AcadDocument.LockDocument())
      {
        // Query implied selection
        var impliedIds = editor.SelectImpliedIds(out var pStatus).ToList();
        if (pStatus == PromptStatus.OK && impliedIds.Any())
        {
          using (var tran = Active.Database.TransactionManager.StartTransaction())
          {
            // filter ids by schema and transform into parent ids
            var schemaIds = new HashSet<ObjectId>(ids);
            // Picked ids are limited to this schema's entities and mapped to group ids, and
            // duplicates are removed, so one feature made of several entities appears once.
            var selectedIds = impliedIds.Where(id => schemaIds.Contains(id)).Select(id => id.GetGroupId(tran)).Distinct().ToArray();
            cadFeatures.AddRange(selectedIds.Select(id => new AfaCadFeature(id, afaDoc, featureSchema, tran)));
            tran.Commit();
          }

          // A pick-first selection with none of this schema's features ends the command instead of
          // falling back to the whole layer.
          if (!cadFeatures.Any())
          {
            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Common_NoEntities);
            return;
          }
          // From now on, cadFeatures might contain some of featureSchema's features, so we'll only consider
          // these features when querying the selection
        }
      }

      // With no pick-first selection, cadFeatures is still empty when it is passed to the view
      // model.
      var vm = new SelectByAttributesViewModel(doc, featureSchema, cadFeatures, refresh);
      var view = new SelectByAttributesView(vm);
      Application.ShowModalWindow(view);
    }

    /// <summary>
    /// Lets the user pick entities of one layer, selects them, and opens the identify window for
    /// the distinct features they belong to.
    /// </summary>
    private static void IdentifyFeatureLayer(AfcDocument doc, IFeatureSchema featureLayer)
    {
      var afaDoc = doc as AfaDocument;
      if (afaDoc == null)
        return;

      Editor editor = afaDoc.AcadDocument.Editor;

      using (afaDoc.AcadDocument.LockDocument())
      {
        List<ObjectId> selectedIds;
        try
        {
          var ids = featureLayer.GetEntityIds(afaDoc);
          var solidInfo = editor.SelectWithin(ids, out var pStatus);
          selectedIds = solidInfo.ToList();

          if (pStatus == PromptStatus.Cancel)
          {
            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
            return;
          }

          // Any status other than OK, or an empty result, is reported as no features found. Cancel
          // has already been reported separately above.
          if (!selectedIds.Any() || pStatus != PromptStatus.OK)
          {
            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
            return;
          }
        }
        catch (Exception ex)
        {
          DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerError_InvalidQuery);
          return;
        }

        editor.SetImpliedSelection(selectedIds.ToArray());
        Utils.RedrawGrips();

        afaDoc.AcadDocument.Database.DisableUndoRecording(true);
        using (var tr = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
        {
          // Entity ids are turned into distinct group ids inside the transaction, so the window
          // gets one id per feature.
          FeatureLayerCommands.OpenIdentifyWindow(selectedIds.Select(id => id.GetGroupId(tr)).Distinct().ToArray(), afaDoc, tr);
          tr.Commit();
        }
        afaDoc.AcadDocument.Database.DisableUndoRecording(false);
      }
    }

    /// <summary>
    /// Wraps the DTO in a new AfaDocumentFeatureLayer; the document argument is not used and
    /// nothing is added to the document here.
    /// </summary>
    private AfcDocumentFeatureLayer _createNewDocumentFeatureLayer(AfcDocument afcDoc, DocumentFeatureLayerDto dto)
    {
      return new AfaDocumentFeatureLayer(dto);
    }

    /// <summary>
    /// Checks a schema for attachment support and returns its web layer and tracking layer with a
    /// true flag. It returns null, after a message where one applies, when the schema has no web
    /// parent, the layer cannot connect or the service has no attachment support.
    /// </summary>
    private async Task<Tuple<bool, AfcWebFeatureLayer, AfaTrackingLayer>> _isWebFeatureLayerReadyForAttachments(
      IFeatureSchema featureSchema)
    {
      if (featureSchema == null)
        return null;

      var parentSchema = GetParentSchema(featureSchema);
      if (!(parentSchema is AfcWebFeatureLayer webFeatureLayer))
        return null;
      // Here ConnectAsync is called with false, unlike the other handlers, which pass true.
      if (!await webFeatureLayer.ConnectAsync(false))
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.WebFeatureLayer_ConnectionErrorGeneric + ": " + webFeatureLayer.ConnectErrorMessage);
        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Attachments_CouldNotDownload);
        return null;
      }

      if (!webFeatureLayer.GetSupportsAttachments())
      {
        DisplayMessageService.CommandLineMessageService.WriteMessage(
          Strings.Attachments_LayerDoesNotSupportAttachments);
        return null;
      }

      // The tracking layer is taken from the active document, not from a document passed in.
      var trackingLayer = Active.AfaDoc.AfaTrackingLayerManager.GetTrackingLayer(webFeatureLayer);
      return new Tuple<bool, AfcWebFeatureLayer, AfaTrackingLayer>(true, webFeatureLayer, trackingLayer);
    }
  }
}
