using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using System;
using System.Collections.Generic;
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
        /// Adds the text of the row's value box to the condition's values.
        /// </summary>
        private void ConditionValueAdd_OnClick(object sender, RoutedEventArgs e)
        {
            var button = (FrameworkElement)sender;
            if (button.DataContext is ConditionViewModel condition && !string.IsNullOrWhiteSpace(button.Tag as string))
                condition.ValuesHashSet.Add(new ConditionValueWrapper((string)button.Tag));
        }

        /// <summary>
        /// Removes the row's condition from the filter.
        /// </summary>
        private void ConditionRemove_OnClick(object sender, RoutedEventArgs e)
        {
            if (((FrameworkElement)sender).DataContext is ConditionViewModelBase condition)
                ((FeatureLayerViewModel)DataContext).CompositeConditionViewModel.RemoveConditions(new List<ConditionViewModelBase> { condition });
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
