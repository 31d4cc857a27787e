using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using System;
using System.Windows;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// Interaction logic for FeatureLayerView.xaml
    /// </summary>
    public partial class FeatureLayerView : Window
    {
        /// <summary>
        /// FeatureLayerView constructor
        /// Creates FeatureLayerView and connects it with FeatureLayerViewModel using the DataContext.
        /// Unsubscribes FeatureLayerViewModel when the window closes to allow the GC to collect it.
        /// </summary>
        /// <param name="featureLayerViewModel">FeatureLayerViewModel that holds all the model data for FeatureLayerView.</param>
        internal FeatureLayerView(FeatureLayerViewModel featureLayerViewModel)
        {
            DataContext = featureLayerViewModel;
            // Refreshed before InitializeComponent so the initial bindings read current values.
            featureLayerViewModel.UpdateViewModel();
            InitializeComponent();
            // For an existing layer the header shows the properties title instead of the default
            // text in the XAML.
            if (!featureLayerViewModel.IsNewFeatureLayer) HeaderTextBlock.Text = Strings.FeatureLayerProperties_Properties;
            Closed += OnClosed;
        }


        /// <summary>
        /// Unsubscribes the view model so it can be collected once the window has closed.
        /// </summary>
        private void OnClosed(object sender, EventArgs e)
        {
            (this.DataContext as FeatureLayerViewModel)?.Unsubscribe();
        }
    }
}
