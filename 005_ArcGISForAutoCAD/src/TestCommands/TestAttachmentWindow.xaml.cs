using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ArcGISForAutoCAD.TestCommands
{
    public partial class TestAttachmentWindow : Window
    {
        public TestAttachmentWindow(Stream imageStream)
        {
            InitializeComponent();
            imgDynamic.Source = StreamToBitmap(imageStream);
        }

        private BitmapImage StreamToBitmap(Stream stream)
        {
            // Rewinds first, since the caller may already have read the stream; it must be
            // seekable.
            stream.Seek(0, SeekOrigin.Begin);
            var image = new BitmapImage();
            image.BeginInit();
            // OnLoad decodes fully in EndInit, so the stream may be closed after construction.
            image.CacheOption = BitmapCacheOption.OnLoad; // allows us to dispose of our reference to the resource later on
            image.StreamSource = stream;
            image.EndInit();
            // A frozen image cannot be changed afterwards.
            image.Freeze(); // Freeze makes both the XAML Image element and our BitmapImage available to other threads (i.e. get rid of Cross-Thread errors)
            return image;
        }
    }
}
