/*
 * Properties window for a web feature layer bound to a FeatureLayerViewModel. The view model is
 * refreshed before the XAML loads and unsubscribed when the window closes. A menu button opens its
 * context menu on a left click, and hyperlinks are opened through SystemProcess.Start.
 */
using System;
using System.Windows;
using System.Windows.Navigation;
using ArcGISForCad.Common;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    public partial class WebFeatureLayerPropertiesView : Window
    {
        internal WebFeatureLayerPropertiesView(FeatureLayerViewModel featureLayerViewModel)
        {
            DataContext = featureLayerViewModel;
            // UpdateViewModel runs before InitializeComponent so bound values are current when the
            // controls first render.
            featureLayerViewModel.UpdateViewModel();
            InitializeComponent();
            Closed += OnClosed;
        }

        private void OnClosed(object sender, EventArgs e)
        {
            (DataContext as FeatureLayerViewModel)?.Unsubscribe();
        }

        /// <summary>
        /// The button opens its menu on a left click too.
        /// </summary>
        private void MenuButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Setting PlacementTarget positions the menu against the button when it is opened from
            // code via IsOpen.
            MenuButton.ContextMenu.PlacementTarget = MenuButton;
            MenuButton.ContextMenu.IsOpen = true;
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            SystemProcess.Start(e.Uri?.OriginalString);
            // Marking the event handled stops the hyperlink's own navigation after the link has
            // been opened externally.
            e.Handled = true;
        }
    }
}
