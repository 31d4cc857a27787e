using System.Windows;
using System.Windows.Controls;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.Controls
{

	/// <summary>
	/// A view or panel in which the user can add a URL for a Portal instance they wish to capture.
	/// </summary>
	public partial class AddPortalUrlView : UserControl
	{
		public AddPortalUrlView()
		{
			InitializeComponent();

			// A control cannot take focus before it is loaded. Focusing here lets the user type
			// the portal address at once.
			Loaded += delegate(object sender, RoutedEventArgs args)
			{
				PortalUriTextBox.Focus();
			};
		}
	}
}
