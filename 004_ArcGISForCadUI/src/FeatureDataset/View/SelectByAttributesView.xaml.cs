/*
 * Code-behind for a window bound to a SelectByAttributesViewModel that keeps the view model's
 * SqlQueryCursorIndex in step with the caret in the SQL query text box. When the box has keyboard
 * focus, the position is read from CaretIndex on selection changes. On every text edit, it is
 * instead shifted by the net size of each change. It is pushed to the view model after every edit.
 */
using System.Windows;
using System.Windows.Controls;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// Interaction logic for SelectByAttributesView.xaml
    /// </summary>
    public partial class SelectByAttributesView : Window
    {
        private SelectByAttributesViewModel ViewModel { get; }

        private int queryCursorIndex = 0;

        internal SelectByAttributesView(SelectByAttributesViewModel viewModel)
        {
            ViewModel = viewModel;

            // DataContext is assigned before InitializeComponent, so bindings created while the
            // XAML loads already find the view model.
            DataContext = ViewModel;

            InitializeComponent();
        }

        private void uniqueValuesListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only the first newly selected item is scrolled into view; a selection change that
            // only removes items does nothing.
            if (e.AddedItems != null && e.AddedItems.Count > 0)
            {
                ((ListBox)sender).ScrollIntoView(e.AddedItems[0]);
            }
        }

        private void closeButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void sqlQueryEntryTextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            // Selection changes while the box lacks keyboard focus are ignored, leaving the
            // position to the TextChanged arithmetic below.
            if (SqlQueryEntryTextBox.IsKeyboardFocused)
            {
                queryCursorIndex = SqlQueryEntryTextBox.CaretIndex;
                ViewModel.SqlQueryCursorIndex = queryCursorIndex;
            }
        }

        private void sqlQueryEntryTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e != null && e.Changes != null)
            {
                foreach (var c in e.Changes)
                {
                    // Can't use CaretIndex here, doesn't track changes properly as is expected
                    // Compute changes and adjust queryCursorIndex
                    queryCursorIndex = queryCursorIndex + c.AddedLength - c.RemovedLength;
                    // Example: index 4 with a change that removes 6 characters and adds 1 gives
                    // -1, which is clamped to 0.
                    if (queryCursorIndex < 0)
                    {
                        queryCursorIndex = 0;
                    }
                }
            }


            ViewModel.SqlQueryCursorIndex = queryCursorIndex;
        }
    }
}
