namespace IndoorsForAutoCAD.UI
{
    using System.Collections.Generic;
    using System.Linq;
    using Common;

    /// <summary>
    /// Between a feature layer's filter and the drawing layers ticked in the editor.
    /// </summary>
    public static class LayerFilterExtension
    {
        public static List<string> GetSelectedLayers(this IEnumerable<LayerItem> layers)
        {
            return layers.Where(layer => layer.IsSelected).Select(layer => layer.LayerName).ToList();
        }

        /// <summary>
        /// A filter with any condition on other than the drawing layer is not a plain layer list.
        /// </summary>
        public static bool IsCustomFeatureLayer(this CompositeCondition filter)
        {
            return filter.Conditions.Any(c => c.Source != Literals.DxfConditionCodeLayer);
        }

        /// <summary>
        /// The drawing layers of the filter, e.g. ("8" . "A,B") gives A and B.
        /// </summary>
        public static List<string> GetLayerFilter(this CompositeCondition filter)
        {
            return filter.Conditions.Where(c => c.Source == Literals.DxfConditionCodeLayer).SelectMany(c => c.TargetValue.Split(',')).ToList();
        }
    }
}
