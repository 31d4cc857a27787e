/*
 * Wraps one sublayer of a web imagery layer for the layer tree, exposing its name, service id,
 * visibility, connection state and whether it can be added as a feature layer. Child view models
 * for nested sublayers are built recursively in the constructor. Visibility changes and
 * add-as-feature-layer requests go to the parent imagery layer view model that is passed to every
 * node of the subtree.
 */
using ArcGISForCad.Layers.MapLayers;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class SubImageryLayerViewModel : FeatureDatasetViewModelBase<AfcWebImageSubLayer>
    {
        public ImageryLayerViewModel ImageryLayerParent { get; }
        public AfcWebImageSubLayer SubtypeLayer => Instance;
        public string SubLayerName { get; set; }

        private ObservableCollection<SubImageryLayerViewModel> _viewModels;
        public ObservableCollection<SubImageryLayerViewModel> SubLayersViewModels
        {
            get => _viewModels;
            set => Set(nameof(SubLayersViewModels), ref _viewModels, value);
        }

        /// <summary>
        /// Service id of the sublayer; it keys the visibility records and is passed to
        /// AddAsFeatureLayer.
        /// </summary>
        public long Id { get; set; }

        private bool _isSubLayerVisible;
        public bool IsSubLayerVisible
        {
            get => _isSubLayerVisible;
            set => Set(nameof(IsSubLayerVisible), ref _isSubLayerVisible, value);
        }

        public bool CanChangeVisible { get; }

        private bool _isFeatureLayer;
        public bool IsFeatureLayer
        {
            get => _isFeatureLayer;
            set => Set(nameof(IsFeatureLayer), ref _isFeatureLayer, value);
        }

        private bool _isSubLayerConnected;

        public bool IsSubLayerConnected
        {
            get => _isSubLayerConnected;
            set => Set(nameof(IsSubLayerConnected), ref _isSubLayerConnected, value);
        }


        public SubImageryLayerViewModel(AfcWebImageSubLayer subtypeLayer, ImageryLayerViewModel parent, Dictionary<long, bool> visibilityRecords = null) : base(subtypeLayer)
        {
            ImageryLayerParent = parent;
            Id = subtypeLayer.ServiceId;

            SubLayerName = subtypeLayer.Name;

            // A saved visibility for this id overrides the layer's own flag and is written back to
            // the layer. Ids without a record keep the layer's current value.
            if (visibilityRecords != null && visibilityRecords.ContainsKey(Id))
            {
                IsSubLayerVisible = visibilityRecords[Id];
                subtypeLayer.IsVisible = visibilityRecords[Id];
            }
            else
            {
                IsSubLayerVisible = subtypeLayer.IsVisible;
            }

            CanChangeVisible = subtypeLayer.CanChangeVisible;

            // Connection state is copied from the parent once, at construction.
            IsSubLayerConnected = parent.IsConnected;

            IsFeatureLayer = subtypeLayer.IsFeatureLayer;

            #region Relay Command
            Commands.AddCommand("SubLayerVisibility", _ =>
            {
                ImageryLayerParent.SetSubLayerVisibility(SubtypeLayer);
            });

            Commands.AddCommand("AddAsFeatureLayer", _ =>
            {
                ImageryLayerParent.AddAsFeatureLayer(Id);
            }, b =>
            {
                // The command is enabled only for feature-capable sublayers, and only while the
                // parent is not already adding one.
                return !ImageryLayerParent.IsAdding && IsFeatureLayer;
            });


            #endregion Relay Command

            if (SubLayersViewModels != null)
            {
                SubLayersViewModels.Clear();
            }

            // Each child receives the same top-level parent and visibility records, so the whole
            // subtree delegates to one imagery layer view model. The cast requires every nested
            // sublayer to be an AfcWebImageSubLayer.
            SubLayersViewModels =
                new ObservableCollection<SubImageryLayerViewModel>(
                    subtypeLayer.SubLayers.Select(f => new SubImageryLayerViewModel((AfcWebImageSubLayer)f, ImageryLayerParent, visibilityRecords)));
        }
    }
}
