/*
 * Wraps one subtype layer for the layer tree, exposing its name and linking it to the view model
 * of its parent feature layer.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class SubFeatureLayerViewModel : FeatureDatasetViewModelBase<AfcSubtypeLayer>
    {
        public FeatureLayerViewModel FeatureLayerParent { get; }
        public AfcSubtypeLayer SubtypeLayer => Instance;

        public string Name => Instance.Name;

        public SubFeatureLayerViewModel(AfcSubtypeLayer subtypeLayer, FeatureLayerViewModel parent) : base(subtypeLayer)
        {
            FeatureLayerParent = parent;
        }
    }
}
