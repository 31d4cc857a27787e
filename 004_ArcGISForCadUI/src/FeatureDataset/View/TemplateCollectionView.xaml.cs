/*
 * Code-behind for a WPF view that preselects the first folder once the folder tree loads and
 * starts a template import when Space is released on a selected-templates list item.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// Interaction logic for TemplateCollectionView.xaml
    /// </summary>
    public partial class TemplateCollectionView
    {
        public TemplateCollectionView()
        {
            InitializeComponent();
        }

        private void FolderListView_OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The pattern check fails, leaving nothing selected, when the tree is empty or its
            // first container is not generated yet.
            if (FolderListView.ItemContainerGenerator.ContainerFromIndex(0) is TreeViewItem item) item.IsSelected = true;
        }

        private TemplateCollectionViewModel ViewModel => DataContext as TemplateCollectionViewModel;

        private void SelectedTemplatesListView_OnPreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space)
                return;
            // Ignores Space released on anything other than a list item itself.
            if (!(e.OriginalSource is ListViewItem))
                return;
            ViewModel.ImportTemplateAsync(null);
        }
    }
}
