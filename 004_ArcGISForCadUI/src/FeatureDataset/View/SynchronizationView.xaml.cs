/*
 * Confirmation dialog code-behind. Proceed and Cancel set DialogResult, Escape closes the window,
 * and the closing handler turns an unset result into false, so callers see true or false rather
 * than null.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
namespace ArcGISForCad.UI.FeatureDataset.View
{
    public partial class SynchronizationView
    {
        public SynchronizationView()
        {
            InitializeComponent();

            PreviewKeyDown += HandleEscKey;
        }

        private void Proceed(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void Cancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void SynchronizationView_OnClosing(object sender, CancelEventArgs e)
        {
            // Closing by Escape or the title bar leaves DialogResult null, so it is reported as a
            // cancel here.
            if (DialogResult == null)
            {
                DialogResult = false;
            }
        }

        private void HandleEscKey(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
