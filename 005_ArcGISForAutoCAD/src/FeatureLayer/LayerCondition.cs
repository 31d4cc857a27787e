/*
 * Condition on a layer name under the key "8". DeepClone rebuilds it from the stored name and
 * comparison type.
 */
using ArcGISForCad.Common.FeatureLayer.Condition;
using System.Globalization;

namespace ArcGISForAutoCAD.FeatureLayer
{
    public class LayerCondition(string layerName, Comparison type = default) : Condition("8", layerName, type)
    {
        public override Condition DeepClone()
        {
            return new LayerCondition(TargetValue.ToString(CultureInfo.InvariantCulture), ComparisonType);
        }
    }
}
