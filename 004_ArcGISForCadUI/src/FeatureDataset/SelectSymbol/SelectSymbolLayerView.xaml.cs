/*
 * Window that shows a SelectSymbolLayerViewModel by making it the data context, and closes itself
 * when the close button's click handler runs.
 */
using System.Windows;
using System.Windows.Controls;

namespace ArcGISForCad.UI.FeatureDataset.SelectSymbol
{
    /// <summary>
    /// Interaction logic for SelectSymbolLayerView.xaml
    /// </summary>
    public partial class SelectSymbolLayerView : Window
    {
        public SelectSymbolLayerView(SelectSymbolLayerViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void ButtonBase_OnClickClose(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
