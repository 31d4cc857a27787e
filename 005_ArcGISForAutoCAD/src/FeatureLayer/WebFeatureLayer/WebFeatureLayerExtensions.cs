using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForCad.CommonData.Rest;
using ArcGISForCad.Document;
using ArcGISForCad.Domains;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Resources.Localization;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Exception = Autodesk.AutoCAD.Runtime.Exception;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer
{
    /// <summary>
    /// Class to contain all the AfcWebFeatureLayer extension methods.
    /// </summary>
    static class WebFeatureLayerExtensions
    {
        /// <summary>
        /// The feature server error code that indicates "Unable to perform query. Object IDs or Global IDs could not be found."
        /// </summary>
        private const int MissingFeaturesError = 1019;

        #region Public extension methods

        /// <summary>
        /// Adjust default field values.
        /// Certain editors, such as UtilityNetworkEditor will set field default values from computed values, and these include functions and case statements that cannot be deserialized. This should step correct for that.
        /// </summary>
        /// <param name="featureSchema">The feature layer / subtype layer.</param>
        public static bool AdjustFieldValues(this IFeatureSchema featureSchema)
        {
            // A failure while reading or resetting any field makes the call return false before
            // any subtype is visited, so on failure the subtypes keep their defaults untouched.
            try
            {
                foreach (var field in featureSchema.Fields)
                {
                    // Defaults that cannot be parsed for their field type are replaced by the
                    // type's plain default value, so later feature creation does not fail on them.
                    if (AfcField.CanParseValue(field.FieldType, field.DefaultValue) == false)
                    {
                        field.DefaultValue = AfcField.DefaultTypeValue(field.FieldType);
                    }
                }
            }
            catch
            {
                return false;
            }

            // Subtypes are fixed up recursively, and their own return values are ignored; only a
            // failure on this schema's fields makes the call return false.
            foreach (var subtype in featureSchema.Subtypes.Values)
            {
                AdjustFieldValues(subtype);
            }

            return true;
        }

        /// <summary>
        /// Draws a collection of features, and their labels (already stored in the feature), onto the database.
        /// </summary>
        /// <param name="featureLayer">The AfcWebFeatureLayer to paint.</param>
        /// <param name="afaDoc">The AfaDocument to paint into.</param>
        /// <param name="callback">A callback with which to report progress.</param>
        /// <returns>The recently painted features.</returns>
        public static IReadOnlyCollection<WebFeatureRecord> DrawIntoDatabase(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, ProgressCallback callback = null)
        {
            if (featureLayer == null)
            {
                return new Collection<WebFeatureRecord>();
            }

            // Undo recording is switched off for the whole draw, so painting does not land on the
            // undo stack. It is turned back on at the end, also when the draw throws.
            afaDoc.AcadDocument.Database.DisableUndoRecording(true);

            AfaTrackingLayer trackingLayer = null;
            IReadOnlyCollection<WebFeatureRecord> features;
            try
            {
                AdjustFieldValues(featureLayer);

                // create tracking layer
                trackingLayer = afaDoc.AfaTrackingLayerManager.AddTrackingLayer(featureLayer, afaDoc);
                // Tracking is paused while painting, so entities appended by the painter are not
                // recorded as new local edits; it is restored only after every painted feature is
                // registered.
                trackingLayer.PauseTracking();
                features = DrawWebFeatureLayer(afaDoc, featureLayer);

                // refresh the last edit time
                featureLayer.UpdateLastEditTime(afaDoc, featureLayer.DefinitionExpression);
                using (afaDoc.AcadDocument.LockDocument())
                {
                    // pick up the cached properties
                    using (var transaction = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                    {
                        // Cached properties and labels are reattached in separate committed
                        // transactions, so the labels step sees the committed property changes.
                        trackingLayer.ReattachCachedEntityProperties(features, transaction);
                        transaction.Commit();
                    }

                    // pick up the cached labels
                    using (var transaction = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                    {
                        trackingLayer.ReattachLabels(features, transaction);
                        transaction.Commit();
                    }

                    // set editing capabilities and layer locking
                    using (var transaction = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                    {
                        // The lock is set in the same transaction that registers the painted features,
                        // so both changes are committed together.
                        featureLayer.AdjustLayerLock(afaDoc, transaction);

                        trackingLayer.SetAutoTrackedFeatureRecords(features, transaction);

                        // check that all features get tracked properly during editor reactions
                        if (trackingLayer.GetTrackedFeatureRecords().Count() != features.Count)
                        {
                            // if this error occurs, then the AfaTrackingLayer is unusable for ArcGIS for AutoCAD
                            DisplayMessageService.CommandLineMessageService.WriteMessage(ArcGISForCad.Resources.Localization.Strings.WebFeatureLayer_TrackingError);
                            // The lock is applied before this transaction is committed.
                            featureLayer.SetLocked(true, afaDoc, transaction);
                        }

                        transaction.Commit();
                    }
                }
            }
            finally
            {
                // restart tracking
                trackingLayer?.RestoreTracking();

                afaDoc.AcadDocument.Database.DisableUndoRecording(false);
            }

            // The document is marked modified even though undo recording was off, so the freshly
            // drawn features get saved.
            afaDoc.MarkAsModified();

            return features;
        }

        /// <summary>
        /// Gathers information on the provided featureLayer.
        /// </summary>
        /// <param name="featureSchema">The featureLayer to template.</param>
        public static AfcFeatureLayerPropertyTemplate ExtractFeatureLayerPropertyTemplate(this IFeatureSchema featureSchema)
        {
            //check if this is a layer or a subtype
            var webDefinitionExpression = featureSchema as AfcWebFeatureLayer ?? (featureSchema as AfcWebSubtypeLayer)?.Parent as AfcWebFeatureLayer;
            return new AfcFeatureLayerPropertyTemplate
            {
                Name = featureSchema.Name,
                CadLayerName = featureSchema.Symbol.LayerName,
                DefinitionExpression = webDefinitionExpression?.DefinitionExpression,
                GeometryType = featureSchema.GeometryType,
                SymbolDescriptor = featureSchema.Symbol.SymbolDescriptor,
                SymbolType = featureSchema.Symbol.SymbolType
            };
        }

        /// <summary>
        /// Get the mapping of the subtype values onto layer schema names.
        /// </summary>
        /// <param name="webFeatureLayer">The web feature layers to inspect.</param>
        /// <param name="afaDoc">The document to get the subtype-layer IDs from.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>A mapping of the subtype values onto layer schema names.</returns>
        public static SubtypeDomainRecord GetWebSubtypeDomain(this AfcWebFeatureLayer webFeatureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            var subtypeLayers = webFeatureLayer
                .Subtypes
                .Select(kvp => new SubtypeLayerRecord(kvp.Key, AfaFeatureLayerSymbol.GetLayerId(afaDoc, kvp.Value))).ToList();

            // The entry for the parent layer is added only when subtype layers exist and the
            // subtype field has a coded-value domain.
            if (subtypeLayers.Count > 0)
            {
                var codedValueDomain = webFeatureLayer.Fields.FirstOrDefault(x => x.FieldName.Equals(webFeatureLayer.SubtypeField?.FieldName))?.Domain as AfcCodedValueDomain;
                if (codedValueDomain != null)
                {
                    var parentLayerId = AfaFeatureLayerSymbol.GetLayerId(afaDoc, webFeatureLayer);
                    // The domain's FauxNull handle is mapped to the parent layer's CAD layer, so
                    // features without a matching subtype stay on the parent layer.
                    subtypeLayers.Add(new SubtypeLayerRecord(codedValueDomain.FauxNull.Handle, parentLayerId));
                }
            }

            // A layer without a subtype field gets an empty field name here rather than null.
            return new SubtypeDomainRecord(
                webFeatureLayer.SubtypeField?.FieldName ?? string.Empty,
                new SubtypeLayerRecordsManager(subtypeLayers));
        }

        /// <summary>
        /// Gets the number of pending additions to the feature class.
        /// </summary>
        /// <param name="featureLayer">The feature layer to inspect.</param>
        /// <param name="afaDoc">The document to get the changes from.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>Gets the number of pending additions to the feature class.</returns>
        public static int PendingAdditionCounts(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            return featureLayer.GetPendingNewFeatures(afaDoc, transaction).Count();
        }

        /// <summary>
        /// Gets the number of pending deletions to the feature class.
        /// </summary>
        /// <param name="featureLayer">The feature layer to inspect.</param>
        /// <param name="afaDoc">The document to get the changes from.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>Gets the number of pending deletions to the feature class.</returns>
        public static int PendingDeletionCount(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            return featureLayer.GetPendingDeletedFeatures(afaDoc, transaction).Count();
        }

        /// <summary>
        /// Gets the number of pending edits for a feature class.
        /// </summary>
        /// <param name="featureLayer">The feature layer to inspect.</param>
        /// <param name="afaDoc">The document to get the changes from.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>Gets the number of pending edits for a feature class.</returns>
        public static int PendingEditCount(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            // Each count runs its own query against the tracking layer and the drawing, so this
            // makes three passes over the layer's entities.
            return featureLayer.PendingAdditionCounts(afaDoc, transaction)
                + featureLayer.PendingDeletionCount(afaDoc, transaction)
                + featureLayer.PendingUpdateCount(afaDoc, transaction);
        }

        /// <summary>
        /// Gets the number of pending updates to the feature class.
        /// </summary>
        /// <param name="featureLayer">The feature layer to inspect.</param>
        /// <param name="afaDoc">The document to get the changes from.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>Gets the number of pending updates to the feature class.</returns>
        public static int PendingUpdateCount(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            return featureLayer.GetPendingModifiedFeatures(afaDoc, transaction).Count();
        }

        /// <summary>
        /// Removes the painted features from the database, as well as the caches.
        /// </summary>
        /// <param name="featureLayer">The AfcWebFeatureLayer to delete.</param>
        /// <param name="afaDoc">The AfaDocument to remove it from.</param>
        public static void RemoveFromDatabase(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc)
        {
            if (featureLayer == null)
            {
                return;
            }

            afaDoc.AcadDocument.Database.DisableUndoRecording(true);

            using (afaDoc.AcadDocument.LockDocument())
            {
                using (var transaction = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                {
                    // The layers are unlocked first, because objects on locked layers cannot be
                    // opened for write and erased.
                    featureLayer.SetLayerLock(false, afaDoc, transaction);

                    var trackingLayer = GetTrackingLayer(afaDoc, featureLayer);
                    trackingLayer.PauseTracking();

                    var allObjectId = FeatureSelectionUtilities.GetFeatureObjectIds(featureLayer, afaDoc, transaction);

                    // revert the scale properties
                    double deltaScale = 1.0;
                    using (var currentView = afaDoc.AcadDocument.Editor.GetCurrentView())
                    {
                        using (var scale = currentView.AnnotationScale)
                        {
                            if (scale != null)
                            {
                                deltaScale = scale.Scale;
                            }
                        }
                    }

                    // remove labels
                    trackingLayer.ClearLabelCache();

                    // remove cached properties and symbols
                    trackingLayer.ClearPropertyCache();
                    trackingLayer.ClearSymbolCache();

                    foreach (var id in allObjectId)
                    {
                        // force the extension to become attached
                        var f = new AfaCadFeature(id, null, null, transaction);
                        trackingLayer.BuildLabelCache(f, transaction);

                        // delete the feature
                        var dbObj = transaction.GetObject(id, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite);

                        // store the properties in the cache first
                        trackingLayer.CacheEntityProperties(dbObj, f, featureLayer, deltaScale, transaction);
                        // The original symbols are cached so a later redraw can use them again;
                        // DrawWebFeatureLayer passes OriginalSymbols back to the painter.
                        trackingLayer.BuildOriginalSymbolCache(dbObj, f);

                        // erase the feature
                        dbObj.Erase(true);

                        // erase the labels if they are GROUP entities
                        if (id.ObjectClass.DxfName == "GROUP")
                        {
                            // we iterate the list of group entities and erase them first
                            var group = (Autodesk.AutoCAD.DatabaseServices.Group)dbObj;
                            var groupEntityIds = group.GetAllEntityIds();
                            foreach (var groupEntityId in groupEntityIds)
                            {
                                transaction.GetObject(groupEntityId, Autodesk.AutoCAD.DatabaseServices.OpenMode.ForWrite).Erase(true);
                            }
                        }
                    }

                    // let the tracking layer know that no features are being tracked anymore
                    trackingLayer.SetAutoTrackedFeatureRecords(Enumerable.Empty<WebFeatureRecord>(), transaction);

                    // restart tracking
                    trackingLayer.RestoreTracking();

                    // Tracking is restored before the commit, while the transaction is still open.
                    transaction.Commit();
                }
            }

            afaDoc.AcadDocument.Database.DisableUndoRecording(false);
        }

        /// <summary>
        /// Sets whether a feature layer is locked.
        /// </summary>
        /// <param name="featureLayer">The feature layer.</param>
        /// <param name="isLocked">Whether to lock the layer.</param>
        /// <param name="afaDoc">The document.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>Whether the layer was modified.</returns>
        public static bool SetLocked(this AfcWebFeatureLayer featureLayer, bool isLocked, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (featureLayer == null || transaction == null)
            {
                return false;
            }

            // When unlocking is requested this branch unlocks the layer, and the return compares
            // the new state with the requested one. A call asking to lock a layer, locked or not,
            // takes the locking path below.
            if (!isLocked)
            {
                // if web-service supports editing
                if (!featureLayer.ServiceSupportsEditing)
                {
                    return false;
                }

                // unlock feature with editing
                featureLayer.UserDefinedEditCapabilities = EditCapabilities.All;

                // set layer level locking for layer and all sublayers
                featureLayer.AdjustLayerLock(afaDoc, transaction);

                // True only when the layer ends up in the requested state; AdjustLayerLock only
                // carries the current IsLocked value over to the CAD layers.
                return featureLayer.IsLocked == isLocked;
            }

            // A layer with unsent additions, deletions or updates cannot be locked, because the
            // pending-change queries return nothing once a layer is locked and those edits would
            // no longer be picked up for synchronization.
            if (featureLayer.PendingEditCount(afaDoc, transaction) != 0)
            {
                return false;
            }

            // lock feature
            featureLayer.UserDefinedEditCapabilities = EditCapabilities.None;

            // set layer level locking for layer, and all sublayers
            featureLayer.AdjustLayerLock(afaDoc, transaction);

            return featureLayer.IsLocked == isLocked;
        }

        /// <summary>
        /// Set layer lock state.
        /// </summary>
        /// <param name="featureSchema">Feature schema who's layers to modify.</param>
        /// <param name="isLocked">Whether to lock the layers.</param>
        /// <param name="afaDoc"><see cref="AfaDocument"/> in which to make edits.</param>
        /// <param name="transaction"><see cref="Autodesk.AutoCAD.DatabaseServices.Transaction"/> to use.</param>
        public static void SetLayerLock(this IFeatureSchema featureSchema, bool isLocked, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (featureSchema == null)
            {
                return;
            }

            foreach (var webSubtypeLayer in featureSchema.Subtypes.Values)
            {
                webSubtypeLayer.SetLayerLock(isLocked, afaDoc, transaction);
            }

            // set the tracking layer lock
            GetTrackingLayer(afaDoc, featureSchema)?.SetLayerLock(transaction, isLocked);
        }

        /// <summary>
        /// Synchronize removed features from AutoCAD...
        /// </summary>
        /// <param name="featureLayer">Feature layer to sync.</param>
        /// <param name="afaDoc">AutoCAD document to use.</param>
        /// <param name="errorLog">A log of the errors.</param>
        /// <param name="transaction">Transaction to use.</param>
        /// <returns>The updated features from AutoCAD.</returns>
        public static int SynchronizeDeletedFeatures(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, List<WebFeatureErrorRecord> errorLog, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            // Locked layers sync nothing and return 0; this matches the pending queries, which
            // also return nothing when the layer is locked.
            if (featureLayer == null || transaction == null || featureLayer.IsLocked)
            {
                return 0;
            }

            var deletedFeatures = featureLayer.GetPendingDeletedFeatures(afaDoc, transaction).ToList();

            if (!deletedFeatures.Any())
            {
                return 0;
            }

            // delete features batch-wise
            var results = new List<FeatureServiceResult>();
            // Deletions are sent in batches of SynchronizeFeatureBatchSize, by service feature id
            // only. With 250 deletions and a batch size of 100, three requests go out: 100, 100
            // and 50.
            foreach (var batchDeletedFeatures in deletedFeatures.Batch(featureLayer.SynchronizeFeatureBatchSize).Select(i => i.ToList()))
            {
                results.AddRange(featureLayer.DeleteFeatures(batchDeletedFeatures.Select(record => record.GisFeatureId).ToArray()));
            }
            // Failed results are those carrying an Error; a result that reports neither Success
            // nor an Error lands in neither list, so it is neither counted nor logged.
            var (successfulResults, failedResults) = results.GetResultsForLog();
            
            // A null errorLog only skips logging; the success count is returned either way.
            if (errorLog == null)
            {
                return successfulResults.Count;
            }

            errorLog.AddRange(failedResults.GetWebFeatureErrorRecords());
            return successfulResults.Count;
        }

        /// <summary>
        /// Synchronizes edited labels with AfcWebFeatureLayer.
        /// </summary>
        /// <param name="featureLayer">The feature layer to synchronize the labels with.</param>
        /// <param name="afaDoc">AfaDocument for the current WebFeatureLayer.</param>
        /// <param name="transaction">Transaction to open objects with.</param>
        public static void SaveLabelEdits(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            // Each label entity is wrapped as a feature and its attributes are written back into
            // the drawing; nothing is sent to the service here.
            var labels = FeatureSelectionUtilities.GetEntityObjectIds(featureLayer, afaDoc)
                .Select(id => new AfaCadFeature(id, afaDoc, featureLayer, transaction))
                .ToList();

            if (!labels.Any())
            {
                return;
            }

            foreach (var label in labels)
            {
                label.SaveAttributes(featureLayer, transaction, null);
            }
        }

        /// <summary>
        /// Synchronize edits from AutoCAD...
        /// </summary>
        /// <param name="featureLayer">Feature layer to sync.</param>
        /// <param name="afaDoc">AutoCAD document to use.</param>
        /// <param name="errorLog">A log of the errors.</param>
        /// <param name="transaction">Transaction to use.</param>
        /// <returns>The updated features from AutoCAD.</returns>
        public static int SynchronizeModifiedFeatures(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, List<WebFeatureErrorRecord> errorLog, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (featureLayer == null || transaction == null || featureLayer.IsLocked)
            {
                return 0;
            }

            // ToDictionary throws on a duplicate ObjectId, so the tracking layer must never report
            // the same drawing object as modified twice.
            var updatedFeatures = featureLayer.GetPendingModifiedFeatures(afaDoc, transaction)
                .ToDictionary(record => record.ObjectId, record => record.GisFeatureId);
            if (!updatedFeatures.Any())
            {
                return 0;
            }

            // Every feature object in the layer is loaded, both to pair the modified records and
            // to find features for the missing-feature retry below.
            var objectIds = FeatureSelectionUtilities.GetFeatureObjectIds(featureLayer, afaDoc, transaction);

            var objectsFromDbase = objectIds
                .Select(id => new AfaCadFeature(id, afaDoc, featureLayer, transaction))
                .ToList();

            // Modified records can still exist while the layer has no feature objects; in that
            // case nothing is sent and the result is 0.
            if (!objectsFromDbase.Any())
            {
                return 0;
            }

            // A hash set keeps the membership test constant-time while filtering every feature
            // object in the layer.
            var updatedFeatureIds = new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>(updatedFeatures.Keys);
            var updatedPairedFeatures = objectsFromDbase.Where(feature => updatedFeatureIds.Contains(feature.AcadObjectId)).ToList();

            foreach (var feature in updatedPairedFeatures)
            {
                // The geometry is cached and the OID attribute is set to the service id before
                // batching, so each update carries the right service id and the current shape.
                feature.CacheGeometry(afaDoc.Map.Wkt, transaction, featureLayer.GeometryType == GeometryType.Polygon);
                feature.SetAttribute(featureLayer.OID, updatedFeatures[feature.AcadObjectId]);
            }

            // update features batch-wise
            var results = new List<FeatureServiceResult>();
            var featureBatches = updatedPairedFeatures.Batch(featureLayer.SynchronizeFeatureBatchSize).Select(i => i.ToList()).ToList();

            var rotationfield = featureLayer.GetRotationFieldDefinition();

            foreach (var batchedUpdatedFeatures in featureBatches)
            {
                // Rotation conversion runs per batch just before sending and changes the feature
                // objects in place; the retry for missing features below reuses those objects and
                // does not convert them again.
                if (rotationfield != null && featureLayer.UseGeographicRotation)
                {
                    ConvertRotationValuesToGeographic(rotationfield.FieldName, batchedUpdatedFeatures);
                }
                results.AddRange(featureLayer.UpdateFeatures(batchedUpdatedFeatures, afaDoc.Map));
            }

            // split successful and failed updates
            var (successfulResults, failedResults) = results.GetResultsForLog();

            // check for any failed edits that are due to bad ObjectIds in the service
            var missingFeatureObjectIds = failedResults.Where(r => r.Error.Code == MissingFeaturesError && r.FeatureId.HasValue)
                .Select(x => x.FeatureId.Value).ToList();
            if (missingFeatureObjectIds.Count > 0)
            {
                // get all of the object ids for those missing feature ids and try adding them as new features
                var reverseGisFeatureIdDictionary = new GenericBictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, long>(updatedFeatures);
                // Ids that the reverse lookup does not map back to a drawing object come back as
                // the default ObjectId and are dropped, so such features are not retried.
                var missingOids = new HashSet<Autodesk.AutoCAD.DatabaseServices.ObjectId>(
                    missingFeatureObjectIds.Select(id => reverseGisFeatureIdDictionary.BackwardQuery(id))
                                           .Where(objId => objId != default));

                var featuresToAddAsNew = objectsFromDbase.Where(f => missingOids.Contains(f.AcadObjectId)).ToList();

                var newResults = new List<FeatureServiceResult>();
                var newFeatureBatches = featuresToAddAsNew.Batch(featureLayer.SynchronizeFeatureBatchSize).Select(i => i.ToList()).ToList();
                foreach (var batchedNewFeatures in newFeatureBatches)
                {
                    // The retry sends the same feature objects through AddFeatures, so the service
                    // creates them as new features.
                    newResults.AddRange(featureLayer.AddFeatures(batchedNewFeatures, afaDoc.Map));
                }
                var (successfulNewFeatures, failedNewFeatures) = newResults.GetResultsForLog();

                // add the successful features to successful results for count and tracking
                successfulResults.AddRange(successfulNewFeatures);

                // add all of the error results together, we don't want these ignored edits counted as errors because they now exist in the service
                failedResults = failedResults.Where(r => r.Error.Code != MissingFeaturesError).ToList();
                failedResults.AddRange(failedNewFeatures);
            }

            if (errorLog == null)
            {
                return successfulResults.Count;
            }

            errorLog.AddRange(failedResults.GetWebFeatureErrorRecords());
            return successfulResults.Count;
        }

        /// <summary>
        /// Synchronize additions from AutoCAD...
        /// </summary>
        /// <param name="featureLayer">Feature layer to sync.</param>
        /// <param name="afaDoc">AutoCAD document to use.</param>
        /// <param name="errorLog">A log of the errors.</param>
        /// <param name="transaction">Transaction to use.</param>
        /// <returns>The updated features from AutoCAD.</returns>
        public static List<WebFeatureRecord> SynchronizeNewFeatures(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, List<WebFeatureErrorRecord> errorLog, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (featureLayer == null || transaction == null || featureLayer.IsLocked)
            {
                return new List<WebFeatureRecord>(0);
            }

            var newFeatures = featureLayer.GetPendingNewFeatures(afaDoc, transaction)
                .Select(record =>
                {
                    var @new = new AfaCadFeature(record.ObjectId, afaDoc, featureLayer, transaction);
                    if (!@new.CacheGeometry(afaDoc.Map.Wkt, transaction, featureLayer.GeometryType == GeometryType.Polygon))
                    {
                        return null;
                    }

                    return @new;
                })
                .ToList();
            // An empty list means no untracked entities exist; this is checked before the null
            // check, so a list made only of nulls still falls through to that check.
            if (!newFeatures.Any())
            {
                return new List<WebFeatureRecord>(0);
            }

            // A null entry marks a feature whose geometry could not be cached; one such feature
            // cancels the whole addition, and nothing is sent to the service.
            if (newFeatures.Any(f => f == null))
            {
                // if any geometries were not serializable, we fail the entire addition. Probably an assertion that could be added to the synchronization validation.
                return new List<WebFeatureRecord>(0);
            }

            // add features batch-wise
            var results = new List<FeatureServiceResult>();
            var newFeatureBatches = newFeatures.Batch(featureLayer.SynchronizeFeatureBatchSize).Select(i => i.ToList()).ToList();

            var rotationfield = featureLayer.GetRotationFieldDefinition();

            foreach (var batchedNewFeatures in newFeatureBatches)
            {
                if (rotationfield != null && featureLayer.UseGeographicRotation)
                {
                    ConvertRotationValuesToGeographic(rotationfield.FieldName, batchedNewFeatures);
                }
                results.AddRange(featureLayer.AddFeatures(batchedNewFeatures, afaDoc.Map));
            }

            var addedFeatures = new List<WebFeatureRecord>();
            var index = 0;
            // Results are matched to newFeatures by position, which relies on AddFeatures
            // returning exactly one result per feature, in the order sent, across every batch.
            // With two batches of 3 and 2, the fourth result belongs to newFeatures[3].
            foreach (var result in results)
            {
                if (result.Success && result.FeatureId.HasValue)
                {
                    addedFeatures.Add(new WebFeatureRecord(newFeatures[index].AcadObjectId, result.FeatureId.Value));
                }
                else
                {
                    // error occurred, log the error and keep going
                    errorLog?.Add(new WebFeatureErrorRecord(-1, result.Error.Description));
                }

                index++;
            }

            return addedFeatures;
        }

        /// <summary>
        /// The comparison is between the ids drawn and tracked locally and the ids the service
        /// returns for the same definition expression. Order does not matter and duplicates count:
        /// local {3,1,2} matches service {1,2,3}.
        /// </summary>
        public static bool HasSameFeaturesOnServer(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            var cachedOids = GetTrackingLayer(afaDoc, featureLayer).GetTrackedFeatureRecords().Select(f => f.GisFeatureId).ToArray();
            var whereClause = !string.IsNullOrEmpty(featureLayer.DefinitionExpression) ? featureLayer.DefinitionExpression : string.Empty;
            var freshOids = featureLayer.GetGisFeatureIds(whereClause, afaDoc.Map).ToArray();

            // Counts are compared first, so the element-by-element loop can index both sorted
            // arrays safely.
            if (freshOids.Length != cachedOids.LongCount())
            {
                return false;
            }

            var gisArray = freshOids.OrderBy(x => x).ToArray();
            var cacheArray = cachedOids.OrderBy(x => x).ToArray();

            for (var i = 0; i < gisArray.Length; i++)
            {
                if (gisArray[i] != cacheArray[i])
                {
                    return false;
                }
            }

            return true;
        }
        #endregion Public extension methods

        #region Internal extension methods

        /// <summary>
        /// The parent clause selects features whose subtype is not a listed subtype, or is null, so
        /// features drawn on a subtype layer are not drawn again on the parent. With subtypes 1 and
        /// 2: "F NOT IN (1,2) OR F IS NULL".
        /// </summary>
        internal static string BuildParentClause(this AfcWebFeatureLayer webFeatureLayer)
        {
            var featureLayer = webFeatureLayer;

            var whereClauseBuilder = new StringBuilder();
            var parentIncludesDefinitionExpression = !string.IsNullOrWhiteSpace(webFeatureLayer.DefinitionExpression);
            if (parentIncludesDefinitionExpression)
            {
                whereClauseBuilder.Append($"({webFeatureLayer.DefinitionExpression})");
            }

            if (!((IFeatureSchema)featureLayer).HasSubtypes)
            {
                return whereClauseBuilder.ToString();
            }

            string append;

            if (webFeatureLayer.SubtypeField.FieldType == FieldType.String ||
                webFeatureLayer.SubtypeField.FieldType == FieldType.GUID)
            {
                // String and GUID values are quoted with single quotes doubled, so a value like
                // O'Neil becomes 'O''Neil'.
                append = $"{webFeatureLayer.SubtypeField} NOT IN ({string.Join(",", webFeatureLayer.Subtypes.Values.Select(st => $"'{st.Value?.ToString().Replace("'", "''")}'"))}) OR {webFeatureLayer.SubtypeField} IS NULL";
            }
            else
            {
                append = $"{webFeatureLayer.SubtypeField} NOT IN ({string.Join(",", webFeatureLayer.Subtypes.Values.Select(st => $"{st.Value}"))}) OR {webFeatureLayer.SubtypeField} IS NULL";
            }

            // The subtype clause is parenthesized when joined to the definition expression, so
            // the "OR ... IS NULL" part stays limited by the definition expression.
            whereClauseBuilder.Append(parentIncludesDefinitionExpression ? " AND (" + append + ")" : append);

            return whereClauseBuilder.ToString();
        }

        /// <summary>
        /// The subtype equality comes first, and the layer's definition expression is appended with
        /// AND, if it has one.
        /// </summary>
        internal static string BuildSubtypeWhereClause(this ISubtype subtype, AfcWebFeatureLayer featureLayer)
        {
            var whereClauseBuilder = new StringBuilder();

            var subtypeBuilder = subtype.SubtypeField.FieldType == FieldType.String ||
                                 subtype.SubtypeField.FieldType == FieldType.GUID
                ? $"{featureLayer.SubtypeField} = '{subtype.Value?.ToString().Replace("'", "''")}'"
                : $"{featureLayer.SubtypeField} = {subtype.Value}";
            whereClauseBuilder.Append(subtypeBuilder);

            if (!string.IsNullOrWhiteSpace(featureLayer.DefinitionExpression))
            {
                whereClauseBuilder.Append($" AND ({featureLayer.DefinitionExpression})");
            }

            return whereClauseBuilder.ToString();
        }

        /// <summary>
        /// Gets the tracking layer of a feature schema.
        /// </summary>
        /// <param name="doc">Document to access the tracking layers.</param>
        /// <param name="schema">The feature schema whose tracking layer to get.</param>
        internal static AfaTrackingLayer GetTrackingLayer(AfaDocument doc, IFeatureSchema schema)
        {
            return doc.AfaTrackingLayerManager.GetTrackingLayer(schema);
        }

        /// <summary>
        /// Refreshes the features from the annotation labels.
        /// </summary>
        /// <param name="featureLayer">Feature layer on which to update.</param>
        /// <param name="afaDoc">AfaDocument in which to update.</param>
        /// <param name="transaction">Transaction to use.</param>
        internal static void UpdateFeaturesFromLabels(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            FeatureLayerUtils.BuildCadFeatures(featureLayer, afaDoc, transaction);
        }

        /// <summary>
        /// Sets layer lock for webFeatureLayer and all subtype layers.
        /// </summary>
        /// <param name="featureLayer"><see cref="AfcWebFeatureLayer"/> to operate on.</param>
        /// <param name="afaDoc"><see cref="AfaDocument"/> containing feature layer.</param>
        /// <param name="transaction">To use for layer level locking.</param>
        internal static void AdjustLayerLock(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            // The tracking layers of the layer and of every web subtype follow the layer's current
            // IsLocked state; this method never changes IsLocked itself.
            var trackingLayer = afaDoc.AfaTrackingLayerManager.GetTrackingLayer(featureLayer);
            var isLocked = featureLayer.IsLocked;
            trackingLayer.SetLayerLock(transaction, isLocked);
            foreach (var subtypeLayer in featureLayer.WebSubtypes)
            {
                var webSubtypeTrackingLayer = afaDoc.AfaTrackingLayerManager.GetTrackingLayer(subtypeLayer);
                webSubtypeTrackingLayer.SetLayerLock(transaction, isLocked);
            }
        }

        #endregion Internal extension methods

        #region Private methods

        /// <summary>
        /// Converts ESRI navigational rotation values to geographic equivalent for a batch of features.
        /// </summary>
        /// <param name="rotationFieldName">Name of rotation field being adjusted</param>
        /// <param name="batch">Batch of feature on which to adjust rotation field.</param>
        private static void ConvertRotationValuesToGeographic(string rotationFieldName, IEnumerable<AfaCadFeature> batch)
        {
            // An empty or blank field name means there is no rotation field to adjust.
            if (string.IsNullOrWhiteSpace(rotationFieldName))
            {
                return;
            }
            // apply the rotation conversion to AFC version of the features
            foreach (var feature in batch)
            {
                feature.AdjustRotationValueToGeographic(rotationFieldName);
            }
        }

        /// <summary>
        /// Paints the web feature layer into the AfaDocument.
        /// </summary>
        /// <param name="afaDoc">The AfaDocument in which to render the features.</param>
        /// <param name="featureLayer">The AfcWebFeatureLayer to render.</param>
        private static IReadOnlyCollection<WebFeatureRecord> DrawWebFeatureLayer(AfaDocument afaDoc, AfcWebFeatureLayer featureLayer)
        {
            if (featureLayer == null) { return new HashSet<WebFeatureRecord>(); }
            var database = afaDoc.AcadDocument.Database;

            // abort if web service is not defined
            if (string.IsNullOrWhiteSpace(featureLayer.OID))
            {
                return new HashSet<WebFeatureRecord>();
            }

            using (var progressMeter = new Autodesk.AutoCAD.Runtime.ProgressMeter())
            {
                // create a layer painter
                var painter = new WebFeaturePainter(featureLayer, afaDoc, progressMeter);

                // get the where clause
                var whereClause = BuildParentClause(featureLayer);

                // lock the doc
                using (afaDoc.AcadDocument.LockDocument())
                {
                    // check feature count first
                    long totalCount;

                    try
                    {
                        var definition = !string.IsNullOrWhiteSpace(featureLayer.DefinitionExpression) ? featureLayer.DefinitionExpression : null;
                        totalCount = featureLayer.GetFeatureCount(afaDoc, definition);

                        // A negative count means the count request failed; nothing is drawn and an
                        // empty list is returned.
                        if (totalCount < 0)
                        {
                            DisplayMessageService.CommandLineMessageService.WriteMessage($"{featureLayer.Name}: {ArcGISForCad.Resources.Localization.Strings.WebFeatureLayer_FeatureCountFail}");
                            return new List<WebFeatureRecord>();
                        }
                    }
                    catch (Exception e)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(ArcGISForCad.Resources.Localization.Strings.WebFeatureLayer_ConnectionErrorGeneric + "  " + e.Message);
                        return new List<WebFeatureRecord>();
                    }

                    // start ticker
                    if (totalCount > 0)
                    {
                        // set the progress limit
                        var maxProgress = totalCount > int.MaxValue ? int.MaxValue : (int)totalCount;
                        progressMeter.SetLimit(maxProgress);

                        string progressMessage = string.Format(ArcGISForCad.Resources.Localization.Strings.AddData_FeatureLayer_ProgressMessage, totalCount, featureLayer.Name);
                        progressMeter.Start(progressMessage);
                        AcadApp.StatusBar.Update();
                    }

                    // get default symbol
                    var afaSymbol = AfaFeatureLayerSymbol.GetUsableSymbol(afaDoc, featureLayer);
                    if (afaSymbol == null)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(featureLayer.Name + ":  " + Strings.FeatureLayerCommand_UnavailableSymbolLayer);
                        // When no symbol can be used, the painter's collection is returned as it
                        // is and nothing is drawn.
                        return painter.PaintedFeatures;
                    }

                    // remember the current layer
                    var oldLayer = database.Clayer;

                    // set the current feature layer
                    afaSymbol.MakeLayerCurrent(afaDoc);
                    painter.DefaultSymbol = afaSymbol;

                    if (featureLayer.GeometryType == GeometryType.Point)
                    {
                        SetDocumentPointStyles(afaDoc, featureLayer.Name, afaSymbol);
                    }

                    var trackingLayer = GetTrackingLayer(afaDoc, featureLayer);

                    // canvas the cad features in batches and draw them
                    foreach (var batch in featureLayer.GetFeatures(whereClause, afaDoc.Map).Batch(20))
                    {
                        // prevent ObjectAppended reaction
                        database.DisableUndoRecording(true);
                        using (var transaction = database.TransactionManager.StartTransaction())
                        {
                            painter.PaintGeometries(batch, trackingLayer?.OriginalSymbols, transaction);

                            transaction.Commit();
                            if (afaDoc.AcadDocument.IsActive)
                            {
                                // to make progress feedback visible during lengthy operation
                                afaDoc.AcadDocument.Editor.UpdateScreen();
                            }

                            // update the progress meter
                            progressMeter.MeterProgressUpdate();
                        }

                        database.DisableUndoRecording(false);
                    }

                    // paint the subtypes too, if they are referenced as sublayers
                    foreach (var subtype in featureLayer.Subtypes.Values)
                    {
                        var afaSubtypeSymbol = AfaFeatureLayerSymbol.GetUsableSymbol(afaDoc, subtype);
                        if (afaSubtypeSymbol == null)
                        {
                            DisplayMessageService.CommandLineMessageService.WriteMessage(featureLayer.Name + "/" + subtype.Name + ":  " + Strings.FeatureLayerCommand_UnavailableSymbolLayer);
                        }
                        else
                        {
                            // set the current feature layer
                            afaSubtypeSymbol.MakeLayerCurrent(afaDoc);
                            painter.DefaultSymbol = afaSubtypeSymbol;

                            // generate the painter
                            var subtypeSqlClause = BuildSubtypeWhereClause(subtype, featureLayer);

                            // canvas the cad features in batches and draw them
                            foreach (var batch in featureLayer.GetFeatures(subtypeSqlClause, afaDoc.Map).Batch(featureLayer.FetchFeatureBatchSize))
                            {
                                database.DisableUndoRecording(true);
                                using (var transaction = database.TransactionManager.StartTransaction())
                                {
                                    painter.PaintGeometries(batch, trackingLayer?.OriginalSymbols, transaction);

                                    transaction.Commit();
                                }

                                database.DisableUndoRecording(false);

                                // update the progress meter
                                progressMeter.MeterProgressUpdate();

                                if (afaDoc.AcadDocument.IsActive)
                                {
                                    // to make progress feedback visible during lengthy operation
                                    afaDoc.AcadDocument.Editor.UpdateScreen();
                                }
                            }
                        }
                    }

                    // check service is painting the same number of geometries in the header as what are result set contains
                    if (totalCount != painter.PaintedFeatures.Count)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.WebFeatureLayer_DrawnCountError);
                    }

                    // reset the current space
                    database.Clayer = oldLayer;

                    // stop tickers
                    progressMeter.Stop();
                    AcadApp.StatusBar.Update();
                    if (afaDoc.AcadDocument.IsActive)
                    {
                        // to make progress feedback visible during lengthy operation
                        afaDoc.AcadDocument.Editor.UpdateScreen();
                    }
                }

                return painter.PaintedFeatures;
            }
        }

        /// <summary>
        /// Sets styles per feature layer instead of per document
        /// </summary>
        /// <param name="afaDoc">The active document.</param>
        /// <param name="featureLayerName">The feature layer name.</param>
        /// <param name="featureLayerSymbol">The symbol to reference.</param>
        private static void SetDocumentPointStyles(AfaDocument afaDoc, InsensitiveComparisonString featureLayerName, AfaFeatureLayerSymbol featureLayerSymbol)
        {
            // Plain points use the document's point style; COGO points get their own point group,
            // one per feature layer.
            if (featureLayerSymbol.AfaSymbolType.Equals(AfaPointSymbolTypeEnum.Point))
            {
                afaDoc.UpdatePointStyle();
            }
            else if (featureLayerSymbol.AfaSymbolType.Equals(AfaPointSymbolTypeEnum.CogoPoint))
            {
                AfaFeatureLayerSymbol.CreateUniquePointGroup(afaDoc, featureLayerName, featureLayerSymbol.SymbolDescriptor);
            }
        }

        /// <summary>
        /// Gets a collection of features that have been pending deletion in AutoCAD.
        /// </summary>
        /// <param name="featureLayer">The feature layer to inspect.</param>
        /// <param name="afaDoc">The document to get the changes from.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>Gets a collection of features that have been pending deletion in AutoCAD.</returns>
        private static IEnumerable<WebFeatureRecord> GetPendingDeletedFeatures(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (featureLayer == null || transaction == null || featureLayer.IsLocked)
            {
                return Enumerable.Empty<WebFeatureRecord>();
            }

            var trackingLayer = GetTrackingLayer(afaDoc, featureLayer);
            var allObjectId = FeatureSelectionUtilities.GetFeatureObjectIds(featureLayer, afaDoc, transaction).ToArray();
            // A record counts as deleted when its ObjectId is null or no longer among the layer's
            // feature objects. The Contains check on the array costs one scan per record.
            return trackingLayer.GetTrackedFeatureRecords()
                .Where(record => record.ObjectId == Autodesk.AutoCAD.DatabaseServices.ObjectId.Null || !allObjectId.Contains(record.ObjectId));
        }

        /// <summary>
        /// Gets a collection of features that have been pending edit in AutoCAD.
        /// </summary>
        /// <param name="featureLayer">The feature layer to inspect.</param>
        /// <param name="afaDoc">The document to get the changes from.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>Gets a collection of features that have been pending edit in AutoCAD.</returns>
        private static IEnumerable<WebFeatureRecord> GetPendingModifiedFeatures(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (featureLayer == null || transaction == null || featureLayer.IsLocked)
            {
                return Enumerable.Empty<WebFeatureRecord>();
            }

            var allObjectId = FeatureSelectionUtilities.GetFeatureObjectIds(featureLayer, afaDoc, transaction).ToArray();
            // Only modified records that are not erased and are still in the layer count, so a
            // modified and then deleted entity is handled as a deletion only.
            return GetTrackingLayer(afaDoc, featureLayer).GetModifiedFeatureRecords()
                .Where(record => !record.ObjectId.IsErased && allObjectId.Contains(record.ObjectId));
        }

        /// <summary>
        /// Gets a collection of features that have been pending set in AutoCAD.
        /// </summary>
        /// <param name="featureLayer">The feature layer to inspect.</param>
        /// <param name="afaDoc">The document to get the changes from.</param>
        /// <param name="transaction">The active transaction.</param>
        /// <returns>Gets a collection of features that have been pending set in AutoCAD.</returns>
        private static IEnumerable<WebFeatureRecord> GetPendingNewFeatures(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, Autodesk.AutoCAD.DatabaseServices.Transaction transaction)
        {
            if (featureLayer == null || transaction == null || featureLayer.IsLocked)
            {
                return Enumerable.Empty<WebFeatureRecord>();
            }

            var trackedIds = GetTrackingLayer(afaDoc, featureLayer).GetTrackedFeatureRecords().Select(f => f.ObjectId);
            // Any feature object in the layer that is not tracked counts as new and gets the
            // placeholder service id -1 until it is added.
            return FeatureSelectionUtilities.GetFeatureObjectIds(featureLayer, afaDoc, transaction).Except(trackedIds).Select(id => new WebFeatureRecord(id, -1));
        }

        /// <summary>
        /// Splits the service results into successful, and unsuccessful, those which should be logged.
        /// </summary>
        private static (List<FeatureServiceResult> successfulResults, List<FeatureServiceResult> failedResults) GetResultsForLog(this List<FeatureServiceResult> results)
        {
            var successfulResults = results.Where(result => result.Success).ToList();
            var failedResults = results.Where(r => r.Error != null).ToList();

            return (successfulResults, failedResults);
        }

        private static IEnumerable<WebFeatureErrorRecord> GetWebFeatureErrorRecords(this IEnumerable<FeatureServiceResult> results)
        {
            // Records without a service feature id are logged with -1.
            return results.Where(f => f.Error != null).Select(f => new WebFeatureErrorRecord(f.FeatureId ?? -1, f.Error.Description));
        }
        #endregion Private methods
    }
}
