/*
 * Code-behind for a data grid that edits the field schema of a FeatureSchemaViewModel taken from
 * the control's DataContext. The event handlers keep field names unique when focus leaves a name
 * box. They limit length edits to text fields and let a checkbox set ReadOnly on every field. The
 * Delete key removes the selected fields, and pending grid edits are committed on unload unless
 * IsWebFeatureLayer is set. Default-value edits use shared state: PreparingCellForEdit stores the
 * cell's current value in OldValue, and CellEditEnding later restores that value when it rejects
 * an edit.
 */
using System;
using ArcGISForCad.App;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForCad.UI.FeatureDataset.Controls
{
    public partial class FieldCollectionControl
    {
        #region Dependency Properties

        /// <summary>
        /// Defaults to false; when true, the unload handler returns without committing pending grid
        /// edits.
        /// </summary>
        public static readonly DependencyProperty IsWebFeatureLayerProperty = DependencyProperty.Register("IsWebFeatureLayer", typeof(bool), typeof(FieldCollectionControl), new PropertyMetadata(false));

        public bool IsWebFeatureLayer
        {
            get { return (bool)GetValue(IsWebFeatureLayerProperty); }
            set { SetValue(IsWebFeatureLayerProperty, value); }
        }

        #endregion

        private FeatureSchemaViewModel _viewModel;

        public FieldCollectionControl()
        {
            this.InitializeComponent();

            // A null DataContext is ignored, so _viewModel keeps its previous value; a context of
            // any other type sets it to null, which makes the handlers that check it return early.
            this.DataContextChanged += (sender, args) =>
                                       {
                                           if (args.NewValue == null)
                                               return;

                                           _viewModel = args.NewValue as FeatureSchemaViewModel;
                                       };
        }

        #region Event handlers

        private void FieldCollectionControl_OnUnloaded(object sender,
                                                       RoutedEventArgs e)
        {
            if (_viewModel == null || IsWebFeatureLayer)
                return;

            // finishes up any field edits in case your closing without tabbing out off the last cell
            FieldsDataGrid.CommitEdit(DataGridEditingUnit.Row, true);
            FieldsDataGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        }

        private void FieldNameTextBox_OnLostFocus(object sender,
                                                  RoutedEventArgs e)
        {
            if (_viewModel == null)
                return;

            var textBox = (TextBox)sender;
            var field = textBox.DataContext as FieldsViewModel;

            if (field == null)
                return;

            // The selected row index is passed with the name; FindUniqueName may change the name
            // through the ref parameter, and the result is written back to the field.
            var selectedIndex = FieldsDataGrid.SelectedIndex;

            string name = field.Name;
            _viewModel.FindUniqueName(ref name, selectedIndex);
            field.Name = name;
        }

        /// <summary>
        /// Holds the value captured when a cell enters edit mode, so a rejected default-value edit
        /// can be reverted.
        /// </summary>
        private IConvertible OldValue
        {
            get; set;
        }

        private void FieldsDataGrid_OnCellEditEnding(object sender,
                                                     DataGridCellEditEndingEventArgs e)
        {
            // Only the default value column is handled; its header is matched against the
            // localized column title.
            if (!e.Column.Header.Equals(Strings.Field_DefaultValue))
                return;

            var viewModel = e.Row.DataContext as FieldsViewModel;
            var fieldValue = viewModel?.CurrentValue;

            if (viewModel == null || fieldValue == null)
                return;

            // The edit is rejected if the field can't be edited, the edit was cancelled, or the
            // value's text in the session culture equals a marker string built from the
            // upper-cased localized "varies" text; in these cases the captured OldValue is
            // restored.
            if (!viewModel.CanEditField || e.EditAction == DataGridEditAction.Cancel || string.Equals(fieldValue.ToString(AfcSession.CurrentSession.CurrentCulture), "\u200B\u00A0\u00A0*" + Strings.Fields_Varies.ToUpper(AfcSession.CurrentSession.CurrentCulture) + "*", StringComparison.CurrentCulture))
            {
                viewModel.CurrentValue = OldValue;
                return;
            }

            // An accepted value is also copied to the underlying field's DefaultValue.
            viewModel.Field.DefaultValue = fieldValue;
        }

        private void FieldsDataGrid_OnPreparingCellForEdit(object sender,
                                                           DataGridPreparingCellForEditEventArgs e)
        {

            // OldValue is updated only when the editing element is a ContentPresenter whose
            // content is a FieldsViewModel; otherwise it keeps its earlier value.
            var grid = e?.EditingElement as ContentPresenter;
            var viewModel = grid?.Content as FieldsViewModel;

            if (viewModel == null)
                return;

            OldValue = viewModel.CurrentValue;

        }

        private void ToggleButton_OnChecked(object sender,
                                            RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;

            // An indeterminate (null) checkbox state leaves the fields unchanged.
            if (checkBox?.IsChecked == null)
                return;

            // Every field receives the same ReadOnly value as the checkbox.
            foreach (var field in _viewModel.Fields)
            {
                field.ReadOnly = checkBox.IsChecked.Value;
            }
        }

        /// <summary>
        /// Handle user starting to edit the selected cell.  We prevent editing of fields don't have length; for example, Date.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FieldsDataGrid_OnBeginningEdit(object sender,
                                                    DataGridBeginningEditEventArgs e)
        {
            if (!e.Column.Header.Equals(Strings.Field_FieldLength))
            {
                return;
            }

            var viewModel = e.Row.DataContext as FieldsViewModel;
            if (viewModel == null)
            {
                return;
            }

            // Either check is enough to block the edit: a field that can't be edited, or any type
            // other than Text.
            if (!viewModel.CanEditField)
            {
                e.Cancel = true;
            }

            if (viewModel.FieldType != FieldType.Text)
            {
                e.Cancel = true;
            }
        }

        /// <summary>
        /// Delete the selected fields when the user presses the Delete key.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FieldsDataGrid_OnPreviewKeyUp(object sender,
                                                   KeyEventArgs e)
        {
            // A SelectedIndex below zero means no row is selected, so there is nothing to delete.
            if (e.Key != Key.Delete || FieldsDataGrid.SelectedIndex < 0)
                return;

            // The loop walks the selection from its end, so if a deletion shrinks SelectedItems,
            // the items still to be visited keep their positions.
            for (int i = FieldsDataGrid.SelectedItems.Count - 1; i >= 0; i--)
            {
                var field = FieldsDataGrid.SelectedItems[i] as FieldsViewModel;
                if (field != null)
                {
                    _viewModel.DeleteField(field);
                }

            }
        }

        #endregion


    }
}
