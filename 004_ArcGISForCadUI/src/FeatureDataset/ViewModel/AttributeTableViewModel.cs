using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.UI.FeatureDataset.DTO;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    /// <summary>
    /// Rows of one feature layer (or one of its subtypes) for the attribute table: the first column
    /// holds the CadFeature, every other column the FieldsViewModel of a field.
    /// </summary>
    internal class AttributeTableViewModel : BaseFeatureLayerTrackingViewModel
    {
        private AfcFeatureLayer _selectedFeatureLayer;
        private IFeatureSchema _selectedSublayer;
        private DataTable _dataTable;

        public AttributeTableViewModel(IReadOnlyList<AfcFeatureLayer> featureLayers, AfcDocument afcDoc, FeatureSchemaCadFeatureMapDto dto) : base(afcDoc)
        {
            FeatureLayers = featureLayers;
            // Only the first schema of the map is used. An empty map makes First throw.
            var schema = dto.SchemaFeaturesMap.Keys.First();
            SelectedFeatures = dto.SchemaFeaturesMap[schema].ToList();
            // The field is set directly and before SelectedFeatureLayer, so the layer setter keeps
            // a subtype of the new layer and builds the first table for it. For a plain feature
            // layer this leaves null, which means all records.
            _selectedSublayer = schema as AfcSubtypeLayer;
            // A schema that is neither a feature layer nor a subtype layer makes the cast throw.
            SelectedFeatureLayer = schema as AfcFeatureLayer ?? ((AfcSubtypeLayer)schema).Parent as AfcFeatureLayer;
            // The selection made in the select-by-attributes dialog comes back through SelectionChanged.
            Commands.AddCommand("SelectByAttributes",
                _ => FeatureLayerService.SelectByAttributes(Doc, CurrentSchema, (sender, args) => SelectionChanged?.Invoke(sender, args)));
        }

        public event EventHandler<EventArgs> SelectionChanged;

        public IReadOnlyList<AfcFeatureLayer> FeatureLayers { get; }

        public AfcFeatureLayer SelectedFeatureLayer
        {
            get => _selectedFeatureLayer;
            set
            {
                // With no change nothing below runs, so the table is not rebuilt.
                if (!Set(nameof(SelectedFeatureLayer), ref _selectedFeatureLayer, value)) return;
                // A subtype of the previous layer does not belong to the new one.
                if (_selectedSublayer is AfcSubtypeLayer subtype && !Equals(subtype.Parent, value))
                    _selectedSublayer = null;
                Notify(nameof(Sublayers));
                Notify(nameof(SelectedSublayer));
                UpdateDataTable();
            }
        }

        /// <summary>
        /// The layer itself first (all records), then its subtype layers.
        /// </summary>
        public IReadOnlyList<IFeatureSchema> Sublayers =>
            new[] { (IFeatureSchema)SelectedFeatureLayer }.Concat(SelectedFeatureLayer.SubLayers.OfType<AfcSubtypeLayer>()).ToList();

        public IFeatureSchema SelectedSublayer
        {
            get => _selectedSublayer;
            set
            {
                if (Set(nameof(SelectedSublayer), ref _selectedSublayer, value)) UpdateDataTable();
            }
        }

        /// <summary>
        /// A null sublayer stands for the whole layer.
        /// </summary>
        private IFeatureSchema CurrentSchema => SelectedSublayer ?? SelectedFeatureLayer;

        public List<CadFeature> CurrentFeatures { get; private set; }

        public List<CadFeature> SelectedFeatures { get; set; }

        public DataTable DataTable
        {
            get => _dataTable;
            private set => Set(nameof(DataTable), ref _dataTable, value);
        }

        public void SelectAndZoomFeatures(IList selectedItems)
        {
            // Column 0 holds the CadFeature. Items that are not DataRowView are dropped.
            SelectedFeatures = selectedItems.OfType<DataRowView>().Select(x => x.Row.ItemArray[0] as CadFeature).ToList();
            FeatureLayerService.SelectAndZoomFeatures(Doc, SelectedFeatures);
        }

        private void UpdateDataTable()
        {
            var schema = CurrentSchema;
            var fields = schema.Fields.ToList();
            // A locked web layer makes every cell read-only, whatever the feature or field says.
            var locked = SelectedFeatureLayer is AfcWebFeatureLayer { IsLocked: true };
            CurrentFeatures = FeatureLayerService.GetCadFeatures(Doc, schema).ToList();

            var table = new DataTable();
            // Field names become column names, so two fields with the same name make Columns.Add
            // throw DuplicateNameException.
            table.Columns.Add("__CADFEATURE__", typeof(CadFeature));
            foreach (var field in fields) table.Columns.Add((string)field.FieldName, typeof(object));
            foreach (var feature in CurrentFeatures)
            {
                // The second argument marks the cell read-only and the third marks the schema's
                // subtype field. Without a subtype field the third is false.
                table.Rows.Add(new object[] { feature }.Concat(fields.Select(field =>
                    new FieldsViewModel(field, locked || feature.IsReadOnly || field.ReadOnly,
                        Equals(field.FieldName, schema.SubtypeField?.FieldName), feature[field]))).ToArray());
            }

            // The table is assigned only once it is complete, so the view is notified about a
            // filled table.
            DataTable = table;
        }
    }
}
