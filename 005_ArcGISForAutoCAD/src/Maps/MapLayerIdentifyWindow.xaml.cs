/*
 * Shows a WPF window whose bindings read from the identify results view model passed to its
 * constructor.
 */
using System.Windows;
using ArcGISForCad.UI.MapLayers.ViewModels;

namespace ArcGISForAutoCAD.Maps
{
    /// <summary>
    /// Interaction logic for MapLayerIdentifyWindow.xaml
    /// </summary>
    public partial class MapLayerIdentifyWindow : Window
    {
        public MapLayerIdentifyWindow(MapLayerIdentifyResultsViewModel viewModel)
        {
            // The view model is assigned before the markup loads, so bindings find it as soon as
            // they are created.
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
