using System;
using ArcGISForCad.Layers.FeatureLayers;

namespace ArcGISForAutoCAD.FeatureLayer
{
    internal static class GeometryTypeNames
    {
        /// <summary>
        /// Reads a geometry type stored by its name, in any case; an unknown name gives Unknown.
        /// </summary>
        internal static GeometryType GetGeometryType(this string geometryTypeName) =>
            Enum.TryParse(geometryTypeName, true, out GeometryType geometryType) ? geometryType : GeometryType.Unknown;
    }
}
