using System.Windows.Controls;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// Lists the layer's branch versions; the one chosen is read from the view model after closing.
    /// </summary>
    public partial class ManageBranchVersionView
    {
        private readonly ManageBranchVersionViewModel _viewModel;

        public ManageBranchVersionView(ManageBranchVersionViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = viewModel;
            InitializeComponent();
            Loaded += async (sender, args) => await _viewModel.LoadLayerInfo();
        }

        private async void BranchVersionsComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e) =>
            await _viewModel.PopulateDisplayPropertiesFromSourceDictionary();
    }
}
