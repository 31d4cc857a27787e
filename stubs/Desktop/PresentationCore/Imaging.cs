// Stand-in for the desktop presentation core library on a machine whose runtime has none: the image types that portal
// items, portals and templates keep as thumbnails. They hold what is set on them; nothing is decoded or drawn.
using System.IO;

namespace System.Windows.Media
{
    public abstract class ImageSource : Freezable { }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption { Default = 0, OnDemand = 0, OnLoad = 1, None = 2 }

    public abstract class BitmapSource : ImageSource { }

    public class BitmapImage : BitmapSource
    {
        public BitmapImage() { }

        public BitmapImage(Uri uriSource) => UriSource = uriSource;

        public Uri UriSource { get; set; }
        public Stream StreamSource { get; set; }
        public BitmapCacheOption CacheOption { get; set; }
        public int DecodePixelWidth { get; set; }
        public int DecodePixelHeight { get; set; }

        public void BeginInit() { }

        public void EndInit() { }
    }
}
