/*
 * Rewrites the comma-separated layer lists held by a schema's layer filter conditions, either when
 * a CAD layer is renamed or when everything except a parent layer must be removed. Before any
 * comparison or write, each name goes through AfaConditionService's wildcard escaping, so
 * comparisons and new values use the escaped form.
 */
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System.Linq;

namespace ArcGISForAutoCAD.FeatureLayer
{
    internal static class AfaFeatureFilterUtility
    {
        public static void FindAndReplaceCadLayerNameInFilterExpression(IFeatureSchema featureSchema, string oldCadLayerName, string newCadLayerName)
        {
            foreach (var condition in featureSchema.FilterExpression.Conditions.OfType<LayerCondition>())
            {
                var targetValues = condition.TargetValue.ToString().Split(',');
                var escapedOldCadLayerName = AfaConditionService.EscapeAutoCadWildCardCharacters(oldCadLayerName);
                var escapedNewCadLayerName = AfaConditionService.EscapeAutoCadWildCardCharacters(newCadLayerName);
                for (var i = 0; i < targetValues.Count(); i++)
                {
                    // Only exact whole entries are replaced; for example, renaming "A.B" to "C"
                    // turns "X,A`.B" into "X,C".
                    if (targetValues[i] == escapedOldCadLayerName)
                    {
                        targetValues[i] = escapedNewCadLayerName;
                    }
                }

                condition.TargetValue = string.Join(",", targetValues);
            }
        }

        public static void RemoveSublayersFromFilterExpression(IFeatureSchema featureSchema, string parentCadLayerName)
        {
            foreach (var condition in featureSchema.FilterExpression.Conditions.OfType<LayerCondition>())
            {
                var escapedCadLayerName = AfaConditionService.EscapeAutoCadWildCardCharacters(parentCadLayerName);
                var targetValues = condition.TargetValue.ToString().Split(',');
                // Keeps only the entry equal to the escaped parent name, so "P,Q" with parent "P"
                // becomes "P". When no entry matches, TargetValue becomes null.
                condition.TargetValue = targetValues.FirstOrDefault(layerName => layerName == escapedCadLayerName);
            }
        }
    }
}
