using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.View
{
    public partial class MainContentView : UserControl
    {
        /// <summary>
        /// This is null until a DataContext of type AddDataViewModel is assigned, so the Loaded handler
        /// depends on the view model being set by then.
        /// </summary>
        private AddDataViewModel ViewModel => DataContext as AddDataViewModel;

        /// <summary>The manager that Loaded attached to; out of the tree the inherited DataContext is gone.</summary>
        private PortalItemCollectionManager _attachedManager;

        public MainContentView()
        {
            InitializeComponent();

            Loaded += (sender, args) =>
                {
                    _attachedManager = ViewModel.PortalItemCollectionManager;
                    _attachedManager.PropertyChanged += OnPortalItemCollectionManagerOnPropertyChanged;
                };

            // Detaching on Unloaded stops the manager from keeping this view alive after it leaves
            // the visual tree, and Loaded attaches it again if the view comes back.
            Unloaded += (sender, args) =>
                {
                    _attachedManager.PropertyChanged -= OnPortalItemCollectionManagerOnPropertyChanged;
                };

            KeyUp += OnKeyUp;
        }

        private void OnKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Escape)
                return;
            // Escape only acts while the sort popup is open, and focus goes back to the sort
            // button so the keyboard is not left on a closed popup.
            if (sortButton.IsChecked == false)
                return;

            sortButton.IsChecked = false;

            Keyboard.Focus(sortButton);
        }

        private void OnPortalItemCollectionManagerOnPropertyChanged(object sender, PropertyChangedEventArgs args)
        {
            // This only selects the Living Atlas tab when it becomes active, and it never clears
            // it when it stops being active.
            if (args.PropertyName == "IsLivingAtlasActive" &&
                ViewModel.PortalItemCollectionManager.IsLivingAtlasActive)
            {
                LivingAtlasNavButton.IsChecked = true;
            }
        }

        private void SortPopup_OnOpened(object sender, EventArgs e)
        {
            Keyboard.Focus(SortNewestMenuItem);
        }
    }
}
