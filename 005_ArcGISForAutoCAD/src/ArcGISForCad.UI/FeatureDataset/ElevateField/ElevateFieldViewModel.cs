using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Services;

namespace ArcGISForCad.UI.FeatureDataset.ElevateField
{
    /// <summary>
    /// The layer, field and field unit chosen for elevating features.
    /// </summary>
    public class ElevateToFieldEventArgs : EventArgs
    {
        public ElevateToFieldEventArgs(AfcFeatureLayer featureLayer, IAfcField field, double conversionFactor)
        {
            FeatureLayer = featureLayer;
            Field = field;
            ConversionFactor = conversionFactor;
        }

        public AfcFeatureLayer FeatureLayer { get; }
        public IAfcField Field { get; }
        public double ConversionFactor { get; }
    }

    /// <summary>
    /// Dialog model for elevating features from a numeric field. The field's values are converted
    /// from the chosen unit into the map unit; with an unknown map unit they are used unchanged.
    /// </summary>
    public class ElevateFieldViewModel : Common.ViewModel
    {
        private readonly IUnitConverterService _unitConverter;
        private readonly IReadOnlyDictionary<AfcFeatureLayer, List<IAfcField>> _layerFields;
        private readonly Units? _mapUnits;
        private AfcFeatureLayer _selectedLayer;
        private IAfcField _selectedField;
        private Units _fieldUnits;

        public ElevateFieldViewModel(AfcDocument document, IUnitConverterService unitConverter,
            IReadOnlyDictionary<AfcFeatureLayer, List<IAfcField>> layerFields, AfcFeatureLayer selectedLayer)
        {
            _unitConverter = unitConverter;
            _layerFields = layerFields;
            // Null means the map unit is unknown. ConversionFactor is then 1.0.
            _mapUnits = unitConverter.FromUnitId(document.Map.UnitWkid);
            // An unknown map unit starts the field unit at the first supported unit. An empty list
            // throws.
            _fieldUnits = _mapUnits ?? unitConverter.SupportedUnits.First();
            // A null or unlisted layer falls back to the first key, and an empty dictionary
            // throws. Going through the setter also picks the layer's first field.
            SelectedLayer = selectedLayer != null && layerFields.ContainsKey(selectedLayer) ? selectedLayer : layerFields.Keys.First();

            // Elevate is enabled only with a field. It raises the request first and then closes
            // the dialog.
            Commands.AddCommand("Elevate", _ =>
            {
                ElevateToFieldRequested?.Invoke(this, new ElevateToFieldEventArgs(SelectedLayer, SelectedField, ConversionFactor));
                CloseTrigger = true;
            }, _ => SelectedField != null);
        }

        public event EventHandler<ElevateToFieldEventArgs> ElevateToFieldRequested;

        public IEnumerable<AfcFeatureLayer> FeatureLayers => _layerFields.Keys;

        public AfcFeatureLayer SelectedLayer
        {
            get => _selectedLayer;
            set
            {
                if (!Set(nameof(SelectedLayer), ref _selectedLayer, value))
                    return;
                Notify(nameof(Fields));
                // A new layer resets the field to its first one. A layer without fields gives
                // null, which disables Elevate.
                SelectedField = Fields.FirstOrDefault();
            }
        }

        /// <summary>
        /// No layer gives an empty list.
        /// </summary>
        public IReadOnlyList<IAfcField> Fields => _selectedLayer == null ? [] : _layerFields[_selectedLayer];

        public IAfcField SelectedField
        {
            get => _selectedField;
            set => Set(nameof(SelectedField), ref _selectedField, value);
        }

        public IReadOnlyList<Units> SupportedUnits => _unitConverter.SupportedUnits;

        public Units FieldUnits
        {
            get => _fieldUnits;
            set => Set(nameof(FieldUnits), ref _fieldUnits, value);
        }

        /// <summary>
        /// The factor is computed on each read from the current FieldUnits, so it is taken at the
        /// moment Elevate runs.
        /// </summary>
        public double ConversionFactor =>
            _mapUnits.HasValue ? _unitConverter.GetConversionFactor(FieldUnits, _mapUnits.Value) : 1.0;
    }
}
