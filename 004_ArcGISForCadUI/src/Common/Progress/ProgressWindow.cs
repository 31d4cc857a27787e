using System;
using System.Windows;
using System.Windows.Controls;

namespace ArcGISForCad.UI.Common.Progress
{
    /// <summary>
    /// Small window with a message and a progress bar (indeterminate until progress is reported).
    /// The caption constructor shows it at once; disposing closes it.
    /// </summary>
    public class ProgressWindow : Window, IDisposable
    {
        private readonly TextBlock _message = new TextBlock { Margin = new Thickness(0, 0, 0, 8) };
        private readonly ProgressBar _progressBar = new ProgressBar { Height = 16, IsIndeterminate = true };
        private readonly Button _cancelButton = new Button { Content = "Cancel", Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, Visibility = Visibility.Collapsed };

        public ProgressWindow()
        {
            Width = 360;
            SizeToContent = SizeToContent.Height;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            _cancelButton.Click += (sender, args) => Close();
            Content = new StackPanel { Margin = new Thickness(12), Children = { _message, _progressBar, _cancelButton } };
        }

        public ProgressWindow(string caption, bool showCancel) : this()
        {
            Title = caption;
            ShowCancel = showCancel;
            Show();
        }

        public string CustomMessage
        {
            get => _message.Text;
            set => _message.Text = value;
        }

        public bool ShowCancel
        {
            get => _cancelButton.Visibility == Visibility.Visible;
            set => _cancelButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public void UpdateCurrentProgress(int current, int total) => Dispatcher.Invoke(() =>
        {
            _progressBar.IsIndeterminate = false;
            _progressBar.Maximum = total;
            _progressBar.Value = current;
        });

        public void Dispose() => Close();
    }
}
