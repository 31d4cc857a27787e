using System;

namespace ArcGISForCad.Common
{
    public static class StringExtensions
    {
        /// <summary>
        /// The first maxLength characters; shorter text is returned whole.
        /// </summary>
        public static string Truncate(this string value, int maxLength) =>
            value == null || value.Length <= maxLength ? value : value.Substring(0, maxLength);

        /// <summary>
        /// The address with the paths added, one slash between each part.
        /// </summary>
        public static Uri Append(this Uri uri, params string[] paths)
        {
            var result = uri.AbsoluteUri;
            foreach (var path in paths) result = $"{result.TrimEnd('/')}/{path.TrimStart('/')}";
            return new Uri(result);
        }

        /// <summary>
        /// True for the ArcGIS Online portal itself (arcgis.com or www.arcgis.com).
        /// </summary>
        public static bool IsArcGISPortal(this Uri uri) =>
            uri.Host.Equals("arcgis.com", StringComparison.OrdinalIgnoreCase) || uri.Host.Equals("www.arcgis.com", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// True for an organization of ArcGIS Online (name.maps.arcgis.com).
        /// </summary>
        public static bool IsArcGISOrg(this Uri uri) => uri.Host.EndsWith(".maps.arcgis.com", StringComparison.OrdinalIgnoreCase);
    }
}
