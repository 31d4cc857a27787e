using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.DocumentFeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer;
using ArcGISForAutoCAD.Features;
using ArcGISForCad.Features;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.FeatureDataset.View;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using Autodesk.AutoCAD.EditorInput;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace ArcGISForAutoCAD.Services
{
  internal partial class AfaFeatureLayerService
  {
    /// <summary>
    /// Set by ESRI_TestFakeServerFail; the next synchronization reads and clears it, and fails as a
    /// server failure would: nothing is sent, each layer reports the error and keeps its edits.
    /// </summary>
    internal static bool SimulateServerFailure;

    /// <summary>
    /// Opens the new feature layer dialog; gives the layer created there, or null when cancelled.
    /// </summary>
    private AfcDocumentFeatureLayer _addNewDocumentFeatureLayer(AfcDocument doc)
    {
      if (!IsValidAfaDocument(doc))
        return null;
      var afaDoc = (AfaDocument)doc;

      using (afaDoc.AcadDocument.LockDocument())
      using (var tran = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
      {
        ConditionDto.Instance = afaDoc.CreateCompositeConditionSettings(tran);
        var viewModel = new AddFeatureLayerViewModel(afaDoc, new AfaDocumentFeatureLayer(DocumentFeatureLayerDto.DefaultDto));
        Application.ShowModalWindow(new FeatureLayerView(viewModel));
        tran.Commit();
        return viewModel.CreatedLayer;
      }
    }

    /// <summary>
    /// Asks the user to pick one feature of the layer and shows that feature's attachments.
    /// </summary>
    private async void _viewAttachment(AfcDocument doc, IFeatureSchema featureSchema)
    {
      if (!IsValidAfaDocument(doc) || featureSchema == null)
        return;
      var afaDoc = (AfaDocument)doc;

      AfaCadFeature feature;
      using (var commandHelper = new CommandHelper())
      {
        var objectId = commandHelper.PromptEntity(featureSchema, out var status);
        if (status != PromptStatus.OK)
          return;
        using (var tran = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
        {
          feature = featureSchema.GetCadFeature(objectId, afaDoc, tran);
          tran.Commit();
        }
      }

      if (feature == null)
      {
        CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
        return;
      }

      await _viewAttachmentOnFeatureAsync(afaDoc, featureSchema, feature);
    }

    /// <summary>
    /// Sends each layer's pending deletions, additions and updates to its service, in that order;
    /// updates go only when every addition was accepted. A layer sent without errors is redrawn
    /// from the service, otherwise its errors are written to the command line. With verify, the
    /// pending changes are shown first and the user may cancel.
    /// </summary>
    private Task _synchronize(AfcDocument doc, IReadOnlyList<AfcWebFeatureLayer> webFeatureLayers, bool verify)
    {
      if (!IsValidAfaDocument(doc) || webFeatureLayers == null)
        return Task.CompletedTask;
      var afaDoc = (AfaDocument)doc;

      if (verify)
      {
        var view = new SynchronizationView
        {
          DataContext = new SynchronizationViewModel(GetFeatureLayerSynchronizationChanges(afaDoc, webFeatureLayers))
        };
        if (Application.ShowModalWindow(view) != true)
          return Task.CompletedTask;
      }

      var serverFailure = SimulateServerFailure;
      SimulateServerFailure = false;
      using (afaDoc.AcadDocument.LockDocument())
      {
        foreach (var featureLayer in webFeatureLayers)
        {
          if (serverFailure)
          {
            CommandLineMessageService.WriteMessage(string.Format(Strings.WebFeatureLayer_SimulatedServerFailure, featureLayer.Name));
            continue;
          }

          var errors = new List<WebFeatureErrorRecord>();
          using (var tran = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
          {
            afaDoc.AcadDocument.Database.DisableUndoRecording(true);
            try
            {
              featureLayer.UpdateFeaturesFromLabels(afaDoc, tran);
              var pendingAdditions = featureLayer.PendingAdditionCounts(afaDoc, tran);
              featureLayer.SynchronizeDeletedFeatures(afaDoc, errors, tran);
              if (AddFeatures(featureLayer, afaDoc, errors, tran).Count == pendingAdditions)
                UpdateFeatures(featureLayer, afaDoc, errors, tran);
            }
            finally
            {
              tran.Commit();
              afaDoc.AcadDocument.Database.DisableUndoRecording(false);
            }
          }

          if (errors.Any())
          {
            CommandLineMessageService.WriteMessage(errors.Select(e => e.ToString()).ToList());
            continue;
          }

          featureLayer.RemoveFromDatabase(afaDoc);
          featureLayer.DrawIntoDatabase(afaDoc);
        }
      }

      return Task.CompletedTask;
    }
  }
}
