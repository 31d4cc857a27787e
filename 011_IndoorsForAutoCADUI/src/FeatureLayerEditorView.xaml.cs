namespace IndoorsForAutoCAD.UI
{
    using System.Windows;
    using Application = Autodesk.AutoCAD.ApplicationServices.Application;

    /// <summary>
    /// Dialog that creates or edits a feature layer: its name and the drawing layers it takes.
    /// </summary>
    public partial class FeatureLayerEditorView : Window
    {
        private readonly FeatureLayerEditorViewModel _viewModel;

        public FeatureLayerEditorView(FeatureLayerEditorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = _viewModel = viewModel;
        }

        /// <summary>
        /// Shows the dialog over the host window until it closes.
        /// </summary>
        public bool? ShowModalWindow() => Application.ShowModalWindow(this);

        private void LayerTicked(object sender, RoutedEventArgs e) => _viewModel.CADLayersChanged();
    }
}
