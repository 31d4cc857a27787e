/*
 * Mirrors the web image layers of the current document's map as ImageryLayerViewModel entries and
 * keeps them in step with the map. Map add and remove events add or drop entries, and each layer's
 * PropertyChanged is routed to LayerOnPropertyChanged, which copies the changed value onto the
 * matching entry. When the session switches documents, Rebuild detaches every handler from the old
 * map, swaps the document, refills the list and reattaches. Unsubscribe must be called to detach
 * all of these handlers, including the session-wide one.
 */
namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    using System.Linq;

    using ArcGISForCad.App;
    using ArcGISForCad.Common;
    using ArcGISForCad.Document;
    using ArcGISForCad.Layers;
    using ArcGISForCad.Layers.MapLayers;
    using ArcGISForCad.Map;
    using ArcGISForCad.UI.Common;

    using ExtensionMethods = Common.ExtensionMethods;

    /// <summary>
    /// View model for <see cref="ImageryLayerCollectionView"/>.
    /// </summary>
    internal class ImageryLayerCollectionViewModel : FeatureDatasetViewModelBase<AfcMap>
    {
        /// <summary>
        /// Every subscription targets this document's map, so it may only change between
        /// _unsubscribe and _subscribe.
        /// </summary>
        private AfcDocument _doc;
        private bool _allDynamic;
        private bool _allVisibility;
        /// <summary>
        /// Gets or sets options for dynamic property whether in a tree.
        /// </summary>
        public bool AllDynamic
        {
            get => _allDynamic;
            set => this.Set(nameof(this.AllDynamic), ref _allDynamic, value);
        }

        /// <summary>
        /// Gets or sets options for visibility property whether in a tree.
        /// </summary>
        public bool AllVisibility
        {
            get => _allVisibility;
            set => this.Set(nameof(this.AllVisibility), ref _allVisibility, value);
        }

        /// <summary>
        /// Gets a list of <see cref="ImageryLayerViewModel"/>.
        /// </summary>
        public FeatureDatasetObservableCollection<ImageryLayerViewModel> ImageryLayersViewModels { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ImageryLayerCollectionViewModel"/> class.
        /// Constructor.
        /// </summary>
        /// <param name="afcDoc">Document.</param>
        public ImageryLayerCollectionViewModel(AfcDocument afcDoc)
            : base(afcDoc.Map)
        {
            this._doc = afcDoc;
            // The session event holds a reference to this view model until Unsubscribe detaches it.
            AfcSession.CurrentSession.OnDocumentChanged += this.OnDocumentChanged;
            // Passes a reference-equality comparer and a factory that wraps only AfcWebImageLayer
            // items; any other layer yields null.
            this.ImageryLayersViewModels = new FeatureDatasetObservableCollection<ImageryLayerViewModel>(
                FeatureDatasetViewModelBase<AfcWebImageLayer>.InstanceReferenceEquals,
                layer => layer is AfcWebImageLayer e ? new ImageryLayerViewModel(this._doc, e) : null);

            // Fills the list first, then hooks the map's add and remove events for later changes.
            this.BuildMapLayers();
            this._subscribe();
        }

        /// <summary>
        /// Called when the view that holds this view model is removed.
        /// </summary>
        public override void Unsubscribe()
        {
            // Map and layer handlers come off first, then the session event.
            this._unsubscribe();
            AfcSession.CurrentSession.OnDocumentChanged -= this.OnDocumentChanged;
        }

        /// <summary>
        /// Rebuild viewmodel collection with the new Afcdocument.
        /// </summary>
        /// <param name="afcDoc">Document.</param>
        internal void Rebuild(AfcDocument afcDoc)
        {
            // A null document is ignored, so the old document's layers and handlers stay in place.
            if (afcDoc == null)
            {
                return;
            }

            // Detaching must happen before _doc is replaced; otherwise the handlers would stay on
            // the old map and its layers.
            this._unsubscribe();
            this._doc = afcDoc;
            this.BuildMapLayers();
            this._subscribe();
        }
        private void OnDocumentChanged(object sender, AfcSession.DocumentChangedArgs e)
        {
            // A change to no document keeps the previous list.
            if (e.NewDocument == null)
            {
                return;
            }

            this.Rebuild(e.NewDocument);
        }

        /// <summary>
        /// Build map layers.
        /// </summary>
        private void BuildMapLayers()
        {
            // Clearing first means a document with no web image layers ends with an empty list.
            this.ImageryLayersViewModels.Clear();
            if (this._doc == null || !this._doc.Map.WebImageLayers.Any())
            {
                return;
            }

            foreach (var layer in _doc.Map.WebImageLayers)
            {
                // Each existing layer is hooked so later property changes reach the matching
                // entry.
                layer.PropertyChanged += this.LayerOnPropertyChanged;
            }

            this.ImageryLayersViewModels.Add(this._doc.Map.WebImageLayers.Select(x =>  new ImageryLayerViewModel(this._doc, x)));
        }
        #region Event Link
        /// <summary>
        /// Requires _doc and its Map to be non-null.
        /// </summary>
        private void _subscribe()
        {
            this._doc.Map.OnLayerAdded += this.Map_OnLayerAdded;
            this._doc.Map.OnLayerRemoved += this.Map_OnLayerRemoved;
        }
        private void _unsubscribe()
        {
            // Layer handlers are removed while _doc still points at the map they were attached to.
            this._unsubscribeFromMapLayers();
            this._doc.Map.OnLayerAdded -= this.Map_OnLayerAdded;
            this._doc.Map.OnLayerRemoved -= this.Map_OnLayerRemoved;
        }
        private void _unsubscribeFromMapLayers()
        {
            if (this._doc?.Map == null)
            {
                return;
            }

            var mapLayers = this._doc.Map.WebImageLayers;
            if (mapLayers == null)
            {
                return;
            }

            foreach (var layer in mapLayers)
            {
                layer.PropertyChanged -= this.LayerOnPropertyChanged;
            }
        }
        private void LayerOnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (!(sender is AfcWebImageLayer sentLayer))
            {
                return;
            }
            // Entries are matched by LayerId; changes from a layer with no entry are ignored.
            var viewModel = this.ImageryLayersViewModels.FirstOrDefault(x =>
                x.LayerId.Equals(sentLayer.LayerId));
            if (viewModel == null)
            {
                return;
            }

            // Only the listed property names are copied; any other change is ignored.
            switch (e.PropertyName)
            {
                case "Dynamic":
                    viewModel.Dynamic = sentLayer.Dynamic;
                    break;

                case "Transparency":
                    viewModel.Transparency = sentLayer.Transparency;
                    break;

                case "IsVisible":
                    viewModel.IsVisible = sentLayer.IsVisible;
                    break;

                case "IsConnected":
                    viewModel.IsConnected = sentLayer.IsConnected;
                    // Non-raster layers pass null here, because the as cast yields null.
                    viewModel.BuildProcessingTemplateCollection(sender as AfcRasterServiceLayer);
                    viewModel.UpdateSubLayersProperties(sentLayer);
                    break;

                case "ProcessingTemplateName":
                    if (sender is AfcRasterServiceLayer rasterServiceLayer)
                    {
                        // Marks every template whose Name equals the layer's template name and
                        // clears all others. For example, if the name is "A", only the template
                        // named "A" stays selected, and no template matches when none is named
                        // "A".
                        foreach (var t in viewModel.ProcessingTemplateViewModels)
                        {
                            t.Selected = rasterServiceLayer?.ProcessingTemplateName == t.Name;
                        }
                    }
                    break;
            }
        }
        private void Map_OnLayerAdded(object sender, ItemAddedArgs<AfcLayer> e)
        {
            if(!(e.ModifiedItem is AfcWebImageLayer imageryLayer))
            {
                return;
            }
            // The entry is added before the layer is hooked, so the first routed change finds it.
            this.ImageryLayersViewModels.Add(new ImageryLayerViewModel(this._doc, imageryLayer));
            imageryLayer.PropertyChanged += this.LayerOnPropertyChanged;
        }
        private void Map_OnLayerRemoved(object sender, ItemRemovedArgs<AfcLayer> e)
        {
            if (!(e.ModifiedItem is AfcWebImageLayer imageryLayer))
            {
                return;
            }
            var layerViewModel = this.ImageryLayersViewModels.FirstOrDefault(x =>
                x.LayerId == imageryLayer.LayerId);

            // Without a matching entry the layer's handler is left attached.
            if (layerViewModel == null)
            {
                return;
            }

            imageryLayer.PropertyChanged -= this.LayerOnPropertyChanged;
            this.ImageryLayersViewModels.Remove(layerViewModel);
        }
        #endregion
    }
}
