/*
 * Keeps the panel's list of document feature layers in step with the active document's map. The
 * collection builds a FeatureLayerViewModel only for AfcDocumentFeatureLayer items. StartWatching
 * hooks the map's layer added and removed events straight into that collection, plus the session's
 * document-changed event, which triggers Rebuild against the new document. StopWatching must run
 * before the map is swapped so the old map's handlers are detached. IsSharingEnabled follows the
 * map's Wkt and is false while the spatial reference is unknown.
 */
using System.Linq;
using ArcGISForCad.App;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Services;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class DocumentFeatureLayerCollectionViewModel : FeatureDatasetViewModelBase<Map.AfcMap>
    {
        private ArcGISForCad.Document.AfcDocument _doc;
        /// <summary>
        /// Static, so the selection is shared by every instance and outlives a rebuild.
        /// </summary>
        private static FeatureLayerViewModel _selectedFeatureLayer;

        private bool _isSharingEnabled;

        private static IFeatureLayerService FeatureLayerService => ArcGISForCad.App.AfcSession.CurrentSession.FeatureLayerService;

        public DocumentFeatureLayerCollectionViewModel(ArcGISForCad.Document.AfcDocument afcDoc) : base(afcDoc.Map)
        {
            _doc = afcDoc;
            FeatureLayers = new FeatureDatasetObservableCollection<FeatureLayerViewModel>(FeatureDatasetViewModelBase<AfcFeatureLayer>.InstanceReferenceEquals,
                layer =>
                    layer is AfcDocumentFeatureLayer lyr ? new FeatureLayerViewModel(_doc, lyr) : null);

            BuildDocumentFeatureLayers();
            StartWatching();

            // Sharing depends on a known spatial reference, so the flag is refreshed whenever Wkt
            // changes.
            IsSharingEnabled = !Instance.IsUnknownWkt;
            Instance.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName != nameof(Instance.Wkt)) { return; }
                IsSharingEnabled = !Instance.IsUnknownWkt;
            };

            Commands.AddCommand("AddNewDocumentFeatureLayer", _ => AddNewDocumentFeatureLayer());

            Commands.AddCommand("ShareAll", ShareAll);
        }

        public override void Unsubscribe()
        {
            StopWatching();
        }

        internal void Rebuild(AfcDocument doc)
        {
            // Detach from the old map before Instance is replaced; afterwards its handlers could
            // no longer be removed from it.
            StopWatching();

            _doc = doc;
            FeatureLayers.Clear();
            Instance = _doc.Map;
            FeatureLayers.Add(Instance.DocumentFeatureLayers.Select(f => new FeatureLayerViewModel(_doc, f)));

            IsSharingEnabled = !Instance.IsUnknownWkt;
            Instance.PropertyChanged += (s, args) =>
            {
                if (args.PropertyName != nameof(Instance.Wkt)) { return; }
                IsSharingEnabled = !Instance.IsUnknownWkt;
            };

            StartWatching();
        }

        public static FeatureLayerViewModel SelectedFeatureLayer
        {
            get => _selectedFeatureLayer;
            set
            {
                // Also sets the shared base selection, so picking a layer here replaces a
                // selection made in the web feature layer list, which writes the same property.
                FeatureDatasetViewModel.SelectedBaseFeatureLayer = value;
                _selectedFeatureLayer = value;
            }
        }

        public FeatureDatasetObservableCollection<FeatureLayerViewModel> FeatureLayers { get; }

        public bool IsSharingEnabled
        {
            get => _isSharingEnabled;
            set 
            {
                Set(nameof(IsSharingEnabled), ref _isSharingEnabled, value);
            }
        }

        private void ShareAll(object obj)
        {
            // Annotation and dimension layers are left out, and the remaining layers are passed as
            // both lists of the share call. Nothing happens when the session has no feature layer
            // service.
            var lyrs = _doc.Map.DocumentFeatureLayers.Where(g =>
                g.GeometryType != GeometryType.Annotation &&
                g.GeometryType != GeometryType.Dimension).ToList();
            FeatureLayerService?.ShareAsFeatureServiceAsync.Invoke(_doc, lyrs, lyrs);
        }

        private void StopWatching()
        {
            if (Instance != null)
            {
                Instance.OnLayerAdded -= FeatureLayers.ItemAdded;
                Instance.OnLayerRemoved -= FeatureLayers.ItemRemoved;
            }
            // Removing a handler that was never added has no effect on a C# event, so this may run
            // before StartWatching or twice in a row.
            AfcSession.CurrentSession.OnDocumentChanged -= DocumentChanged;
        }

        private void StartWatching()
        {
            if (Instance != null)
            {
                Instance.OnLayerAdded += FeatureLayers.ItemAdded;
                Instance.OnLayerRemoved += FeatureLayers.ItemRemoved;
            }
            AfcSession.CurrentSession.OnDocumentChanged += DocumentChanged;
        }

        private void AddNewDocumentFeatureLayer()
        {
            FeatureLayerService?.AddNewDocumentFeatureLayer.Invoke(_doc);
        }

        private void BuildDocumentFeatureLayers()
        {
            FeatureLayers.Clear();

            // Clearing first means a missing document or an empty map leaves the list empty.
            if (_doc == null || !_doc.Map.DocumentFeatureLayers.Any()) { return; }

            foreach (var dfl in _doc.Map.DocumentFeatureLayers)
            {
                FeatureLayers.Add(new FeatureLayerViewModel(_doc, dfl));
            }
        }

        private void DocumentChanged(object sender, AfcSession.DocumentChangedArgs documentChangedArgs)
        {
            // When the session reports no new document, the old list and subscriptions are kept.
            if (documentChangedArgs.NewDocument == null) { return; }
            Rebuild(documentChangedArgs.NewDocument);
        }
    }

}
