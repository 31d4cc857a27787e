/*
 * Holds the datum transformations keyed by their source and destination spatial references, with
 * add-or-update, lookup and removal by that pair.
 */
using Esri.ArcGISRuntime.Geometry;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.CoordinateSystem
{
    public class DatumTransformationCollection
    {
        public List<AfcDatumTransformation> DatumTransformations { get; } = new List<AfcDatumTransformation>();

        public bool HasDatumTransformations => DatumTransformations.Any();

        /// <summary>
        /// Always returns true. When an entry with the same pair exists, only its steps are
        /// replaced and the passed object is not stored.
        /// </summary>
        public bool AddDatumTransformation(AfcDatumTransformation datumTransformation)
        {
            if (DatumTransformations.Any(dt => dt.MatchesKeys(datumTransformation)))
            {
                DatumTransformations.Where(dt => dt.MatchesKeys(datumTransformation)).First().TryUpdate(datumTransformation);
            }
            else
            {
                DatumTransformations.Add(datumTransformation);
            }
            return true;
        }

        /// <summary>
        /// Each string may be a WKID number or WKT. Returns false when either fails to parse or
        /// when no entry matches.
        /// </summary>
        public bool RemoveDatumTransformation(string sourceString, string targetString)
        {
            if (!SpatialReferenceExtension.TryCreateSpatialRefernce(sourceString, out var sourceReference)) return false;
            if (!SpatialReferenceExtension.TryCreateSpatialRefernce(targetString, out var targetReference)) return false;

            return RemoveDatumTransformation(sourceReference, targetReference);
        }

        private bool RemoveDatumTransformation(SpatialReference sourceSpatialReference, SpatialReference targetSpRef)
        {
            var dtr = Lookup(sourceSpatialReference, targetSpRef);
            if (dtr == null) return false;
            return DatumTransformations.Remove(dtr);
        }

        /// <summary>
        /// Returns the first entry whose source and destination both match, or null when none does
        /// or when either argument is null.
        /// </summary>
        public AfcDatumTransformation Lookup(SpatialReference sourceSpatialReference, SpatialReference targetSpRef)
        {
            var dt = DatumTransformations.FirstOrDefault(x => x.Matches(sourceSpatialReference, targetSpRef));
            return dt;
        }
    }
}
