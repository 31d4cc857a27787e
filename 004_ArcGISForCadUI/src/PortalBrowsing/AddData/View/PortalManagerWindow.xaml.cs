using System;
using System.ComponentModel;
using System.Windows;

using ArcGISForCad.App;

namespace ArcGISForCad.UI.PortalBrowsing.AddData.View
{
    /// <summary>
    /// Interaction logic for PortalManagerWindow.xaml
    /// </summary>
    public partial class PortalManagerWindow : IDisposable
    {
        /// <summary>
        /// This stays false until Dispose runs, so every close request before then is turned into a
        /// hide.
        /// </summary>
        private bool _forceClose;

        public PortalManagerWindow()
        {
            // The window is registered as the session window host before its XAML loads.
            AfcSession.CurrentSession.SetWindowHost(this);
            InitializeComponent();
        }

        public void ShowAsDialog()
        {
            try
            {
                ShowDialog();
            }
            catch (Exception)
            {
                // Work around possible InvalidOperationException.
                // "This window must be the only window running the message loop on this thread, and it is not."
            }
        }
        public void TryClose()
        {
            // Close still falls through to Hide, so when the window is being force-closed, Hide is
            // called on a window that is already closing.
            if (_forceClose)
                Close();
            Hide();
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            if (_forceClose)
                return;
            // Cancelling the close keeps the window and its state so it can be shown again later.
            e.Cancel = true;
            Hide();
        }

        public void Dispose()
        {
            _forceClose = true;
            Close();
        }
    }
}
