using System.Windows;

namespace ArcGISForCad.UI.Location.Views
{
    /// <summary>
    /// Interaction logic for AddLocatorView.xaml
    /// </summary>
    public partial class AddLocatorView : Window
    {
        public AddLocatorView()
        {
            // Loads the XAML; named controls like UrlTextBox stay null until this runs.
            InitializeComponent();
        }
    }
}
