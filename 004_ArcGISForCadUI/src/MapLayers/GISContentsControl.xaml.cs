/*
 * Shows the GIS contents tree, themed through the theme service, and removes the selected imagery
 * layer when Delete is released.
 */
using System.Windows;
using ArcGISForCad.UI.Common.Themes;
using ArcGISForCad.UI.FeatureDataset.ViewModel;
using System.Windows.Controls;
using System.Windows.Input;

namespace ArcGISForCad.UI.MapLayers
{
	/// <summary>
	/// Interaction logic for GISContentsControl.xaml
	/// </summary>
	public partial class GISContentsControl : UserControl
	{
		public GISContentsControl()
		{
			ThemeService.Instance.Register(this);

			InitializeComponent();
		}

		private void ImageryLayersTreeView_KeyUp(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Delete)
			{
				// Any other selected item type, or no selection, gives null here, so Delete does
				// nothing.
				var imageryLayerViewModel = TreeView.SelectedItem as ImageryLayerViewModel;
				imageryLayerViewModel?.RemoveLayerCommand(sender);
            }
        }
	}
}
