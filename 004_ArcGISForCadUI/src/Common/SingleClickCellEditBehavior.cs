/*
 * Puts a DataGrid into edit mode as soon as one of its rows gets focus, without waiting for a
 * second click. A row gets the focus handler when it loads and loses it when it unloads, so a
 * recycled row never has the handler attached twice.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Xaml.Behaviors;

namespace ArcGISForCad.UI.Common
{
    public class SingleClickCellEditBehavior : Behavior<DataGrid>
    {
        protected override void OnAttached()
        {
            base.OnAttached();
            this.AssociatedObject.LoadingRow += this.OnLoadingRow;
            this.AssociatedObject.UnloadingRow += this.OnUnloading;
        }

        /// <summary>
        /// The grid-level handlers are removed here, but focus handlers on rows that are still
        /// loaded stay attached.
        /// </summary>
        protected override void OnDetaching()
        {
            base.OnDetaching();
            this.AssociatedObject.LoadingRow -= this.OnLoadingRow;
            this.AssociatedObject.UnloadingRow -= this.OnUnloading;
        }

        private void OnLoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.GotFocus += this.OnGotFocus;
        }

        private void OnUnloading(object sender, DataGridRowEventArgs e)
        {
            e.Row.GotFocus -= this.OnGotFocus;
        }

        private void OnGotFocus(object sender, RoutedEventArgs e)
        {
            // Focus that lands on a button inside the row is left alone, so the button's click
            // goes through without an edit starting first.
            if (e.OriginalSource is Button)
            {
                return;
            }

            // BeginEdit is called only when the row is not already editing, and it receives the
            // focus event so the grid can decide which cell to edit.
            if (sender is DataGridRow { IsEditing: false })
            {
                this.AssociatedObject.BeginEdit(e);
            }
        }
    }
}
