using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.FeatureDataset.Model;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.View
{
    /// <summary>
    /// Interaction logic for AttachmentsView.xaml
    /// </summary>
    public partial class AttachmentsView
    {
        /// <summary>
        /// Held so the constructor can subscribe to PropertyChanged and the handlers can read
        /// AttachmentUri.
        /// </summary>
        private AttachmentsViewModel _viewModel;

        public AttachmentsView(AttachmentsViewModel viewModel)
        {
            _viewModel = viewModel;
            DataContext = _viewModel;
            InitializeComponent();

            //Set the source after WebView is loaded
            Loaded += InitializeWebView;

            //Dispose the WebView when the window closes.
            Closing += OnClosing;

            //Also, wants to observe the property change of the view model.
            _viewModel.PropertyChanged += SelectedAttachmentChanged;
        }

        private async void InitializeWebView(object sender, RoutedEventArgs e)
        {
            // A null environment means WebView2 could not start, so the window closes instead of
            // showing an empty browser.
            var environment = await WebView2.AfcWebView2Environment.CreateAsync();

            if (environment == null)
            {
                Close();
                return;
            }


            // CoreWebView2 is null until this completes, so the download handler and Source are
            // set only afterwards.
            await WebView.EnsureCoreWebView2Async(environment);

            //To download the attachments, the way is to restrict the 'AllowWebView2Download' environment option, 
            //https://learn.microsoft.com/en-us/microsoft-edge/webview2/concepts/attachment-downloads
            //So, I can't get the file and the file location from the StreamList directly, I have to cancel WebView2 download and find another way to download.
            WebView.CoreWebView2.DownloadStarting += OnDownloadStarted;


            // With no attachment selected yet, Source stays unset; later selections are handled by
            // SelectedAttachmentChanged.
            if (_viewModel.AttachmentUri != null)
            {
                WebView.Source = _viewModel.AttachmentUri;
            }
        }

        /// <summary>
        /// Disposes the WebView when the window is closing.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Runs on every close, including one triggered by a failed environment, so the browser
            // process is released with the window.
            WebView.Dispose();
        }

        private void OnDownloadStarted(object sender, Microsoft.Web.WebView2.Core.CoreWebView2DownloadStartingEventArgs e)
        {
            //Leave the download by showing the blank page.
            WebView.Source = WebView2.AfcWebView2Environment.BlankPage;
        }

        /// <summary>
        /// Property changed event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectedAttachmentChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            //Change the source tho display the attachment
            if (e.PropertyName == "SelectedItem")
            { WebView.Source = _viewModel.AttachmentUri == null ? WebView2.AfcWebView2Environment.BlankPage: _viewModel.AttachmentUri; }
        }
        
        /// <summary>
        /// Deletes the selected attachment by name, the call that esri_webFeatureLayer_deleteAttachment makes,
        /// and takes it off the list.
        /// </summary>
        private async void DeleteButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(_viewModel.SelectedItem is AttachmentDataModel attachment))
                return;

            try
            {
                if (!await _viewModel.WebLayer.DeleteAttachmentAsync(_viewModel.GisFeatureId, attachment.Name))
                {
                    MessageBox.Show(Strings.Attachments_ErrorDeleting);
                    return;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.InnerException?.Message ?? ex.Message);
                return;
            }

            _viewModel.Attachments = _viewModel.Attachments.Where(x => x != attachment).ToList();
            _viewModel.SelectedItem = null;
            _viewModel.NoAttachment = !_viewModel.Attachments.Any();
        }

        /// <summary>
        /// Saves the selected attachment to a file the user picks, fetched from its REST link as
        /// esri_webFeatureLayer_downloadAttachment does.
        /// </summary>
        private async void DownloadButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (!(_viewModel.SelectedItem is AttachmentDataModel attachment))
                return;

            var dialog = new Microsoft.Win32.SaveFileDialog { FileName = attachment.Name };
            if (dialog.ShowDialog(this) != true)
                return;

            try
            {
                using (var client = new HttpClient())
                using (var response = await client.GetAsync(attachment.AttachmentUrl))
                using (var fs = new FileStream(dialog.FileName, FileMode.Create, FileAccess.Write))
                {
                    await response.Content.CopyToAsync(fs);
                }
            }
            catch (Exception)
            {
                MessageBox.Show(Strings.Attachments_CouldNotDownload);
            }
        }

        private void UI_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Keeps the list column from growing past the grid width minus the preview's minimum
            // width and the 5-pixel splitter, so the preview never collapses below C2.MinWidth.
            C0.MaxWidth = System.Math.Max(0, AttachmentHolder_Grid.ActualWidth - C2.MinWidth - 5);
        }
    }
}
