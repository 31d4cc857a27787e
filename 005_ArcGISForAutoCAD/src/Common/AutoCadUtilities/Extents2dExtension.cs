/*
 * Converts 2D or 3D AutoCAD extents to a BoundingBox, in min X, min Y, max X, max Y order, tagged
 * with the caller's WKT string; the 3D overload drops Z.
 */
using ArcGISForCad.Common;
using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    public static class Extents2dExtension
    {
        public static BoundingBox ToBoundingBox(this Extents2d ext, string wkt)
        {
            return new BoundingBox(ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y, wkt);
        }

        public static BoundingBox ToBoundingBox(this Extents3d ext, string wkt)
        {
            return new BoundingBox(ext.MinPoint.X, ext.MinPoint.Y, ext.MaxPoint.X, ext.MaxPoint.Y, wkt);
        }
    }
}
