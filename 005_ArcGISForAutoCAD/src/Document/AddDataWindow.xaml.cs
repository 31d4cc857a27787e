/*
 * Code-behind for a WPF window whose DataContext is the add-data view model: it blocks minimizing,
 * fills the portal item list once the window has loaded, and makes the window invisible while the
 * template view model reports that a new layer is being created. The property-changed handler is
 * attached on Loaded and detached on Closing, so the view model stops calling into the window
 * after it closes.
 */
using System.ComponentModel;

namespace ArcGISForAutoCAD.Document
{
    public partial class AddDataWindow
    {
        /// <summary>
        /// Null when the DataContext is not this view model type; the Loaded and Closing handlers
        /// dereference it without a check, so it must be set before the window loads.
        /// </summary>
        private ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel.AddDataViewModel ViewModel => this.DataContext as ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel.AddDataViewModel;

        public AddDataWindow()
        {
            InitializeComponent();

#region Prevent user from minimizing

            this.SourceInitialized += (sender, args) =>
            {
                ArcGISForCad.UI.Common.WindowUtilities.DisableWindowMinimize(this);
            };

#endregion Prevent user from minimizing

            this.Loaded += async (sender, args) =>
            {
                this.ViewModel.TemplateCollectionViewModel.PropertyChanged += this.ViewModelOnPropertyChanged;

                // The item list is filled for the current portal here; afterwards a portal change
                // or the Living Atlas toggle refills it.
                await this.ViewModel.PortalItemCollectionManager.BroadcastPortalChanges();
            };

            this.Closing += (sender, args) =>
            {
                this.ViewModel.TemplateCollectionViewModel.PropertyChanged -= this.ViewModelOnPropertyChanged;
            };
        }

        /// <summary>
        /// Runs through the Dispatcher so that a call from another thread still changes Opacity on
        /// the UI thread; the window stays open and only becomes see-through.
        /// </summary>
        public void HideWindow()
        {
            this.Dispatcher?.Invoke(() =>
            {
                this.Opacity = 0d;
            });
        }

        public void UnHideWindow()
        {
            this.Dispatcher?.Invoke(() =>
            {
                this.Opacity = 100d;
            });
        }

        private void ViewModelOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(this.ViewModel.TemplateCollectionViewModel.IsCreatingNewLayer))
            {
                return;
            }

            if (this.ViewModel.TemplateCollectionViewModel.IsCreatingNewLayer)
            {
                this.HideWindow();
            }
            else
            {
                this.UnHideWindow();
            }
        }
    }
}
