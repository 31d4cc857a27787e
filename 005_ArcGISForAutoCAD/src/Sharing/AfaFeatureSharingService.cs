/*
 * Publishes drawing feature layers as a hosted feature service, then swaps them for the web layers
 * created from the result. ShareAsFeatureServiceAsync checks the drawing and asks about subtype
 * layers. It then shows an options dialog through GenerateSharingOptions and awaits the publish
 * behind a progress window. ProcessPublishResponse takes a publish response and copies each
 * published layer's AutoCAD layer to an "ESRI_" layer. It removes the document layers, adds the
 * portal item's layers, carries symbols over and moves the drawing entities onto the copied
 * layers. On most failures along that path it puts the removed document layers back through
 * LogAndReAdd and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;

using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForCad.Common;
using ArcGISForCad.CommonData;
using ArcGISForCad.Document;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Rest;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Sharing;
using ArcGISForCad.UI.Common.Progress;
using ArcGISForCad.UI.Sharing.View;
using ArcGISForCad.UI.Sharing.ViewModel;

namespace ArcGISForAutoCAD.Sharing
{
    /// <summary>
    /// Holds no fields; each call works only on the document and layers passed to it.
    /// </summary>
    internal class AfaFeatureSharingService : IFeatureSharingService
    {
        public static AfaFeatureSharingService Instance => new Lazy<AfaFeatureSharingService>(
            System.Threading.LazyThreadSafetyMode.ExecutionAndPublication).Value;

        /// <summary>
        /// Returns null when the user does not confirm the dialog; otherwise the options come from
        /// the dialog's view model plus one fixed tag.
        /// </summary>
        public FeatureServiceItemSharingOptions GenerateSharingOptions(AfcDocument doc,
            IReadOnlyList<AfcDocumentFeatureLayer> featureLayers, IReadOnlyList<AfcDocumentFeatureLayer> additionalLayers)
        {
            // The direct cast throws for a document of another type; the null check below only
            // covers a null document.
            var afaDoc = (AfaDocument)doc;
            if (afaDoc == null)
                return null;

            var truncateDocName = afaDoc.GetAcadDocumentName().TruncateName();
            // With exactly one layer the service is named after that layer, so a single layer
            // "Parcels" gives "Parcels". With zero, several or a null list the drawing's name is
            // used; both are shortened by TruncateName.
            var defaultName = featureLayers != null && featureLayers.Count == 1
                ? featureLayers.First().Name.ToString().TruncateName()
                : truncateDocName;
            var viewModel = new FeatureLayerShareViewModel(afaDoc, featureLayers, additionalLayers)
            {
                Name = defaultName,
                IsNameBlank = false, // Name contains a valid default name
            };
            var win = new FeatureLayerShareView(viewModel);
            // Blocks until the window closes; the result is a nullable bool, so both false and
            // null count as cancel.
            var dialogResult = Application.ShowModalWindow(win);

            if (dialogResult != true)
                return null;

            var options = viewModel.ToSharingOptions();

            // The tag is added after ToSharingOptions, so it is present whatever the user entered
            // in the dialog.
            options.Tags.Add("ArcGIS for AutoCAD");
            return options;
        }

        /// <summary>
        /// Gives each layer and each of its subtype sublayers its own copied AutoCAD layer and maps
        /// it to the copy's id. A layer that fails is logged and left out of the map. A failure
        /// around the loop, such as locking or starting the transaction, makes the result null.
        /// </summary>
        private static Dictionary<IFeatureSchema, ObjectId> CloneToEsriLayers(IEnumerable<AfcDocumentFeatureLayer> docFeatureLayers, AfaDocument afaDoc)
        {
            var layerIdLookup = new Dictionary<IFeatureSchema, ObjectId>();
            try
            {
                // One lock and one open-close transaction cover every copy, and the transaction is
                // committed once after all layers.
                using (afaDoc.AcadDocument.LockDocument())
                using (var t = afaDoc.AcadDocument.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var docLayer in docFeatureLayers)
                    {
                        try
                        {
                            // A feature layer's copy is named from the feature layer's own name
                            // but cloned from its symbol's AutoCAD layer: feature layer "Roads"
                            // drawn on "RoadLines" yields "ESRI_Roads" as a copy of "RoadLines".
                            var newName = $"ESRI_{docLayer.Name}";
                            var originalName = $"{docLayer.Symbol.LayerName}";
                            var copiedLayerId = CreateLayerCopy(afaDoc, originalName, newName, t);
                            // A null id means no copy was made, so the layer stays out of the map
                            // and ProcessPublishResponse falls back to the layer named by the web
                            // symbol.
                            if (copiedLayerId != ObjectId.Null)
                                layerIdLookup[docLayer] = copiedLayerId;
                        }
                        catch (Exception e)
                        {
                            e.WriteExceptionDebugMessage();
                        }
                        // Sublayers are handled even when the parent copy failed, since they sit
                        // outside the parent's try block. The cast throws during enumeration if a
                        // sublayer is not a subtype layer, which reaches the outer catch.
                        foreach (var docSubLayer in docLayer.SubLayers.Cast<AfcDocumentSubtypeLayer>())
                        {
                            try
                            {
                                // Sublayer copies are named from the sublayer symbol's AutoCAD
                                // layer, so "Hydrants" becomes "ESRI_Hydrants".
                                var newName = $"ESRI_{docSubLayer.Symbol.LayerName}";
                                string originalName = docSubLayer.Symbol.LayerName;
                                var copiedLayerId = CreateLayerCopy(afaDoc, originalName, newName, t);
                                if (copiedLayerId != ObjectId.Null)
                                    layerIdLookup[docSubLayer] = copiedLayerId;
                            }
                            catch (Exception e)
                            {
                                e.WriteExceptionDebugMessage();
                            }
                        }
                    }
                    t.Commit();
                }
            }
            catch (Exception e)
            {
                // Any failure outside the per-layer blocks returns null rather than a partial map.
                e.WriteExceptionDebugMessage();
                return null;
            }
            return layerIdLookup;
        }

        /// <summary>
        /// Adds a layer named newName to the drawing's layer table inside the caller's transaction
        /// and returns its id. It returns ObjectId.Null when there is no source name or anything
        /// throws.
        /// </summary>
        private static ObjectId CreateLayerCopy(AfaDocument afaDoc, string originalName, string newName,
            Autodesk.AutoCAD.DatabaseServices.Transaction t)
        {
            if (string.IsNullOrEmpty(originalName))
                return ObjectId.Null;

            var db = afaDoc.AcadDocument.Database;
            try
            {
                var layerTable = (LayerTable)t.GetObject(db.LayerTableId, OpenMode.ForWrite);
                // An existing target layer is reused as it is, so a second call for the same name
                // returns the earlier copy unchanged.
                if (layerTable.Has(newName))
                    return layerTable[newName]; // If the layer already exists don't recreate it.

                LayerTableRecord lr;
                // When the source layer is missing, the copy is a fresh layer record with AutoCAD
                // Color Index 1 (red).
                if (!layerTable.Has(originalName))
                {
                    lr = new LayerTableRecord
                    {
                        Color = Color.FromColorIndex(ColorMethod.ByAci, 1),
                    };
                }
                else
                {
                    // Clone gives a new record with the source's properties that is not yet in the
                    // database.
                    lr = t.GetObject(layerTable[originalName], OpenMode.ForRead).Clone() as LayerTableRecord;
                }

                if (lr == null)
                    return ObjectId.Null;

                // The name must be set before Add, and AddNewlyCreatedDBObject must follow Add so
                // the transaction owns the new record.
                lr.Name = newName;
                var copiedId = layerTable.Add(lr);
                t.AddNewlyCreatedDBObject(lr, true);

                return copiedId;
            }
            catch (Exception)
            {
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Each check writes its reason to the command line before returning false; the read-only
        /// check runs first.
        /// </summary>
        public static bool IsDocumentReadyForPublishing(AfaDocument afaDoc)
        {
            if (afaDoc.AcadDocument.IsReadOnly)
            {
                CommandLineMessageService.WriteMessage(Strings.Command_DrawingReadOnly);
                return false;
            }

            // A map whose coordinate system WKT is unknown blocks publishing.
            if (afaDoc.Map.IsUnknownWkt)
            {
                CommandLineMessageService.WriteMessage(
                    Strings.CoordinateSystemSelectorFactory_No_coordinate_system_set);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces published document layers with the web layers of response.PortalItem. Returns
        /// true only if every step, including the final synchronize, succeeds. Document layers not
        /// named in a successful layer response are left untouched. With moveSubtypes false, only
        /// top-level features are moved.
        /// </summary>
        internal async Task<bool> ProcessPublishResponse(AfaDocument afaDoc,
            IReadOnlyList<AfcDocumentFeatureLayer> docFeatureLayers,
            AfcFeatureServicePublishResponse response,
            bool moveSubtypes = true)
        {
            // A failed response leaves the drawing unchanged; only its error text is shown.
            if (!response.Success)
            {
                CommandLineMessageService.WriteMessage(response.ErrorMessage);
                return false;
            }

            // Names come only from successful layer definition responses and are wrapped as
            // InsensitiveComparisonString values for matching document layer names.
            var successfulLayerDefinitions =
                response.LayerDefinitionCreateResponses.Where(f => f.Success == true);
            var publishedLayerNames = successfulLayerDefinitions.SelectMany(f => f.Layers)
                .Select(g => new InsensitiveComparisonString(g.Name));
            // ToList fixes this set, which is the set deleted, restored on failure and walked
            // below.
            var publishedDocFeatureLayers = docFeatureLayers
                .Where(l => publishedLayerNames.Contains(l.Name)).ToList();

            // Restores every published document layer. It does not remove web layers that were
            // already added.
            void LogAndReAdd()
            {
                afaDoc.AddDocumentFeatureLayers(publishedDocFeatureLayers);
                CommandLineMessageService.WriteMessage(Strings.Sharing_ErrorWhileAddingPublishedLayer);
            }

            // Shared across all layers below; once false, the TakeWhile calls stop feeding
            // entities and the method returns after the current layer.
            var succeeded = true;

            var webFeatureLayers = new List<AfcWebFeatureLayer>();

            // Layers with a blank AutoCAD layer name get no copy, so their entities are later
            // moved to the layer named by the new web layer's symbol.
            var docLayersToAnnotate =
                publishedDocFeatureLayers.Where(g => !string.IsNullOrWhiteSpace(g.Symbol.LayerName));

            // Copies are made while the document layers still exist, before they are deleted
            // below.
            var clonedAcadLayersDict = CloneToEsriLayers(docLayersToAnnotate, afaDoc);

            afaDoc.DeleteDocumentFeatureLayer(publishedDocFeatureLayers);

            bool added;
            using (new QuietCommandLine())
            {
                added = await afaDoc.AddLayersByItem(response.PortalItem);
            }

            // If adding the portal item's layers fails, every deleted document layer is restored
            // and the method ends.
            if (!added)
            {
                LogAndReAdd();
                return false;
            }

            // Each published layer is handled under its own document lock. A missing web layer
            // restores only that document layer and does not set succeeded to false.
            foreach (var docFeatureLayer in publishedDocFeatureLayers)
            {
                using (afaDoc.AcadDocument.LockDocument())
                {
                    // The web layer is found by the document layer's name, so the published name
                    // must match it.
                    var newAfaLayer = afaDoc.Map.GetWebFeatureLayer(docFeatureLayer.Name);
                    if (newAfaLayer == null)
                    {
                        afaDoc.AddDocumentFeatureLayer(docFeatureLayer);
                        CommandLineMessageService.WriteMessage(Strings.Sharing_ErrorWhileAddingPublishedLayer);
                        continue;
                    }

                    // Symbol type and descriptor are carried over so the web layer draws as the
                    // document layer did.
                    newAfaLayer.Symbol.SymbolType = docFeatureLayer.Symbol.SymbolType;
                    newAfaLayer.Symbol.SymbolDescriptor = docFeatureLayer.Symbol.SymbolDescriptor;

                    // Sublayer entities are moved first, in their own transaction; a failure here
                    // returns before the top-level features are touched.
                    if (moveSubtypes && docFeatureLayer.SubLayers.Any())
                    {
                        using var t = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction();
                        try
                        {
                            foreach (AfcDocumentSubtypeLayer docSubLayer in docFeatureLayer.SubLayers.Cast<AfcDocumentSubtypeLayer>())
                            {
                                var sharedSubLayer =
                                    newAfaLayer.SubLayers?.FirstOrDefault(l => Equals(l.Name, docSubLayer.Name));
                                var webSubLayer = sharedSubLayer as AfcWebSubtypeLayer;
                                // A sublayer with no matching web subtype layer undoes this layer:
                                // the web layer is deleted, all document layers are restored and
                                // false is returned.
                                if (!succeeded || webSubLayer == null)
                                {
                                    afaDoc.DeleteWebFeatureLayer(newAfaLayer);
                                    LogAndReAdd();
                                    CommandLineMessageService.WriteMessage(Strings.Sharing_ErrorWhileCreatingService);
                                    // Committed here because the method returns at once; the
                                    // finally block then finds t is no longer the top transaction
                                    // and skips a second commit.
                                    t.Commit();
                                    return false;
                                }
                                webSubLayer.Symbol.SymbolType = docSubLayer.Symbol.SymbolType;
                                webSubLayer.Symbol.SymbolDescriptor = docSubLayer.Symbol.SymbolDescriptor;

                                // Uses the copied layer when the map has this sublayer as a key,
                                // otherwise the layer named by the web sublayer's symbol.
                                var featureLayerOId = clonedAcadLayersDict.ContainsKey(webSubLayer) ? clonedAcadLayersDict[webSubLayer]
                                    : afaDoc.AcadDocument.Database.GetLayer(webSubLayer.Symbol.LayerName, t)
                                        .ObjectId;

                                // A missing target layer throws into the catch below, which marks
                                // the run as failed.
                                if (featureLayerOId == ObjectId.Null)
                                {
                                    throw new Exception();
                                }

                                // Entities are opened for write and erased ones are skipped; the
                                // lazy TakeWhile stops pulling more once a move has failed.
                                var objectIds =
                                    docSubLayer.GetFeatureObjectIds(afaDoc, t)
                                        .Select(f => t.GetObject(f, OpenMode.ForWrite, false))
                                        .Where(f => f != null && !f.IsErased)
                                        .TakeWhile(f => succeeded);
                                foreach (var dbObject in objectIds)
                                {
                                    try
                                    {
                                        if (!dbObject.IsWriteEnabled)
                                        {
                                            dbObject.UpgradeOpen();
                                        }

                                        dbObject.SetLayerId(featureLayerOId, true);
                                    }
                                    catch (Exception e)
                                    {
                                        e.WriteExceptionDebugMessage();
                                        // One failed entity marks the run as failed, and TakeWhile
                                        // skips the remaining entities.
                                        succeeded = false;
                                    }
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            e.WriteExceptionDebugMessage();
                            succeeded = false;
                        }
                        finally
                        {
                            // Commits only while t is still the top transaction.
                            if (afaDoc.AcadDocument.Database.TransactionManager.TopTransaction == t)
                                t.Commit();
                        }

                        // On failure the web layer is kept and the document layers are restored as
                        // well.
                        if (!succeeded)
                        {
                            LogAndReAdd();
                            return false;
                        }
                    }

                    // Top-level features of this layer are moved in a second transaction.
                    using (var t = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                    {
                        try
                        {
                            // Falls back to the layer named by the web layer's symbol when no copy
                            // was made for this document layer.
                            var featureLayerOId = clonedAcadLayersDict.ContainsKey(docFeatureLayer) ? clonedAcadLayersDict[docFeatureLayer]
                                : afaDoc.AcadDocument.Database.GetLayer(newAfaLayer.Symbol.LayerName, t)
                                    .ObjectId;

                            if (featureLayerOId == ObjectId.Null)
                            {
                                throw new Exception();
                            }

                            // Here TakeWhile sits before Select, so no further object is opened
                            // once succeeded turns false.
                            var objectIds = docFeatureLayer.GetTopLevelFeatureIds(afaDoc, t).TakeWhile(featureObject => succeeded)
                                .Select(f => t.GetObject(f, OpenMode.ForWrite, false))
                                .Where(f => f != null && !f.IsErased);
                            foreach (var dbObject in objectIds)
                            {
                                try
                                {
                                    if (!dbObject.IsWriteEnabled)
                                    {
                                        dbObject.UpgradeOpen();
                                    }

                                    dbObject.SetLayerId(featureLayerOId, true);
                                }
                                catch (Exception e)
                                {
                                    e.WriteExceptionDebugMessage();
                                    succeeded = false;
                                    // LogAndReAdd runs at most once, and the publish stops after
                                    // this layer.
                                    LogAndReAdd();
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            e.WriteExceptionDebugMessage();
                            // LogAndReAdd runs here only if an entity failure in this transaction
                            // has not already run it.
                            if (succeeded)
                                LogAndReAdd();
                            succeeded = false;
                        }
                        finally
                        {
                            // Committed and recorded even after a failure, so entities already
                            // moved stay on the new layer; the check below then ends the method.
                            t.Commit();
                            webFeatureLayers.Add(newAfaLayer);
                        }
                    }

                    if (!succeeded)
                        return false;
                }
            }

            // Reached only if no failure cleared succeeded; layers skipped for a missing web layer
            // do not count as failures.
            if (!succeeded)
                return false;

            // Synchronizes the web layers that went through the loop, and that result becomes the
            // method's result.
            return await FeatureLayerCommands.WebFeatureLayerSynchronize(afaDoc, webFeatureLayers, false);
        }

        /// <summary>
        /// Asks whether to continue when a layer has a subtype field but no source types. Returns
        /// true without asking when no layer is in that state, and otherwise true only for Yes.
        /// </summary>
        private static bool PromptProceedWithIncompatibleSubtypes(IEnumerable<AfcDocumentFeatureLayer> layers)
        {
            if (layers.All(g => g.SubtypeField == null || g.SourceTypes != null))
                return true;
            var win = new Autodesk.Windows.TaskDialog
            {
                WindowTitle = Strings.Sharing_Title,
                MainInstruction = Strings.Sharing_Subtypes_MainInstruction,
                ContentText = Strings.Common_DoYouWantToProceed,
                AllowDialogCancellation = false,
                CanBeMinimized = false,
                CommonButtons = Autodesk.Windows.TaskDialogCommonButtons.Yes | Autodesk.Windows.TaskDialogCommonButtons.No
            };
            // The dialog is owned by the AutoCAD main window and can be neither cancelled nor
            // minimized, so the user must choose Yes or No.
            var result = win.Show(Application.MainWindow.Handle);

            // The TaskDialog result is an int, compared with the numeric value of the Windows
            // Forms Yes result.
            return result == (int)System.Windows.Forms.DialogResult.Yes;
        }

        /// <summary>
        /// Returns null when a check fails, the user declines or cancels, or publishing throws. A
        /// response is returned even when it reports failure.
        /// </summary>
        public async Task<AfcFeatureServicePublishResponse> ShareAsFeatureServiceAsync(
            AfcDocument doc, IReadOnlyList<AfcDocumentFeatureLayer> featureLayers,
            IReadOnlyList<AfcDocumentFeatureLayer> additionalLayers)
        {
            // Unlike GenerateSharingOptions, a document of another type returns null here instead
            // of throwing.
            if (!(doc is AfaDocument afaDoc))
                return null;

            if (!IsDocumentReadyForPublishing(afaDoc))
                return null;

            // A null list yields null from ?. and then true from ??, so null and empty lists both
            // end here.
            if (!featureLayers?.Any() ?? true)
                return null;

            if (!PromptProceedWithIncompatibleSubtypes(featureLayers))
                return null;

            // The lock is held until the method returns, across the awaited publish.
            using var documentLock = afaDoc.AcadDocument.LockDocument();

            // The options dialog is shown while the drawing is already locked.
            var options = GenerateSharingOptions(doc, featureLayers, additionalLayers);
            if (options == null)
                return null;

            var progress = new ProgressWindow();

            // Activation is skipped when document activation is disabled; a null in a using
            // declaration is allowed and is simply not disposed.
            using var disposable = Application.DocumentManager.DocumentActivationEnabled == false
                ? null
                : afaDoc.AcadDocument.Window.SafeActivate();

            // Only layers with a known geometry type are published; additionalLayers is passed on
            // unfiltered.
            var layers = featureLayers
                .AsEnumerable().Where(
                    g => g.GeometryType != GeometryType.NoGeometry &&
                         g.GeometryType != GeometryType.UnknownGeometry).ToList();

            AfcFeatureServicePublishResponse response = null;

            try
            {
                progress.Owner = System.Windows.Application.Current.MainWindow;
                progress.ShowCancel = true;
                progress.Title = Strings.Sharing_PublishingFeatureService;
                progress.Show();

                var task = FeatureLayersPublishingService.Instance.ShareAsFeatureServiceAsync(afaDoc, layers,
                    additionalLayers, options);

                response = await task;
            }
            catch (TaskCanceledException) // By the user
            {
                // The finally block still runs before this return: it closes the progress window
                // and, because response is null, writes the generic error message.
                return null;
            }
            catch (Exception e)
            {
                e.WriteExceptionDebugMessage();
            }
            finally
            {
                // Closed on every path: success, cancellation or error.
                progress.Close();

                // Warns after a successful publish when a layer has a subtype field but no source
                // types and some layer has sublayers. This is the same case
                // PromptProceedWithIncompatibleSubtypes asked about.
                var srcLayersHasSubtypeWithout = layers.Any(g => g.SubtypeField != null && g.SourceTypes == null);
                if (response is { Success: true } && srcLayersHasSubtypeWithout &&
                    layers.Any(g => g.SubLayers.Any()))
                {
                    CommandLineMessageService.WriteMessage(Strings.Sharing_Subtypes_ErrorDescription);
                }

                // This also runs when an exception left the response null. The generic
                // message is used then, because `response?.ErrorMessage` is null.
                if (response is not { Success: true })
                {
                    CommandLineMessageService.WriteMessage(string.IsNullOrEmpty(response?.ErrorMessage)
                        ? Strings.Sharing_ErrorWhileCreatingService
                        : response.ErrorMessage);
                }
            }

            // Null after cancellation or an exception, otherwise the service's response whatever
            // its Success value.
            return response;
        }
    }
}
