using ArcGISForCad.Common;
using System.Collections.Generic;

namespace ArcGISForCad.Map {
    /// <summary>
    /// Record for document to send to the browser
    /// </summary>
    public sealed class DocumentViewDto {
        public DocumentViewDto(BoundingBox ext, int h = 500, int w = 500, int dpi = 96, int viewId = 0, bool ignoreDynamic = false) {
            Extent = ext;
            // Heights of 2 or less keep the 500 pixel field default instead of the passed value.
            if (h > 2) { DeviceHeight = h; }
            if (w > 2) { DeviceWidth = w; }
            Dpi = dpi;
            ViewportId = viewId;
            IgnoreDynamic = ignoreDynamic;
            HiddenLayers = null;
        }

        /// <summary>
        /// Copy constructor: the extent is rebuilt as a new box, but HiddenLayers shares the same
        /// list instance with the source.
        /// </summary>
        public DocumentViewDto(DocumentViewDto other) {
            Extent = new BoundingBox(other.Extent);
            DeviceHeight = other.DeviceHeight;
            DeviceWidth = other.DeviceWidth;
            Dpi = other.Dpi;
            ViewportId = other.ViewportId;
            IgnoreDynamic = other.IgnoreDynamic;
            HiddenLayers = other.HiddenLayers;
        }

        public BoundingBox Extent;
        public int DeviceHeight = 500;
        /// <summary>
        /// A 500 by 500 output means the caller did not scale to screen pixels.
        /// </summary>
        public int DeviceWidth = 500;//NOTE:如果出图后为固定的高宽则表明应用层没有根据屏幕像素进行撑大，比如WPF里应为500*DPI
        public int Dpi;
        public List<long> HiddenLayers;
        public bool IgnoreDynamic;
        public int ViewportId;
    }
}
