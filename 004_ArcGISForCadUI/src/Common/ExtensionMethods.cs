using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Controls;

namespace ArcGISForCad.UI.Common
{
    public static class ExtensionMethods
    {
        public static void Add<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            foreach (var item in items) collection.Add(item);
        }

        /// <summary>
        /// True while a cell of the grid is in edit mode or a new row is being added.
        /// </summary>
        public static bool IsEditing(this DataGrid dataGrid)
        {
            IEditableCollectionView view = dataGrid.Items;
            return view.IsEditingItem || view.IsAddingNew;
        }

        /// <summary>
        /// The row at the index; a row not generated yet (virtualized) is scrolled into view first.
        /// </summary>
        public static DataGridRow GetRow(this DataGrid dataGrid, int index)
        {
            if (dataGrid.ItemContainerGenerator.ContainerFromIndex(index) is DataGridRow row) return row;
            dataGrid.UpdateLayout();
            dataGrid.ScrollIntoView(dataGrid.Items[index]);
            return (DataGridRow)dataGrid.ItemContainerGenerator.ContainerFromIndex(index);
        }
    }
}
