/*
 * Shows the selected feature layer's attributes in a DataGrid fed through the "ViewSource"
 * CollectionViewSource, where each row's first item is a CadFeature and the other cells are
 * FieldsViewModel objects. Cell edits are written back with SetAttribute and queued on the view
 * model, and the queue is committed when the window closes. Grid selection follows the view
 * model's SelectedFeatures on load and on each SelectionChanged. "Show selected" swaps the source
 * for a cloned table of the chosen rows, and "show all" restores the full table and reselects
 * those rows. The navigation buttons move the current item of _cv and scroll the grid to it.
 */
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.Common.Controls;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using System;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Diagnostics;
using Microsoft.Xaml.Behaviors;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// Lógica de interacción para AttributeTableView.xaml
    /// </summary>
    public partial class AttributeTableView : Window
    {
        private readonly AttributeTableViewModel ViewModel;

        /// <summary>
        /// Cell value captured when an edit begins, written back when the edit is cancelled or
        /// SetAttribute rejects the new value.
        /// </summary>
        private IConvertible _resetValue;

        /// <summary>
        /// Reassigned every time the view source changes, so the navigation buttons act on the
        /// table that is currently shown.
        /// </summary>
        private ICollectionView _cv;

        /// <summary>
        /// Non-null only while the selected-records subset is shown; ShowAllRecordsButton_Checked
        /// reads it to restore the selection.
        /// </summary>
        private DataTable _selectionTable;

        private AfcFeatureLayer CadFeatureLayer => ViewModel?.SelectedFeatureLayer;

        internal AttributeTableView(AttributeTableViewModel viewModel)
        {
            ViewModel = viewModel;
            // A replaced DataTable drops any subset view and rebinds the full table.
            ViewModel.PropertyChanged += UpdateDataTableOnSelectionChange;

            DataContext = ViewModel;
            InitializeComponent();

            SourceInitialized += (sender, args) => WindowUtilities.DisableWindowMinimize(this);

            // Resources from the XAML exist only after InitializeComponent, so this lookup must
            // follow it.
            var collectionViewSource = FindResource("ViewSource") as CollectionViewSource;

            _cv = collectionViewSource.View;

            // Rows exist only once the grid has loaded, so the initial selection waits for Loaded.
            Loaded += (sender, args) =>
            {
                SelectRows();
            };

            Closed += (sender, args) =>
            {
                ViewModel.CommitModifiedFeatures();
            };

            viewModel.SelectionChanged += (sender, args) =>
            {
                // Events of any other type, or with a null feature list, leave the selection as it
                // is.
                if (args is UpdateRowsEventArgs eventArgs && eventArgs.SelectedFeatures != null)
                {
                    viewModel.SelectedFeatures = eventArgs.SelectedFeatures;
                    SelectRows();
                }
            };
        }

        private void SelectRows()
        {
            // Clearing first keeps rows from an earlier selection from staying selected.
            dataGrid.SelectedItems.Clear();

            var selectedFeatures = ViewModel.SelectedFeatures;
            var selectionCount = ViewModel.SelectedFeatures?.Count;
            var tableCount = ViewModel.CurrentFeatures?.Count;

            // When the counts match, for example 10 features selected out of 10 rows, everything
            // is selected at once instead of row by row; a null count makes both tests false, so
            // the grid stays cleared.
            if (selectionCount > 0 && selectionCount == tableCount)
            {
                SelectAllItems(this, null);
            }
            else if (selectionCount > 0)
            {
                // Each row's first item is its CadFeature, and a row is selected when that feature
                // is in the selected list.
                foreach (var item in
                         dataGrid.Items.OfType<DataRowView>().AsParallel()
                             .Where(x => selectedFeatures.AsParallel().Contains(x.Row.ItemArray[0] as CadFeature)))
                {
                    dataGrid.SelectedItems.Add(item);
                }
            }
        }

        private void UpdateDataTableOnSelectionChange(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(AttributeTableViewModel.DataTable))
            {
                // The old subset is dropped so that showing all records does not reselect rows
                // from the previous table.
                _selectionTable = null;
                ShowAllRecordsButton_Checked(this, null);
            }
        }

        private void DataGrid_OnAutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var prop = e.PropertyName;

            // This column holds the row's CadFeature; it is kept but hidden and read-only.
            if (e.PropertyName == "__CADFEATURE__")
            {
                e.Column = new DataGridTemplateColumn
                {
                    Header = e.PropertyName,
                    IsReadOnly = true,
                    Visibility = Visibility.Collapsed,
                };
                return;
            }

            var field = CadFeatureLayer.Fields
                .FirstOrDefault(x => (string)x.FieldName == prop);
            if (field == null)
            {
                return;
            }

            // The header is the field name, which the edit handlers use to find the cell's
            // FieldsViewModel, and sorting follows the same name.
            var textColumn = new DataGridTemplateColumn
            {
                Header = field.FieldName,
                CellTemplate = (DataTemplate)FindResource("AttributeTableDisplayTemplate"),
                CellEditingTemplateSelector = (DataTemplateSelector)FindResource("CadFieldCellTemplateSelector"),
                Width = new DataGridLength(1, DataGridLengthUnitType.Auto),
                IsReadOnly = field.ReadOnly,
                CanUserSort = true,
                CanUserResize = true,
                SortMemberPath = (string)field.FieldName,
            };

            e.Column = textColumn;
        }

        private void DataGrid_OnBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
        {
            // The cell's FieldsViewModel is the one whose field name equals the column header.
            var field = ((DataRowView)e.Row.DataContext).Row.ItemArray.OfType<FieldsViewModel>().FirstOrDefault(x => Equals(x.Field.FieldName, e.Column.Header));
            _resetValue = field?.CurrentValue;
        }

        private void DataGrid_OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            var cancel = e.EditAction == DataGridEditAction.Cancel;

            var row = ((DataRowView)e.Row.DataContext).Row.ItemArray;
            var cadFeature = row[0] as CadFeature;
            var fieldModel = row.OfType<FieldsViewModel>().FirstOrDefault(x => Equals(x.Field.FieldName, e.Column.Header));

            // Edits to a read-only feature, or cells without a feature or field model, are not
            // written back.
            if (cadFeature == null || fieldModel == null || cadFeature.IsReadOnly)
            {
                return;
            }

            if (cancel)
            {
                fieldModel.CurrentValue = _resetValue;
                return;
            }

            // Both values null means nothing changed, so the feature is not marked as modified.
            if ((cadFeature[fieldModel.Field] == null) && (fieldModel.CurrentValue == null))
            {
                return;
            }

            // The value is unchanged, so SetAttribute is skipped and nothing is queued.
            if (cadFeature[fieldModel.Field] != null && cadFeature[fieldModel.Field].Equals(fieldModel.CurrentValue))
            {
                return;
            }

            // If the feature refuses the value, the cell goes back to the value it had before the
            // edit.
            if (!cadFeature.SetAttribute(fieldModel.Field, fieldModel.CurrentValue))
            {
                fieldModel.CurrentValue = _resetValue;
                return;
            }

            // The schema is the selected sublayer when there is one, and otherwise the layer
            // itself.
            ViewModel.AddToModifiedFeatures(new ModifiedFeatureDto(ViewModel.SelectedSublayer == null ? (IFeatureSchema)ViewModel.SelectedFeatureLayer : ViewModel.SelectedSublayer, cadFeature));
        }

        // Event handler for "Clear" menu item
        private void ClearItems(object sender, RoutedEventArgs e)
        {
            dataGrid.SelectedItems.Clear();
        }

        // Event handler for "Select All" menu item
        private void SelectAllItems(object sender, RoutedEventArgs e)
        {
            dataGrid.SelectAll();
            // Select All also passes every row to SelectAndZoomFeatures, so the map follows the
            // grid.
            ViewModel.SelectAndZoomFeatures(dataGrid.SelectedItems);
        }

        // Event handler for "Invert Selection" menu item
        private void InvertSelection(object sender, RoutedEventArgs e)
        {
            using (new WaitCursor())
            {
                // Each row's selection is toggled one by one under a wait cursor, because large
                // tables take time.
                for (int i = 0; i < dataGrid.Items.Count; i++)
                {
                    var selectionRow = dataGrid.GetRow(i);
                    selectionRow.IsSelected = !selectionRow.IsSelected;
                }
            }

            // Call the UpdateLayout method to make sure the selection
            // changes are reflected in the UI.

            dataGrid.UpdateLayout();
        }

        private void ShowSelectedRecordsButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var collectionViewSource = FindResource("ViewSource") as CollectionViewSource;

                if (collectionViewSource is null)
                {
                    return;
                }

                var selectedRows = dataGrid.SelectedItems.OfType<DataRowView>().ToArray();

                // With no rows selected, the current view stays as it is.
                if (selectedRows.Length == 0)
                {
                    return;
                }

                // Clone copies only the columns, and each selected row's values are then added to
                // the empty copy.
                _selectionTable = ViewModel.DataTable.Clone();

                foreach (var item in selectedRows)
                {
                    _selectionTable.Rows.Add(item.Row.ItemArray);
                }

                collectionViewSource.Source = _selectionTable.DefaultView;

                // The view belongs to the new source, so _cv must be fetched again or navigation
                // would move the old view.
                _cv = collectionViewSource.View;
            }
            catch (Exception ex)
            {
                Trace.Write(ex?.InnerException?.Message ?? ex.Message);
            }
        }

        private void ShowAllRecordsButton_Checked(object sender, RoutedEventArgs e)
        {
            try
            {
                var collectionViewSource = FindResource("ViewSource") as CollectionViewSource;

                if (collectionViewSource is null)
                {
                    return;
                }

                collectionViewSource.Source = ViewModel.DataTable;

                _cv = collectionViewSource.View;

                // Without an active subset there is no selection to restore.
                if (_selectionTable == null)
                {
                    return;
                }

                // The features from the subset rows become the selection in the full table; for
                // example, 3 rows shown under "show selected" leave the same 3 features selected.
                ViewModel.SelectedFeatures = _selectionTable.Rows.OfType<DataRow>().AsParallel()
                    .Select(x => x.ItemArray[0] as CadFeature).ToList();

                SelectRows();
                // Cleared after use so that the next call does not restore the same subset again.
                _selectionTable = null;
            }
            catch (Exception ex)
            {
                Trace.Write(ex?.InnerException?.Message ?? ex.Message);
            }
        }

        private void BeginningButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // The grid is scrolled as well as the current item moved, so the first row comes
                // into view.
                _cv.MoveCurrentToFirst();
                ZoomToFirst();
            }
            catch (Exception ex)
            {
                Trace.Write(ex?.InnerException?.Message ?? ex.Message);
            }
        }

        private void ZoomToFirst()
        {
            if (!dataGrid.HasItems)
            {
                return;
            }

            dataGrid.ScrollIntoView(dataGrid.Items[0]);
        }

        private void ZoomToLast()
        {
            if (!dataGrid.HasItems)
            {
                return;
            }

            // The index is Count - 1; the HasItems check above keeps it from being -1.
            dataGrid.ScrollIntoView(dataGrid.Items[dataGrid.Items.Count -1]);
        }

        private void ZoomToSelectedItem()
        {
            if (!dataGrid.HasItems || dataGrid.SelectedItem == null)
            {
                return;
            }

            dataGrid.ScrollIntoView(dataGrid.SelectedItem);
        }

        private void PreviousButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Moving back from the first item leaves the view before the first item, and the
                // code then wraps to the last one.
                _cv.MoveCurrentToPrevious();
                ZoomToSelectedItem();

                if (!_cv.IsCurrentBeforeFirst)
                {
                    return;
                }

                _cv.MoveCurrentToLast();
                ZoomToLast();
            }
            catch (Exception ex)
            {
                Trace.Write(ex?.InnerException?.Message ?? ex.Message);
            }
        }

        private void NextButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                // Moving past the last item leaves the view after the last item, and the code then
                // wraps to the first one.
                _cv.MoveCurrentToNext();
                ZoomToSelectedItem();

                if (!_cv.IsCurrentAfterLast)
                {
                    return;
                }

                _cv.MoveCurrentToFirst();
                ZoomToFirst();
            }
            catch (Exception ex)
            {
                Trace.Write(ex?.InnerException?.Message ?? ex.Message);
            }
        }

        private void EndButton_OnClick(object sender, RoutedEventArgs e)
        {
            try
            {
                _cv.MoveCurrentToLast();
                ZoomToLast();
            }
            catch (Exception ex)
            {
                Trace.Write(ex?.InnerException?.Message ?? ex.Message);
            }
        }

        public void Copy_DataGrid()
        {
            var builder = new StringBuilder();

            foreach (var rowView in dataGrid.SelectedItems.OfType<DataRowView>())
            {
                // The first item, the CadFeature, is skipped, and each field value is followed by
                // a space, giving one line per selected row.
                var enumerable = rowView.Row.ItemArray.Skip(1).OfType<FieldsViewModel>();
                var sb = new StringBuilder();
                foreach (var field in enumerable)
                {
                    sb.Append($"{field.CurrentValue} ");
                }

                builder.AppendLine(sb.ToString());
            }
            Clipboard.SetText(builder.ToString());
        }

        private void SubtypesComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = sender as ComboBox;
            if (comboBox is null)
            {
                return;
            }

            // The first entry clears the sublayer and shows every record of the layer.
            if (comboBox.SelectedIndex == 0)
            {
                ViewModel.SelectedSublayer = null;
                ShowAllRecordsButton_Checked(this, null);
            }

            // Marking the event handled keeps this selection change from bubbling to parent
            // elements.
            e.Handled = true;
        }

        private void Esc_OnPreviewInvoke(object sender, PreviewInvokeEventArgs e)
        {
            // The Esc behavior is blocked while a cell is being edited, so Esc only ends the edit.
            if (dataGrid.IsEditing())
            {
                e.Cancelling = true;
            }
        }
    }
}
