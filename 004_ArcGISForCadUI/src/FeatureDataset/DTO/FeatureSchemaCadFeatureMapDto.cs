/*
 * Bundles the CAD features found per feature schema with each feature layer's subtype layers and a
 * total count.
 */
using System.Collections.Generic;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;

namespace ArcGISForCad.UI.FeatureDataset.DTO
{
    public class FeatureSchemaCadFeatureMapDto
    {
        public IDictionary<IFeatureSchema, IReadOnlyList<CadFeature>> SchemaFeaturesMap { get; set; }
        /// <summary>
        /// Keys are parent feature layers; each value holds that layer's subtype layers.
        /// </summary>
        public Dictionary<AfcFeatureLayer, List<AfcSubtypeLayer>> SubtypesDictionary { get; set; }

        public int TotalUniqueCount { get; set; }
    }
}
