/*
 * Pairs a feature with its schema; the constructor sets both once, and only code inside this
 * assembly can read them.
 */
using ArcGISForCad.Layers.FeatureLayers.Interface;

namespace ArcGISForCad.Features
{
    public class ModifiedFeatureDto
    {
        internal IFeatureSchema FeatureSchema { get; }
        internal CadFeature Feature { get; }
        public ModifiedFeatureDto(IFeatureSchema featureSchema, CadFeature feature)
        {
            FeatureSchema = featureSchema;
            Feature = feature;
        }
    }
}
