/*
 * Pushes an edited attribute cell into every editable feature under the view model. Before an edit
 * starts, the cell's value is saved; when the edit ends, the new value is written to each
 * non-read-only feature and each changed feature is recorded through the view model. The cell then
 * shows the new value, the old value or a "varies" marker, depending on how many writes succeeded.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ArcGISForCad.App;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// AttributeEditor.xaml 的交互逻辑
    /// </summary>
    public partial class AttributeEditorView : Window
    {
        private readonly AttributeEditorViewModel _viewModel;
        /// <summary>
        /// Captured when a cell enters edit mode; if it is null, the field's default value is used
        /// as the value to restore.
        /// </summary>
        private System.IConvertible OldValue { get; set; }

        internal AttributeEditorView(AttributeEditorViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = _viewModel;
            InitializeComponent();
        }

        /// <summary>
        /// Modify the CAD data, called after the cell is edited, and the mouse moves to other rows
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DataGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var property = e.Row.DataContext as FieldsViewModel;
            var afterValue = property?.CurrentValue;
            var oldValue = OldValue ?? property?.Field.DefaultValue;

            // Return if the item is not a proper property.
            if (property == null
                || afterValue == null
                || !property.CanEditValue
                || e.EditAction == DataGridEditAction.Cancel
                || string.Equals(afterValue.ToString(AfcSession.CurrentSession.CurrentCulture), "\u200B\u00A0\u00A0*" + Strings.Fields_Varies.ToUpper(AfcSession.CurrentSession.CurrentCulture) + "*", System.StringComparison.CurrentCulture))
            {
                // A rejected edit, including one whose text equals the "varies" marker itself,
                // puts the previous value back in the cell.
                if (property != null) property.CurrentValue = oldValue;
                return;
            }

            long unmodifiedFeaturesCount = 0;
            long totalFeatureCount = 0;
            long modifiedFeaturesCount = 0;

            // Modify the feature one by one
            foreach (var feature in _viewModel.FeatureFieldCollection.Features.Where(feature => !feature.IsReadOnly))
            {
                totalFeatureCount++;
                // Features that already hold the value count toward the total but neither as
                // modified nor as unmodified.
                if (object.Equals(feature[property.Field], afterValue)) continue;
                if (feature.SetAttribute(property.Field, afterValue))
                {
                    // For a subtype layer the change is recorded against its parent feature layer.
                    var layer = _viewModel.FeatureLayer is AfcSubtypeLayer subtypeLayer
                        ? subtypeLayer.Parent as Layers.FeatureLayers.AfcFeatureLayer
                        : (Layers.FeatureLayers.Interface.IFeatureSchema)_viewModel.FeatureLayer;
                    _viewModel.AddToModifiedFeatures(new Features.ModifiedFeatureDto(layer, feature));
                    modifiedFeaturesCount++;
                }
                else
                { unmodifiedFeaturesCount++; }
            }
            // With 3 editable features where 1 write fails and 2 succeed, the cell shows the
            // marker; if all 3 fail it reverts to the old value. If every feature already matched,
            // it returns with the typed value left in place.
            if (unmodifiedFeaturesCount > 0)
            { property.CurrentValue = unmodifiedFeaturesCount == totalFeatureCount ? oldValue : "\u200B\u00A0\u00A0*" + Strings.Fields_Varies.ToUpper(AfcSession.CurrentSession.CurrentCulture) + "*"; }
            else if (modifiedFeaturesCount == 0)
            { return; }
            else
            { property.CurrentValue = afterValue; }
            return;
        }

        private void DataGrid_OnPreparingCellForEdit(object sender, DataGridPreparingCellForEditEventArgs e)
        {
            var row = ((DataGrid)sender).CurrentItem as FieldsViewModel;
            if (row == null) return;
            OldValue = row.CurrentValue;
        }

        private void Esc_OnPreviewInvoke(object sender, Microsoft.Xaml.Behaviors.PreviewInvokeEventArgs e)
        {
            // While a cell is being edited, the behavior's Escape action is cancelled.
            if(dataGrid.IsEditing()) e.Cancelling = true;
        }
    }
}
