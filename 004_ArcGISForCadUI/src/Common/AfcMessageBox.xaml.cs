/*
 * Sets the window's title, subtitle and body text from the constructor's arguments, and the OK
 * button closes the window.
 */
using System.Windows;

namespace ArcGISForCad.UI.Common
{
    /// <summary>
    /// Interaction logic for AfcMessageBox.xaml
    /// </summary>
    public partial class AfcMessageBox : Window
    {
        public AfcMessageBox(string title, string subTitle, string content)
        {
            // InitializeComponent has to run first, because the named text blocks exist only after
            // the XAML has loaded.
            this.InitializeComponent();

            this.TitleBlock.Text = title;
            this.SubTitleBlock.Text = subTitle;
            this.ContentBlock.Text = content;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
