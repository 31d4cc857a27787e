/*
 * Builds a georeferenced raster from a JSON reply that holds an image link (href) and an extent.
 * CreateGeoImage parses the JSON, downloads and decodes the image, and turns the extent and its
 * spatial reference into a bounding box. The private constructor leaves this factory as the only
 * way to create an instance. A parse or extent error yields null, but a failed download or decode
 * leaves Image null on an otherwise built object.
 */
using ArcGISForCad.Common;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Http;
using Newtonsoft.Json.Linq;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace ArcGISForCad.Document
{
    public class GeoImage
    {
        public BoundingBox Extents { get; private set; }

        public Bitmap Image { get; private set; }

        public int MapLayerId { get; private set; }

        public int Transparency { get; private set; }

        public int ViewId { get; private set; }

        private GeoImage()
        {
        }

        public static async Task<GeoImage> CreateGeoImage(Stream jsonMemoryStream, int mapLayerId, int transparency, int viewId)
        {
            try
            {
                dynamic json = JObject.Parse(await new StreamReader(jsonMemoryStream).ReadToEndAsync());
                dynamic href = json.href.ToString();
                // A missing or blank link returns null before any download is tried.
                if (string.IsNullOrWhiteSpace(href))
                    return null;
                dynamic ext = json.extent;
                // LoadBitmap swallows its own errors and returns null, so this step never reaches
                // the catch below.
                dynamic image = await GeoImage.LoadBitmap(href);
                SpatialReference spatialReference = GeoImage.ExtractSpatialReference(ext);
                BoundingBox extents = new BoundingBox((double)ext.xmin, (double)ext.ymin, (double)ext.xmax, (double)ext.ymax, spatialReference.WkText);
                return new GeoImage
                {
                    Extents = extents,
                    Image = image,
                    MapLayerId = mapLayerId,
                    ViewId = viewId,
                    Transparency = transparency
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Tries the numeric wkid first and falls back to the WKT text; if both fail, the exception
        /// reaches CreateGeoImage, which returns null.
        /// </summary>
        private static SpatialReference ExtractSpatialReference(dynamic ext)
        {
            try
            {
                return SpatialReference.Create((int)ext.spatialReference.wkid);
            }
            catch
            {
                return SpatialReference.Create(ext.spatialReference.wkt.ToString());
            }
        }

        private static Image FixImagePixelFormat(Image image)
        {
            // A null image or one already in 32bpp ARGB comes back as the same object, so callers
            // can compare references to detect it; anything else is redrawn into premultiplied
            // ARGB.
            if (image == null || image.PixelFormat == PixelFormat.Format32bppArgb)
                return image;
            Bitmap bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppPArgb);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.DrawImage(image, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            return bitmap;
        }

        private static Image ImageFromStream(Stream stream)
        {
            if (stream == null)
                return null;
            try
            {
                Image decoded = System.Drawing.Image.FromStream(stream, true);
                Image result = GeoImage.FixImagePixelFormat(decoded);
                // An unconverted image still depends on its source stream, which the finally block
                // closes, so it is copied into a standalone Bitmap first.
                if (result == decoded)
                {
                    result = new Bitmap(decoded);
                    decoded.Dispose();
                }
                return result;
            }
            catch
            {
                return null;
            }
            finally
            {
                // Runs on success and failure alike, so the stream is always released here.
                stream.Dispose();
            }
        }

        private static async Task<Image> LoadBitmap(string url)
        {
            using (ArcGISHttpMessageHandler agHandler = new ArcGISHttpMessageHandler())
            {
                using (HttpClient agClient = new HttpClient(agHandler))
                {
                    try
                    {
                        Stream response = await agClient.GetStreamAsync(url);
                        // Decoding runs on a worker thread rather than the calling one.
                        return await Task.Run<Image>(() => GeoImage.ImageFromStream(response));
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }
            }
        }
    }
}
