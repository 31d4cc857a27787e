using ArcGISForCad.UI.About.ViewModels;

namespace ArcGISForCad.UI.About.Views
{
    /// <summary>
    /// Shows the product name, version and copyright of the view model.
    /// </summary>
    public partial class AboutView
    {
        public AboutView(AboutViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
