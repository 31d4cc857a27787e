/*
 * Keeps the list of web feature layers for the active document's map and offers commands that act
 * on all of them at once. It follows the same pattern as the document layer list. The collection
 * turns only AfcWebFeatureLayer items into view models, the map's layer events feed it directly,
 * and a session document change rebuilds it for the new document. The discard, synchronize and
 * extract commands read _doc when invoked, so they target whichever document is current at that
 * moment.
 */
using System.Linq;
using ArcGISForCad.App;
using ArcGISForCad.Document;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Services;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    internal class WebFeatureLayerCollectionViewModel : FeatureDatasetViewModelBase<Map.AfcMap>
    {
        private ArcGISForCad.Document.AfcDocument _doc;

        private static FeatureLayerViewModel _selectedFeatureService;

        private static IFeatureLayerService LayerService => ArcGISForCad.App.AfcSession.CurrentSession.FeatureLayerService;

        public WebFeatureLayerCollectionViewModel(ArcGISForCad.Document.AfcDocument afcDoc)
            : base(afcDoc?.Map)
        {
            _doc = afcDoc;
            FeatureServices = new FeatureDatasetObservableCollection<FeatureLayerViewModel>(FeatureDatasetViewModelBase<AfcFeatureLayer>.InstanceReferenceEquals,
                layer =>
                {
                    return layer is ArcGISForCad.Layers.FeatureLayers.AfcWebFeatureLayer lyr ? new FeatureLayerViewModel(_doc, lyr) : null;
                });

            BuildWebFeatureLayers();
            StartWatching();

            // Each command passes every web feature layer of the current map to the session's
            // feature layer service.
            Commands.AddCommand("DiscardAllEdits", (o) =>
            {
                LayerService.DiscardEdits.Invoke(_doc, _doc.Map.WebFeatureLayers);
            });

            Commands.AddCommand("SynchronizeAll", (o) =>
            {
                LayerService.Synchronize.Invoke(_doc, _doc.Map.WebFeatureLayers, true);
            });

            Commands.AddCommand("ExtractAll", (o) =>
            {
                LayerService.Extract.Invoke(_doc, _doc.Map.WebFeatureLayers);
            });
        }

        /// <summary>
        /// Handlers on the session outlive this object otherwise, so the view that holds it detaches
        /// them when it is removed.
        /// </summary>
        public override void Unsubscribe()
        {
            StopWatching();
        }

        public static FeatureLayerViewModel SelectedFeatureService
        {
            get => _selectedFeatureService;
            set
            {
                // Writes the same base selection as the document layer list, so selecting a
                // service replaces a document layer selection there.
                FeatureDatasetViewModel.SelectedBaseFeatureLayer = value;
                _selectedFeatureService = value;
            }
        }

        public FeatureDatasetObservableCollection<FeatureLayerViewModel> FeatureServices { get; }

        private void StopWatching()
        {
            if (Instance != null)
            {
                Instance.OnLayerAdded -= FeatureServices.ItemAdded;
                Instance.OnLayerRemoved -= FeatureServices.ItemRemoved;
            }
            AfcSession.CurrentSession.OnDocumentChanged -= DocumentChanged;
        }

        private void StartWatching()
        {
            if (Instance != null)
            {
                Instance.OnLayerAdded += FeatureServices.ItemAdded;
                Instance.OnLayerRemoved += FeatureServices.ItemRemoved;
            }
            AfcSession.CurrentSession.OnDocumentChanged += DocumentChanged;
        }

        private void BuildWebFeatureLayers()
        {
            FeatureServices.Clear();

            // HasWebFeatureLayers short-cuts the empty case, and the list has already been
            // cleared.
            if (_doc == null || !_doc.Map.HasWebFeatureLayers) { return; }

            foreach (var wfl in _doc.Map.WebFeatureLayers)
            {
                FeatureServices.Add(new FeatureLayerViewModel(_doc, wfl));
            }
        }

        public void Rebuild(ArcGISForCad.Document.AfcDocument afcDoc)
        {
            // Handlers leave the old map before Instance changes and are attached to the new map
            // only after the list holds its layers.
            StopWatching();
            FeatureServices.Clear();
            _doc = afcDoc;
            Instance = _doc.Map;
            FeatureServices.Add(Instance.WebFeatureLayers.Select(f => new FeatureLayerViewModel(_doc, f)));
            StartWatching();
        }

        private void DocumentChanged(object sender, AfcSession.DocumentChangedArgs documentChangedArgs)
        {
            // A null new document leaves the current list and subscriptions in place.
            if (documentChangedArgs.NewDocument == null) { return; }
            Rebuild(documentChangedArgs.NewDocument);
        }
    }
}
