namespace ArcGISForCad.UI.FeatureDataset.ElevateField
{
    public partial class ElevateFieldView
    {
        public ElevateFieldView(ElevateFieldViewModel viewModel)
        {
            // DataContext is set before InitializeComponent, so bindings see the view model as
            // soon as they are created.
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
