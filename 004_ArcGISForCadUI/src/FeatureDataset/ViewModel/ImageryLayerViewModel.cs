/*
 * Provides view models for an imagery layer and its raster processing templates in a layer tree.
 * ImageryLayerViewModel copies the wrapped layer's state into bindable properties at construction,
 * builds a view model for each sublayer, and registers commands that pass the document and a
 * one-item layer list to the session's map layer service. Sublayer visibility changes come back
 * through PropertyChanged handlers on the sublayer objects. UpdateSubLayersProperties rebuilds the
 * sublayer view models and keeps the visibility recorded from the previous set. Each
 * ProcessingTemplateViewModel is one raster function entry, selected when its name matches the
 * layer's current template name.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel;
using ArcGISForCad.Document;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Common;
using ArcGISForCad.Services;
using Application = ArcGISForCad.App.AfcSession;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class ImageryLayerViewModel : FeatureDatasetViewModelBase<AfcWebImageLayer>
    {
        // Properties @@

        public AfcWebImageLayer WebImageLayer => Instance;

        /// <summary>
        /// May be null; BuildSubLayers then attaches no sublayer handlers, so sublayer view models
        /// stop following visibility changes on the layer side.
        /// </summary>
        private AfcDocument Doc;

        /// <summary>
        /// Read again on each access, so it follows the current session; every command uses ?. and
        /// does nothing when no service is present.
        /// </summary>
        private static IMapLayerService MapLayerService => Application.CurrentSession.MapLayerService;

        private bool _dynamic;
        public bool Dynamic
        {
            get => _dynamic;
            set => Set(nameof(Dynamic), ref _dynamic, value);
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            set => Set(nameof(IsConnected), ref _isConnected, value);
        }

        /// <summary>
        /// Set only in the constructor, from a type test on the wrapped layer.
        /// </summary>
        public bool IsMapImageLayer { get; }

        public bool IsRasterLayer { get; }

        private ObservableCollection<ProcessingTemplateViewModel> _processingTemplateViewModels;
        public ObservableCollection<ProcessingTemplateViewModel> ProcessingTemplateViewModels
        {
            get => _processingTemplateViewModels;
            set => Set(nameof(ProcessingTemplateViewModels), ref _processingTemplateViewModels, value);
        }

        private bool _isVisible;
        public bool IsVisible
        {
            get => _isVisible;
            set => Set(nameof(IsVisible), ref _isVisible, value);
        }

        public int LayerId { get; }

        public string LayerName { get; }

        private ObservableCollection<SubImageryLayerViewModel> _sublayerViewModels;
        public ObservableCollection<SubImageryLayerViewModel> SubLayersViewModels
        {
            get => _sublayerViewModels;
            internal set => Set(nameof(SubLayersViewModels), ref _sublayerViewModels, value);
        }

        private int _transparency;
        public int Transparency
        {
            get => _transparency;
            internal set => Set(nameof(Transparency), ref _transparency, value);
        }
        private bool _serviceAllowsRasterFunctions;
        public bool ServiceAllowsRasterFunctions
        {
            get => _serviceAllowsRasterFunctions;
            internal set => Set(nameof(ServiceAllowsRasterFunctions), ref _serviceAllowsRasterFunctions, value);
        }

        internal bool IsAdding { get; private set; } = false;
        /// <summary>
        /// Keyed by sublayer Id, holding the last visibility seen in the view models. It is passed
        /// to rebuilt sublayer view models, and entries are never removed, so ids of sublayers that
        /// disappear stay in it.
        /// </summary>
        private Dictionary<long, bool> _sublayerVisibilityRecord { get; } = new Dictionary<long, bool>();


        // Constructors @@

        public ImageryLayerViewModel(AfcDocument afcDoc, AfcWebImageLayer imageLayer) : base(imageLayer)
        {
            if (imageLayer == null)
            {
                throw new ArgumentNullException("imageLayer must not be null.");
            }
            
            Doc = afcDoc;
            
            if (imageLayer is AfcMapImageLayer)
            {
                IsMapImageLayer = true;
            }
            if (imageLayer is AfcRasterServiceLayer rasterLayer)
            {
                IsRasterLayer = true;
                // Only raster service layers get templates; for other layers
                // ProcessingTemplateViewModels stays null.
                BuildProcessingTemplateCollection(rasterLayer);
            }

            Dynamic = imageLayer.Dynamic;
            LayerName = imageLayer.Name;
            LayerId = imageLayer.LayerId;
            IsConnected = imageLayer.IsConnected;
            IsVisible = imageLayer.IsVisible;
            Transparency = imageLayer.Transparency;

            // Each sublayer is cast to AfcWebImageSubLayer, so a sublayer of another type throws
            // here. These view models get no visibility record, unlike the ones built in
            // UpdateSubLayersProperties.
            SubLayersViewModels = new ObservableCollection<SubImageryLayerViewModel>(
                ((AfcLayer)imageLayer).SubLayers.Select((f) => new SubImageryLayerViewModel((AfcWebImageSubLayer)f, this)));

            // Must run after the collection is assigned, because BuildSubLayers reads
            // SubLayersViewModels.
            BuildSubLayers();

            Commands.AddCommand("ExtractLayer",
                (o) => { MapLayerService?.ExtractLayer(Doc, new List<AfcWebImageLayer>() { WebImageLayer }); }
            );
            Commands.AddCommand("IdentifyLayer",
                (o) =>
                {
                    MapLayerService?.IdentifyLayer(Doc, WebImageLayer);
                },
                (y) => { return WebImageLayer.IsConnected && WebImageLayer.SupportsIdentify; }
            );
            Commands.AddCommand("LayerTransparency",
                LayerTransparencyCommand
            );
            Commands.AddCommand("LayerVisibility",
                (o) => { MapLayerService?.SetVisibility(Doc, new List<AfcWebImageLayer>() { WebImageLayer }, !WebImageLayer.IsVisible); }
            );
            Commands.AddCommand("RedrawLayer",
                (o) => { MapLayerService?.RedrawLayers(Doc, new List<AfcWebImageLayer>() { WebImageLayer }); }
            );
            Commands.AddCommand("RemoveLayer",
                RemoveLayerCommand,
                (y) => { return !_isDeleting; }
            );
            Commands.AddCommand("SetDynamic",
                (o) => { MapLayerService?.SetDynamic(Doc, new List<AfcWebImageLayer>() { WebImageLayer }, !WebImageLayer.Dynamic); }
            );
            Commands.AddCommand("ViewProperties",
                (x) => { ArcGISForCad.Common.SystemProcess.Start(WebImageLayer?.PropertyUri.ToString()); }
            );
            Commands.AddCommand("ZoomToLayer",
                (o) => { MapLayerService?.ZoomToLayers(Doc, new List<AfcWebImageLayer>() { WebImageLayer }); }
            );
            Commands.AddCommand("SetProcessingTemplate",
                (o) => { MapLayerService?.SetProcessingTemplateName(Doc, WebImageLayer as AfcRasterServiceLayer, o?.ToString()); }
            );
        }

        // Methods @@

        private void BuildSubLayers()
        {
            if (Doc == null || !SubLayersViewModels.Any())
            {
                return;
            }

            // Only top-level sublayer view models are subscribed, and only those whose sublayer
            // can change visibility.
            foreach (AfcWebImageSubLayer subLayer in SubLayersViewModels.Select(vm => vm.SubtypeLayer))
            {
                if (subLayer.CanChangeVisible)
                {
                    subLayer.PropertyChanged += LayerOnPropertyChanged;
                }
            }
        }

        internal void UpdateSubLayersProperties(AfcWebImageLayer imageLayer)
        {
            // A disconnected layer leaves the existing view models and the visibility record
            // unchanged.
            if (!imageLayer.IsConnected)
            {
                return;
            }

            // The visibility record must be filled before the old view models are cleared, so
            // rebuilt sublayers can take back the visibility the user saw. Ids already present
            // take the latest value, so each reload keeps what the user last saw.
            LoadSublayerVisibilityRecord(SubLayersViewModels);

            // Empties the old collection so anything still bound to it clears before the property
            // gets a new instance.
            SubLayersViewModels.Clear();

            SubLayersViewModels = new ObservableCollection<SubImageryLayerViewModel>(
                imageLayer.SubLayers.Select((f) => new SubImageryLayerViewModel((AfcWebImageSubLayer)f, this, _sublayerVisibilityRecord)));

            BuildSubLayers();
        }

        private void LoadSublayerVisibilityRecord(IEnumerable<SubImageryLayerViewModel> viewModels)
        {
            foreach (SubImageryLayerViewModel viewModel in viewModels)
            {
                // Walks the tree depth-first. For example, parent Id 3 visible with child Id 7
                // hidden gives {3: true, 7: false}. The indexer overwrites, so a repeated id keeps
                // the last value visited.
                _sublayerVisibilityRecord[viewModel.Id] = viewModel.IsSubLayerVisible;

                LoadSublayerVisibilityRecord(viewModel.SubLayersViewModels);
            }
        }

        private void LayerOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (!(sender is AfcWebImageSubLayer sentLayer))
            {
                return;
            }

            // Matches by name among top-level view models only; if several share a name, the first
            // one wins.
            var viewModel = SubLayersViewModels.FirstOrDefault((x) => x.SubLayerName.Equals(sentLayer.Name));

            if (viewModel == null)
            {
                return;
            }

            // Changes to any other property are ignored.
            if (e.PropertyName == "IsVisible")
            {
                viewModel.IsSubLayerVisible = sentLayer.IsVisible;
            }
        }

        internal void BuildProcessingTemplateCollection(AfcRasterServiceLayer rasterLayer)
        {
            // A null or disconnected raster layer leaves the existing templates as they are,
            // possibly null.
            if (rasterLayer == null || !rasterLayer.IsConnected)
            {
                return;
            }
            
            ProcessingTemplateViewModels = new ObservableCollection<ProcessingTemplateViewModel>(
                    rasterLayer.RasterFunctionInfos.Select(x => new ProcessingTemplateViewModel(x, rasterLayer.ProcessingTemplateName)));

            // readOnly, do not change in a viewmodel
            ServiceAllowsRasterFunctions = rasterLayer.AllowRasterFunction;
        }

        private void LayerTransparencyCommand(object obj)
        {
            // Accepts any parameter whose text parses as a double, for example "37.8".
            if (!double.TryParse(obj.ToString(), out double transparency) || WebImageLayer == null)
            {
                return;
            }

            // The cast truncates toward zero, so 37.8 becomes 37.
            int transparencyPercent = (int)transparency;

            MapLayerService?.AdjustTransparency(Doc, new List<AfcWebImageLayer>() { WebImageLayer }, transparencyPercent);
        }

        private bool _isDeleting = false;
        internal void RemoveLayerCommand(object obj)
        {
            // Read by the RemoveLayer CanExecute while the service call runs.
            _isDeleting = true;
            MapLayerService?.RemoveLayers(Doc, new List<AfcWebImageLayer>() { WebImageLayer });
            _isDeleting = false;

            return;
        }

        internal void SetSubLayerVisibility(AfcWebImageSubLayer subLayer)
        {
            // Requests the opposite of the sublayer's current state; the view model updates later,
            // when the sublayer raises IsVisible and LayerOnPropertyChanged handles it.
            bool visible = !subLayer.IsVisible;
            MapLayerService?.SetSubLayerVisibility(Doc, new List<AfcWebImageSubLayer>() { subLayer }, visible);
        }

        internal void AddAsFeatureLayer(long sublayerServiceId)
        {
            if (WebImageLayer == null) { return; }

            // True only while the service call is running.
            IsAdding = true;

            // Appends "/" and the id to the service URI, so id 4 adds "/4"; a null ServiceUri
            // leaves only "/4".
            string uri = WebImageLayer.ServiceUri?.ToString() + "/" + sublayerServiceId.ToString();
            MapLayerService?.AddAsWebFeatureLayer(Doc, uri);

            IsAdding = false;
        }
    }

    public class ProcessingTemplateViewModel : Common.ViewModel
    {
        #region Constructors

        public ProcessingTemplateViewModel(AfcRasterFunctionInfos infos, string currentName)
        {
            Name = infos.Name;
            Description = infos.Description;
            // Uses case-sensitive Equals, and a null or blank current name leaves every template
            // unselected.
            Selected = !string.IsNullOrWhiteSpace(currentName) && currentName.Equals(Name);
        }

        #endregion

        #region Public properties

        public string Name { get; }

        public string Description { get; }

        /// <summary>
        /// Doubles each underscore, so "Slope_Degrees" displays as "Slope__Degrees".
        /// </summary>
        public string DisplayName { get => Name?.Replace("_", "__"); }

        private bool _selected;
        public bool Selected { get => _selected; set => Set(nameof(Selected), ref _selected, value); }

        #endregion
    }
}
