using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Navigation;
using System.Windows.Threading;
using ArcGISForCad.Common;
using ArcGISForCad.UI.PortalBrowsing.AddData.View;
using ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.Controls
{
	/// <summary>
	/// Shows the user currently signed into the selected Portal and connected Portal instances.
	/// </summary>
	public partial class PortalSelector
	{
		public PortalSelector()
		{
			InitializeComponent();
			Popup.Opened += PopupOnOpened;
			// PreviewKeyUp tunnels, so Escape is seen here even when a child such as the list view
			// handles the key itself.
			PreviewKeyUp += OnKeyEventHandler;
		}

		private void OnKeyEventHandler(object sender, KeyEventArgs args)
		{ 
			if(args.Key != Key.Escape)
			{
				return;
			}

			// Unchecking the toggle closes the popup through its IsOpen binding, and focus returns
			// to the toggle.
			UserToggle.IsChecked = false;
			Keyboard.Focus(UserToggle);
		}

		private void PopupOnOpened(object sender, EventArgs e)
		{
			// Deferred at Input priority so the list is focused only once the popup content is
			// shown.
			Dispatcher.BeginInvoke(new Action(() => Keyboard.Focus(PortalsListView)), DispatcherPriority.Input);
		}

		private void PortalSelector_OnUnloaded(object sender, RoutedEventArgs e)
		{
			((PortalManagerWindow)Resources["PortalManagerWindow"])?.Dispose();
			Popup.Opened -= PopupOnOpened;
			KeyUp -= OnKeyEventHandler;
		}

		private void ManagePortalsButton_OnClick(object sender, RoutedEventArgs e)
		{
			UserToggle.IsChecked = false;
			var window = (PortalManagerWindow)Resources["PortalManagerWindow"];
			// The window's XAML makes a view model of its own; the add-data view model's one is
			// given instead, so a portal picked there refills the item list.
			window.DataContext = ((AddDataViewModel)DataContext).PortalManagerViewModel;
			window.ShowAsDialog();
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			SystemProcess.Start(e.Uri?.OriginalString);
			// Marking the event handled keeps the Hyperlink from also navigating on its own.
			e.Handled = true;
		}
	}
}
