/*
 * Shows a portal item's details, opens its hyperlinks through an external process start, and
 * handles keys so Escape unchecks the add-data options toggle and refocuses it.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using ArcGISForCad.Common;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.Controls
{

	/// <summary>
	/// Lists the details for a Portal item. 
	/// </summary>
	public partial class PortalItemDetailsControl
	{
		public PortalItemDetailsControl()
		{
			InitializeComponent();
			KeyUp += OnKeyEventHandler;
		}

		private void Hyperlink_OnRequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// A hyperlink without a URI is ignored rather than passed to the process start.
			if (e.Uri == null)
			{
				return;
			}

			SystemProcess.Start(e.Uri.ToString());            
		}

		private void OnKeyEventHandler(object sender, KeyEventArgs args)
		{
			if (args.Key != Key.Escape)
			{
				return;
			}

			AddDataOptionsDropDown.IsChecked = false;
			Keyboard.Focus(AddDataOptionsDropDown);
		}

		private void AddDataOptionsPopup_OnOpened(object sender, EventArgs e)
		{
			// Deferred through the dispatcher at Input priority, so focus moves only after the
			// popup's opening work has run.
			Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(ImportSchemaMenuItem)), DispatcherPriority.Input);
		}
	}
}
