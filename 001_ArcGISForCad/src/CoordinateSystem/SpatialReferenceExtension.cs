/*
 * Helpers that build a spatial reference from a WKID or WKT string without throwing, and render
 * one as a short display string.
 */
using Esri.ArcGISRuntime.Geometry;

namespace ArcGISForCad.CoordinateSystem
{
    public static class SpatialReferenceExtension
    {
        /// <summary>
        /// Integer text is treated as a WKID and anything else as WKT. Any exception from the
        /// runtime yields false and a null reference.
        /// </summary>
        public static bool TryCreateSpatialRefernce(string input, out SpatialReference spatialReference)
        {
            try
            {
                if (int.TryParse(input, out var wkid))
                {
                    spatialReference = SpatialReference.Create(wkid);
                    return true;
                }
                else
                {
                    spatialReference = SpatialReference.Create(input);
                    return true;
                }
            }
            catch { spatialReference = null; return false; }
        }

        /// <summary>
        /// Prefers the WKID, falls back to the WKT, and returns an empty string when neither is
        /// valid.
        /// </summary>
        public static string ToDisplayString(this SpatialReference reference)
        {
            if (SpatialReference.IsValidWkid(reference.Wkid)) return reference.Wkid.ToString();
            if (SpatialReference.IsValidWkt(reference.WkText)) return reference.WkText;
            return string.Empty;
        }
    }
}
