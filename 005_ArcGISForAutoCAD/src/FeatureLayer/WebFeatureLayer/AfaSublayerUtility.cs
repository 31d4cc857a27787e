/*
 * Switches a web feature layer between having and not having a user-chosen subtype field, moving
 * its CAD entities between the feature's tracking layer and per-subtype tracking layers.
 * SetTypeField and ResetTypeField both build the CAD features before changing the layer's
 * subtypes. Both then use SetUpNewSublayers to create the layers and move each feature by its
 * subtype value, while ClearTypeField undoes the split. Entity moves happen under LayerUnlock
 * inside one transaction, so locked layers are unlocked for the move and relocked before commit.
 */
using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Layers.FeatureLayers;
using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForCad.Layers.FeatureLayers.Interface;

namespace ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer
{
    internal static class AfaSublayerUtility
    {
        /// <summary>
        /// Returns false without changes when the layer does not support custom sublayers or has no
        /// feature tracking layer.
        /// </summary>
        internal static bool ClearTypeField(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc)
        {
            if (!featureLayer.SupportsCustomSublayers) return false;

            var featureTrackingLayer = afaDoc.AfaTrackingLayerManager.GetFeatureTrackingLayer(featureLayer);

            if (featureTrackingLayer is null) return false;

            var entities = featureLayer.GetEntityObjectIds(afaDoc).ToList();

            using (var tr = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
            {
                using (new LayerUnlock(featureLayer, afaDoc, tr))
                {
                    // Entities are moved to the main tracking layer before the subtype tracking
                    // layers are unlocked and dropped, so none are left on a removed layer.
                    entities.MoveToLayer(featureTrackingLayer.LayerObjectId, tr, false, true);
                }

                foreach (var subtype in featureLayer.Subtypes.Values)
                {
                    afaDoc.AfaTrackingLayerManager.GetTrackingLayer(subtype)?.SetLayerLock(tr, false);
                    afaDoc.AfaTrackingLayerManager.Remove(subtype);
                }
                var layerName = tr.GetObjectAs<LayerTableRecord>(featureTrackingLayer.LayerObjectId, OpenMode.ForRead, false).Name;

                AfaFeatureFilterUtility.RemoveSublayersFromFilterExpression(featureLayer, layerName);

                tr.Commit();
            }

            // Subtypes are removed from the schema only after the transaction commits.
            featureLayer.RemoveSubtypes(afaDoc.DomainCollection);

            return true;

        }

        internal static bool ResetTypeField(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc)
        {
            if (featureLayer.SubtypeField is not null)
            {
                // The result of clearing is ignored, so the reset goes on even when the layer does
                // not support custom sublayers.
                ClearTypeField(featureLayer, afaDoc);
            }

            // Features are captured before the subtype definitions change, and SetUpNewSublayers
            // then places them.
            var features = FeatureLayerUtils.BuildCadFeatures(featureLayer, afaDoc);

            featureLayer.ResetSubtypes(afaDoc.DomainCollection, afaDoc.FeatureLayerPropertyTemplateCollection);

            return SetUpNewSublayers(featureLayer, afaDoc, features);
        }

        internal static bool SetTypeField(this AfcWebFeatureLayer featureLayer, IAfcField field, AfaDocument afaDoc)
        {
            if (!FieldIsValidForSubtype(field, featureLayer)) return false;

            // Setting the current field again succeeds with no work. If a different field is
            // already set, the call fails, so ClearTypeField has to run first.
            if (featureLayer.SubtypeField == field) return true;

            if (featureLayer.SubtypeField is not null) return false;

            var features = FeatureLayerUtils.BuildCadFeatures(featureLayer, afaDoc);

            if (field.Domain is null)
            {
                // A field without a domain gets one built from the values held by the features
                // read above.
                featureLayer.CreateDomainFromFieldValues(field, features, afaDoc.DomainCollection);
            }

            if (!featureLayer.SetUserDefinedSubtypeField(field, afaDoc.DomainCollection, afaDoc.FeatureLayerPropertyTemplateCollection))
            {
                return false;
            }

            return SetUpNewSublayers(featureLayer, afaDoc, features);
        }

        private static bool SetUpNewSublayers(AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, IEnumerable<Features.AfaCadFeature> features)
        {
            // Subtype names are fixed before the CAD and tracking layers are set up from them.
            AfaDocument.FixSubtypeNames(featureLayer);

            afaDoc.SetupCadLayers(featureLayer);

            afaDoc.AfaTrackingLayerManager.AddTrackingLayersForSubtypes(featureLayer, afaDoc);

            var featureTrackingLayer = afaDoc.AfaTrackingLayerManager.GetFeatureTrackingLayer(featureLayer);

            using (var tr = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
            {
                using (new LayerUnlock(featureLayer, afaDoc, tr))
                {
                    foreach (var feature in features)
                    {
                        // Features without the subtype attribute stay on their current layer, as do all
                        // when a reset leaves the layer without a subtype field.
                        if (featureLayer.SubtypeField is not null && feature.Attributes.ContainsKey(featureLayer.SubtypeField.FieldName))
                        {
                            var schema = feature.GetAssociatedSchemaFromValue(featureLayer, feature.Attributes[featureLayer.SubtypeField.FieldName]);
                            feature.UpdateSubtypeLayer(schema, tr);
                        }
                    }
                }

                // Lock state is adjusted after LayerUnlock has restored the recorded locks and
                // before the commit.
                WebFeatureLayerExtensions.AdjustLayerLock(featureLayer, afaDoc, tr);

                tr.Commit();
            }
            return true;
        }

        /// <summary>
        /// Rejects fields with an inherited domain, fields of Guid or OID type, the layer's own OID
        /// field, and the three listed names. Any other field is accepted.
        /// </summary>
        public static bool FieldIsValidForSubtype(IAfcField field, IFeatureSchema featureSchema)
        {
            if (field.Domain?.DomainType == DomainType.InheritedDomain) return false;
            if (field.FieldType is FieldType.Guid or FieldType.OID) return false;
            if (featureSchema is AfcWebFeatureLayer webFeatureLayer && webFeatureLayer.OID.Equals(field.FieldName)) return false;
            if ((string)field.FieldName is "EditState" or "EntityHandle" or "EntityType") return false;
            return true;
        }
    }
}
