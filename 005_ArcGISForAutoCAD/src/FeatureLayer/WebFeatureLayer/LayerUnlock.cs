/*
 * Unlocks a feature schema's tracking layer and its subtype tracking layers for the life of one
 * transaction, and restores each layer's recorded lock state on Dispose.
 */
using System;
using System.Collections.Generic;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer
{
    internal class LayerUnlock : IDisposable
    {
        /// <summary>
        /// Maps each tracking layer to its lock state at construction, or to null when its layer
        /// record could not be read. The map stays null if the schema or its main tracking layer is
        /// missing, and Dispose then does nothing.
        /// </summary>
        private readonly IReadOnlyDictionary<AfaTrackingLayer, bool?>? _originalLock;
        private readonly Transaction _transaction;

        /// <summary>
        /// True when the main layer or any subtype layer is frozen; freezing is recorded but never
        /// changed.
        /// </summary>
        public bool HasFrozenLayers { get; internal set; }

        public LayerUnlock(IFeatureSchema featureSchema, Document.AfaDocument afaDoc, Transaction transaction)
        {
            if (featureSchema is null) return;
            _transaction = transaction;
            var mainLayer = afaDoc.AfaTrackingLayerManager.GetTrackingLayer(featureSchema);
            if (mainLayer is null) return;

            var mainLayerRecord = mainLayer.GetLayerTableRecord(transaction);


            var returnValue = new Dictionary<AfaTrackingLayer, bool?>
            {
                { mainLayer, mainLayerRecord?.IsLocked }
            };

            HasFrozenLayers = mainLayerRecord?.IsFrozen == true;

            foreach (var subtype in featureSchema.Subtypes.Values)
            {
                var submLayer = afaDoc.AfaTrackingLayerManager.GetTrackingLayer(subtype);
                if (submLayer is null) continue;

                var subLayerRecord = submLayer?.GetLayerTableRecord(transaction);
                returnValue[submLayer!] = subLayerRecord?.IsLocked;

                HasFrozenLayers |= subLayerRecord?.IsFrozen == true;

            }

            _originalLock = returnValue;

            foreach (var kvp in _originalLock)
            {
                // Layers with no readable record are neither unlocked here nor relocked in
                // Dispose.
                if (kvp.Value is not null)
                {
                    kvp.Key.SetLayerLock(_transaction, false);
                }
            }
        }

        public void Dispose()
        {
            if (_originalLock == null) return;
            foreach (var kvp in _originalLock)
            {
                if (kvp.Value is not null)
                {
                    kvp.Key.SetLayerLock(_transaction, kvp.Value.Value);
                }
            }
        }
    }
}
