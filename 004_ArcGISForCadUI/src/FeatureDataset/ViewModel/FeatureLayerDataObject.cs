/*
 * Read-only pairing of a feature layer schema with its subtype layers, set once through the
 * constructor.
 */
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.UI.Common;
using System.Collections.Generic;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal struct FeatureLayerDataObject
    {
        public AfcFeatureLayer PrimaryFeatureSchema { get; }
        public IReadOnlyList<AfcSubtypeLayer> SubLayers { get; }

        public FeatureLayerDataObject(AfcFeatureLayer featureFeatureSchema, IReadOnlyList<AfcSubtypeLayer> sublayers)
        {
            PrimaryFeatureSchema = featureFeatureSchema;
            // A null list becomes empty, so SubLayers is non-null for any instance built with this
            // constructor, though not for a default struct value.
            SubLayers = sublayers ?? new List<AfcSubtypeLayer>();
        }
    }

}
