using ArcGISForAutoCAD.Document;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Common;

namespace ArcGISForAutoCAD.FeatureLayer
{
    /// <summary>
    /// Coordinates importing web feature layers as CAD objects with their feature layer schemas.
    /// </summary>
    internal class AfaTrackingLayerManager : GenericBictionary<IFeatureSchema, AfaTrackingLayer>
    {
        private readonly INotifyItemsModified<AfcLayer> _layerSource;

        public AfaTrackingLayerManager(AfaDocument afaDoc)
        {
            _layerSource = afaDoc.Map;
            AcadDatabase = afaDoc.AcadDocument.Database;
            AfaDoc = afaDoc;

            // Subscribed for the manager's lifetime; the finalizer detaches the handler.
            _layerSource.ItemRemoved += OnWebLayerRemoved;
        }

        // PUBLIC PROPERTIES /////////////////////////////////////////

        public IEnumerable<AfaTrackingLayer> Layers => ForwardQuery();

        public IEnumerable<ObjectId> TrackedCadLayers =>
            Layers.Select(x => x.LayerObjectId);

        // PRIVATE/INTERNAL PROPERTIES /////////////////////////////////////////

        internal Database AcadDatabase { get; }

        internal AfaDocument AfaDoc { get; }

        // PUBLIC METHODS //////////////////////////////////////////////

        ~AfaTrackingLayerManager()
        {
            // Guards against a finalizer running on an object whose constructor failed before the
            // source was set.
            if (_layerSource == null) return;
            _layerSource.ItemRemoved -= OnWebLayerRemoved;
        }

        public AfaTrackingLayer AddTrackingLayer(AfcWebFeatureLayer featureLayer, AfaDocument afaDoc)
        {
            if (featureLayer == null)
            {
                return null;
            }

            // Adding an already tracked layer returns its existing tracking layer, so repeated
            // calls never create duplicates.
            if (ForwardQuery(featureLayer) != null)
            {
                return ForwardQuery(featureLayer);
            }

            var layerId = AfaFeatureLayerSymbol.GetLayerId(afaDoc, featureLayer);

            // A layer without a valid CAD layer id is not tracked, and its subtypes are skipped as
            // well.
            if (!layerId.IsGood()) return null;

            Add(featureLayer, new AfaTrackingLayer(this, layerId, featureLayer.OID));

            // add tracking layers for each subtype if featurelayer has subtypes
            AddTrackingLayersForSubtypes(featureLayer, afaDoc);

            return GetTrackingLayer(featureLayer);
        }

        public void AddTrackingLayersForSubtypes(AfcWebFeatureLayer featureLayer, AfaDocument afaDoc)
        {
            // we also need to create tracking layers for each subtype
            foreach (var subtypeLayer in featureLayer.Subtypes.Values.OfType<AfcWebSubtypeLayer>())
            {
                // track layer so we can determine what CAD Layers are tracked
                var layerId = AfaFeatureLayerSymbol.GetLayerId(afaDoc, subtypeLayer);

                if (layerId.IsGood())
                {
                    // Subtype tracking layers store the parent feature layer's OID, not an id of
                    // their own.
                    Add(subtypeLayer, new AfaTrackingLayer(this, layerId, featureLayer.OID));
                }
            }
        }

        public bool CadLayerIsTracked(string cadLayerName)
        {
            // create transaction for entire method to keep CAD LayerTable record open in method if needed
            using (var trans = AcadDatabase.TransactionManager.StartTransaction())
            {
                var cadLayer = AcadDatabase.GetLayer(cadLayerName, trans);
                if (cadLayer == null)
                {
                    return false;
                }

                return CadLayerIsTracked(cadLayer.ObjectId);
            }
        }

        /// <summary>
        /// Compares against every tracking layer, including subtype ones, so a CAD layer used only
        /// by a subtype still counts as tracked.
        /// </summary>
        public bool CadLayerIsTracked(ObjectId cadLayerObjectId)
        {
            // check if CAD layer is tracked
            return TrackedCadLayers.Any(x => x == cadLayerObjectId);
        }

        public AfaTrackingLayer GetTrackingLayer(IFeatureSchema featureLayer)
        {
            return (featureLayer != null) ? ForwardQuery(featureLayer) : null;
        }

        public AfaTrackingLayer GetFeatureTrackingLayer(IFeatureSchema featureLayer)
        {
            if (featureLayer == null)
            {
                return null;
            }

            // Subtypes resolve to the parent's tracking layer through recursion; a parent that is
            // not an IFeatureSchema yields null.
            if (featureLayer is AfcSubtypeLayer subtypeLayer)
            {
                // subtype tracking layers are not added to CAD tracking layers
                // so in order to fix the tracking layer we need to get the parent feature
                // and then find that tracking layer
                return GetFeatureTrackingLayer(subtypeLayer.Parent as IFeatureSchema);
            }

            return ForwardQuery(featureLayer);
        }

        public IFeatureSchema GetFeatureLayer(AfaTrackingLayer trackingLayer)
        {
            return BackwardQuery(trackingLayer);
        }

        public string GetUniqueCadLayerNameForFeatureLayer(string layerName, IFeatureSchema featureLayer)
        {
            var index = 0;
            var uniqueName = layerName;

            using (var trans = AcadDatabase.TransactionManager.StartTransaction())
            {
                // Each pass appends an increasing index to the base name, e.g. "Roads", "Roads1",
                // "Roads2", until a name is untracked or already used by a layer with the same
                // feature layer name.
                while (CadLayerIsTracked(uniqueName))
                {
                    var cadLayer = AcadDatabase.GetLayer(uniqueName, trans);
                    var featureLayerWithCadLayer = GetFeatureLayer(Layers.FirstOrDefault(x => x.LayerObjectId == cadLayer.ObjectId));

                    // A name already tracked for a feature layer with the same name counts as
                    // unique for it, so re-importing reuses its layer instead of creating a
                    // duplicate.
                    if (featureLayerWithCadLayer.Name == featureLayer.Name)
                    {
                        break;
                    }

                    index++;
                    uniqueName = layerName + index.ToString(CultureInfo.InvariantCulture);
                }

                return uniqueName;
            }
        }

        // EVENT HANDLERS //////////////////////////////////////////////

        /// <summary>
        /// Removed any tracking layers whose associated layer is removed
        /// </summary>
        private void OnWebLayerRemoved(object sender, ItemRemovedArgs<AfcLayer> args)
        {
            // Only web feature layers have tracking entries; other removed map layers are ignored.
            if (!(args.ModifiedItem is AfcWebFeatureLayer feature))
                return;

            Remove(feature);
            // Subtypes are tracked as separate keys, so each is removed along with the parent.
            foreach (var subtype in feature.Subtypes.Values)
                Remove(subtype);
        }

        public bool SetCadLayerForFeatureSchema(IFeatureSchema featureSchema, string newCadLayerName, bool lockLayer = false,
            IFeatureSchema parentSchema = null)
        {
            var oldTracking = GetTrackingLayer(featureSchema);

            if (oldTracking == null)
            {
                return false;
            }

            using (var trans = AcadDatabase.TransactionManager.StartTransaction())
            {
                // Opened for write because the else branch may rename this record inside the same
                // transaction.
                var oldLayerRecord = trans.GetObjectAs<LayerTableRecord>(oldTracking.LayerObjectId, OpenMode.ForWrite, true);
                // The old name is captured before a possible rename so filter expressions can be
                // rewritten from it below.
                var name = oldLayerRecord.Name;

                var layerRecord = AcadDatabase.GetLayer(newCadLayerName, trans);

                // An existing layer with the new name is reused rather than renamed onto, since
                // the layer table cannot hold two records with one name.
                if (layerRecord != null)
                {
                    // if the FeatureLayer has already been written to the CAD layer
                    // we can skip below and just return;
                    if (oldLayerRecord.ObjectId == layerRecord.ObjectId)
                    {
                        return true;
                    }

                    // if the layer alread exists but the FeatureLayer has not been written to the CAD layer
                    // we can just use the new layer to track the FeatureLayer we are writing
                    // this would be the case when a combination of map and feature layers have the same layer name
                    if (!oldTracking.SetCadLayer(layerRecord.ObjectId))
                    {
                        // Returning here leaves the transaction uncommitted, so the rename and all
                        // later changes are not applied.
                        return false;
                    }
                }
                else
                {
                    oldLayerRecord.Name = newCadLayerName;
                }

                // Entity ids come from the schema before any subtype entities are removed; the
                // subtype loop below removes every id that also appears in a subtype's entities
                // (its picked ones when something is picked), so only entities not claimed by a
                // subtype are moved to the target layer.
                var allIdsToMove = FeatureSelectionUtilities.GetEntityObjectIds(featureSchema, AfaDoc).ToList();

                // add in all the other entities from the subtypes, since we are pulling in the
                // entities per subtype to apply our symbols correctly
                if (featureSchema.Subtypes != null && featureSchema.Subtypes.Any())
                {
                    foreach (var objectIds in featureSchema.GetEntityIdsPerSubtypeFromSelected(AfaDoc).Values)
                    {
                        allIdsToMove = allIdsToMove.Where(x => !objectIds.Contains(x)).ToList();
                    }
                }

                if (allIdsToMove.Any())
                {
                    // When the target layer already existed, entities go there; otherwise the old
                    // record was renamed above and keeps its ObjectId, so entities stay on the
                    // same record under the new name.
                    var targetLayerRecord = layerRecord ?? oldLayerRecord;
                    allIdsToMove.MoveToLayer(targetLayerRecord.ObjectId, trans, false, true);
                }

                if (lockLayer)
                {
                    oldTracking.SetLayerLock(trans, true);
                }

                AfaFeatureFilterUtility.FindAndReplaceCadLayerNameInFilterExpression(featureSchema, name, newCadLayerName);

                // once we've ensured we have the correct CAD for the featureschema then we need to update the parentSchema as well
                if (parentSchema != null)
                {
                    AfaFeatureFilterUtility.FindAndReplaceCadLayerNameInFilterExpression(parentSchema, name, newCadLayerName);
                }


                // reset CadLayer to match new cad layer here
                featureSchema.Symbol.LayerName = newCadLayerName;

                trans.Commit();
            }

            return true;
        }
	}
}
