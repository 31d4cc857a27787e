/*
 * Wraps a coordinate system record read from JSON as an immutable value object, and derives its
 * type, its associated geographic WKID and a usable projection WKT. Equality compares only Wkt and
 * Wkid, so two records with different names or areas but the same WKT and WKID are equal.
 * CoordinateSystemRepository gives derived repositories a list to fill and exposes it as an array
 * copy.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using ArcGISForCad.Common;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Portal;

namespace ArcGISForCad.CoordinateSystem
{
    internal sealed class CoordinateSystem : ValueObject<CoordinateSystem>
    {
        /// <summary>
        /// Copies the JSON fields one to one, renaming AreaName to DisplayName, CatMajor to
        /// Category and CatMinor to Region. ProjectedBoundingBox is dereferenced, so a null one
        /// makes construction throw.
        /// </summary>
        public CoordinateSystem(JsonCoordinateSystem jsonCs, int verticalWkid = 0)
        {
            Area = jsonCs.Area;
            ExtendedCategory = jsonCs.Category;
            Description = jsonCs.Description;
            DisplayName = jsonCs.AreaName;
            Category = jsonCs.CatMajor;
            Region = jsonCs.CatMinor;
            Units = jsonCs.Units;
            Wkid = jsonCs.Wkid;
            Wkt = jsonCs.Wkt;
            BoundingBox = new BoundingBox(
                jsonCs.ProjectedBoundingBox.XMin,
                jsonCs.ProjectedBoundingBox.YMin,
                jsonCs.ProjectedBoundingBox.XMax,
                jsonCs.ProjectedBoundingBox.YMax,
                jsonCs.Wkt);
            VerticalWkid = verticalWkid;

            // The checks use exact GetType comparisons, so a JSON object of any other type,
            // including a subclass of these three, leaves CoordinateSystemType and GcsWkid at
            // their defaults. A geographic system is its own GCS, so its GcsWkid takes its Wkid.
            if (jsonCs.GetType() == typeof(JsonProjectedCoordinateSystem))
            {
                CoordinateSystemType = CoordinateSystemTypeEnum.Projected;
                GcsWkid = ((JsonProjectedCoordinateSystem)jsonCs).AssociatedGeographicCoordinateSystem;
            }

            if (jsonCs.GetType() == typeof(JsonGeographicCoordinateSystem))
            {
                CoordinateSystemType = CoordinateSystemTypeEnum.Geographic;
                GcsWkid = jsonCs.Wkid;
            }

            if (jsonCs.GetType() == typeof(JsonVerticalCoordinateSystem))
            {
                CoordinateSystemType = CoordinateSystemTypeEnum.Vertical;
                GcsWkid = ((JsonVerticalCoordinateSystem)jsonCs).AssociatedGeographicCoordinateSystem;
            }
        }

        public string Area { get; }
        public BoundingBox BoundingBox { get; }
        public string Category { get; }

        public CoordinateSystemTypeEnum CoordinateSystemType { get; }
        public string Description { get; }
        public string DisplayName { get; }
        public string ExtendedCategory { get; }
        public int GcsWkid { get; }

        public string PrjWkt
        {
            get
            {
                // When Wkid is not a valid WKID, the stored Wkt is returned if it validates and an
                // empty string if it does not. With a valid Wkid, the runtime rebuilds the WKT
                // from Wkid and VerticalWkid and ignores the stored Wkt.
                if (!SpatialReference.IsValidWkid(Wkid))
                {
                    return SpatialReference.IsValidWkt(Wkt) ? Wkt : string.Empty;
                }

                var spatialReference = SpatialReference.Create(Wkid, VerticalWkid);
                return spatialReference.WkText;
            }
        }

        public string Region { get; }
        public string Units { get; }
        public int VerticalWkid { get; }
        public int Wkid { get; }
        public string Wkt { get; }

        /// <summary>
        /// A missing file gives an empty string rather than an exception.
        /// </summary>
        public static string ReadWkt(string fileName) => File.Exists(fileName) ? File.ReadAllText(fileName) : string.Empty;
        public static bool IsValidWkt(string wkt) => SpatialReference.IsValidWkt(wkt);

        public static bool IsValidWktId(int wktId) => SpatialReference.IsValidWkid(wktId);


        protected override IEnumerable<object> GetEqualityComponents()
        {
            yield return Wkt;
            yield return Wkid;
        }
    }

    internal abstract class CoordinateSystemRepository
    {
        protected List<CoordinateSystem> _coordinateSystems;

        /// <summary>
        ///     Hide ctor
        /// </summary>
        protected CoordinateSystemRepository()
        {
            _coordinateSystems = new List<CoordinateSystem>();
        }

        /// <summary>
        /// Returns array of CoordinateSystem objects.
        /// </summary>
        public CoordinateSystem[] CoordinateSystems => _coordinateSystems.ToArray();
    }
}
