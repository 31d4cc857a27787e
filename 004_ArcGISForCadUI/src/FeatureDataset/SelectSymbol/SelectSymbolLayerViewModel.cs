/*
 * Lets the user pick one name from a supplied set of symbol layers. The Assign command asks the
 * session's feature layer service to assign that name to the given schema in the given document.
 * The service's boolean result is written to CloseTrigger.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Services;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.SelectSymbol
{
    public class SelectSymbolLayerViewModel : ArcGISForCad.UI.Common.ViewModel
    {
        private readonly AfcDocument _afcDoc;
        private readonly IFeatureSchema _featureSchema;
        private readonly ICollection<string> _symbolLayers;
        private string _selectedSymbolLayer;

        /// <summary>
        /// Read on every access, so it always uses whichever session is current at that moment.
        /// </summary>
        protected static IFeatureLayerService FeatureLayerService => AfcSession.CurrentSession.FeatureLayerService;

        /// <summary>
        /// True only for a non-blank name; a name that is only whitespace counts as no selection.
        /// </summary>
        public bool LayerIsSelected => !string.IsNullOrWhiteSpace(_selectedSymbolLayer);
        
        public string SelectedSymbolLayer
        {
            get => _selectedSymbolLayer;
            set
            {
                // LayerIsSelected is derived from this field, so it is announced only when Set
                // reports that the value actually changed.
                if (Set(nameof(SelectedSymbolLayer), ref _selectedSymbolLayer, value))
                    Notify(nameof(LayerIsSelected));
            }
        }

        public ICollection<string> SymbolLayers => _symbolLayers;

        public SelectSymbolLayerViewModel(AfcDocument afcDoc, IFeatureSchema featureSchema,
            ICollection<string> symbolLayers)
        {
            _afcDoc = afcDoc;
            _featureSchema = featureSchema;
            _symbolLayers = symbolLayers;

            Commands.AddCommand("Assign", AssignCommand);
        }

        private void AssignCommand(object obj)
        {
            CloseTrigger = (FeatureLayerService?.AssignSymbolLayer(_afcDoc, _featureSchema, SelectedSymbolLayer)).Value;
        }
    }
}
