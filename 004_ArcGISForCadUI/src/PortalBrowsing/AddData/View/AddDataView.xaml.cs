/*
 * Picks which named XAML resource fills the main transitioning content control, based on the
 * checked navigation button and the session's network availability. Loading re-checks the network,
 * and the templates button shows the template collection.
 */
using System.Windows;
using System.Windows.Controls;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.View
{
    public partial class AddDataView
    {
        public AddDataView()
        {
            InitializeComponent();
        }

        private void LoadUI(object sender, RoutedEventArgs e)
        {
            EvaluateNetwork();
        }

        private void TemplatesNavButton_OnChecked(object sender, RoutedEventArgs e)
        {
            SetView("TemplateCollectionView");
        }

        public void EvaluateNetwork()
        {
            // If the add-data button is null or unchecked, neither branch runs and the shown
            // content stays as it was.
            if (App.AfcSession.CurrentSession.NetworkAvailable && AddDataNavButton?.IsChecked == true)
            {
                SetView("MainContentView");
            }
            else if (!App.AfcSession.CurrentSession.NetworkAvailable && AddDataNavButton?.IsChecked == true)
            {
                SetView("NetworkDisconnectedControl");
            }
        }

        private void SetView(string name)
        {
            // FindResource throws when the key is missing, so this check only skips a resource
            // whose value is null.
            var resource = FindResource(name);
            if (resource != null)
            {
                MainTransitioningContentControl.Content = resource;
            }
        }
    }
}
