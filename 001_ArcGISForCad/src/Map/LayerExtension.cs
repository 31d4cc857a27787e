using ArcGISForCad.Layers;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Mapping;
using System;

namespace ArcGISForCad.Map {
    /// <summary>
    /// Extension class to create a LayerType enumeration from a runtime layer
    /// </summary>
    public static class LayerExtension {
        /// <summary>
        /// Create a Layer type on a runtime layer
        /// </summary>
        /// <param name="lyr">Layer to check</param>
        /// <returns>Layer type</returns>
        public static AfcLayerTypeEnum GetLayerType(this Layer lyr) {
            // Order matters: the tiled and map image checks run before feature and raster, so a
            // layer matching several types takes the first kind listed.
            RasterLayer l1 = lyr as RasterLayer;
            ArcGISTiledLayer l2 = lyr as ArcGISTiledLayer;
            ArcGISMapImageLayer l3 = lyr as ArcGISMapImageLayer;
            FeatureLayer l4 = lyr as FeatureLayer;

            if (l2 != null) { return AfcLayerTypeEnum.MapTile; }
            if (l3 != null) { return AfcLayerTypeEnum.MapImage; }
            if (l4 != null) { return AfcLayerTypeEnum.WebFeatureLayer; }
            if (l1 != null) { return AfcLayerTypeEnum.RasterService; }
            return AfcLayerTypeEnum.Unknown;
        }

        /// <summary>
        /// Get the datasource for a layer
        /// </summary>
        /// <param name="lyr">Layer</param>
        /// <returns>Uri, or null if not found</returns>
        public static Uri GetSourceUri(this Layer lyr) {
            RasterLayer l1 = lyr as RasterLayer;
            ArcGISTiledLayer l2 = lyr as ArcGISTiledLayer;
            ArcGISMapImageLayer l3 = lyr as ArcGISMapImageLayer;

            if (l2 != null) { return l2.Source; }
            if (l3 != null) { return l3.Source; }
            // Only raster layers remain; other kinds, such as feature layers, return null.
            if (l1 == null) { return null; }

            // Only image service rasters carry a service URI; local raster files fall through to
            // null.
            var img = l1.Raster as Esri.ArcGISRuntime.Rasters.ImageServiceRaster;
            var servinfo = img?.ServiceInfo;

            return servinfo?.Uri;
        }
    }
}
