/*
 * Hosts the XAML window with a caller-supplied view model as its DataContext, set before
 * InitializeComponent so bindings see it from the start.
 */
using System.Windows;

using ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.View
{
    /// <summary>
    /// Interaction logic for AddPortalUrlWindow.xaml
    /// </summary>
    public partial class AddPortalUrlWindow
    {
        public AddPortalUrlWindow(AddPortalUrlViewModel viewModel)
        {
            DataContext = viewModel;
            InitializeComponent();
        }
    }
}
