/*
 * Converter that walks from a TreeViewItem up through its ancestors. It returns the DataContext of
 * the nearest item whose DataContext is exactly a FeatureLayerViewModel, or null when none is.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Xaml.Behaviors;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.MapLayers.Converters
{
    /// <summary>
    /// This converter returns the parent FeatureLayerViewModel of the current wrapped TreeViewItem from the DependencyObject visual tree
    /// </summary>
    class ParentFeatureLayerTreeViewItemResolver : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Compares exact types, so a subclass of FeatureLayerViewModel is not matched; the
            // starting item itself is checked first.
            return (value as TreeViewItem).GetSelfAndAncestors().OfType<TreeViewItem>().FirstOrDefault(x => x.DataContext.GetType() == typeof(FeatureLayerViewModel))?.DataContext as FeatureLayerViewModel;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
