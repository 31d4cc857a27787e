/*
 * Code-behind for the location view; it registers with the theme service before loading its
 * markup.
 */
using ArcGISForCad.UI.Common.Themes;

namespace ArcGISForCad.UI.Location.Views
{
    /// <summary>
    /// Interaction logic for LocationView.xaml
    /// </summary>
    public partial class LocationView
    {
        public LocationView()
        {
            ThemeService.Instance.Register(this);
            InitializeComponent();
        }
    }
}
