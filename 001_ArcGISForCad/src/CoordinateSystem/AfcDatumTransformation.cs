/*
 * Models a datum transformation between a source and a destination spatial reference as an ordered
 * list of geographic transformation steps, each a WKT string with a direction flag.
 * TryCreate_DatumTransformation checks both spatial references and every step through the runtime,
 * and returns null instead of throwing. DatumTransformationCollection keys entries on the
 * source/destination pair through Matches and MatchesKeys and swaps in new steps with TryUpdate.
 * ToJsonString serializes the steps, and AfcGeoTransformationStep renders one step as its WKID or
 * its WKT.
 */
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Rasters;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization.Json;

namespace ArcGISForCad.CoordinateSystem
{
    public class AfcDatumTransformation
    {
        private SpatialReference SourceSpatialReference { get; set; }
        public string SourceSpRefWkt => SourceSpatialReference.WkText;
        public string SourceSpRefDisplayString => SourceSpatialReference.ToDisplayString();

        private SpatialReference DestinationSpatialReference { get; set; }
        public string DestinationSpRefWkt => DestinationSpatialReference.WkText;
        public string DestinationSpRefDisplayString => DestinationSpatialReference.ToDisplayString();
        public IReadOnlyList<AfcGeoTransformationStep> TransformationSteps { get; private set; }

        public AfcDatumTransformation(SpatialReference sourceSpRef, SpatialReference targetSpRef, List<AfcGeoTransformationStep> steps)
        {
            SourceSpatialReference = sourceSpRef;
            DestinationSpatialReference = targetSpRef;
            TransformationSteps = steps;
        }

        /// <summary>
        /// Returns null when either spatial reference or any step fails to parse, and also on any
        /// exception, such as null lists or a directions list shorter than wkts. wkts[i] and
        /// directions[i] pair by index, and each entry may be a WKID number or WKT text.
        /// </summary>
        public static AfcDatumTransformation TryCreate_DatumTransformation(string wktFrom, string wktTo, List<string> wkts, List<bool> directions)
        {
            try
            {
                if (!SpatialReferenceExtension.TryCreateSpatialRefernce(wktFrom, out var srcSref)) return null;
                if (!SpatialReferenceExtension.TryCreateSpatialRefernce(wktTo, out var dstSref)) return null;

                var steps = new List<AfcGeoTransformationStep>();
                for (int i = 0; i < wkts.Count; i++)
                {
                    if (!TryCreateDatumTransformationStep(wkts[i], directions[i], out var step)) return null;
                    // The stored WKT is the runtime step's WkText, so a WKID number given as input
                    // is kept as the WKT text the runtime produces for it.
                    steps.Add(new AfcGeoTransformationStep(step.Wkt, directions[i]));
                }
                return new AfcDatumTransformation(srcSref, dstSref, steps);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null references never match. Otherwise both ends are compared with IsEqual, so order
        /// matters and the reversed pair is a different key.
        /// </summary>
        internal bool Matches(SpatialReference sourceSpRef, SpatialReference targetSpRef)
        {
            if (sourceSpRef == null || targetSpRef == null) return false;
            return sourceSpRef.IsEqual(SourceSpatialReference) && targetSpRef.IsEqual(DestinationSpatialReference);
        }

        internal bool MatchesKeys(AfcDatumTransformation dt)
        {
            return SourceSpatialReference.IsEqual(dt.SourceSpatialReference) && DestinationSpatialReference.IsEqual(dt.DestinationSpatialReference);
        }

        /// <summary>
        /// Only the step list is taken from dt. This instance keeps its own source and destination
        /// references, and the list is shared, not copied.
        /// </summary>
        internal void TryUpdate(AfcDatumTransformation dt)
        {
            this.TransformationSteps = dt.TransformationSteps;
        }

        public string ToJsonString()
        {
            if (TransformationSteps == null || !TransformationSteps.Any()) return string.Empty;

            // A single forward step is written as a bare {"wkt": ...} object without a direction flag;
            // a single reverse step uses the array form below so its TransformForward is kept.
            if (TransformationSteps.Count == 1 && TransformationSteps[0].TransformForward) return $"{{\"wkt\" : \"{TransformationSteps[0].Wkt.Replace("\"", "\\\"")}\"}}";

            // Example: steps A forward and B reverse give {"geoTransforms" : [{"wkt" : "A",
            // "transformForward" : true}, {"wkt" : "B", "transformForward" : false}]}, with double
            // quotes inside each WKT escaped as \".
            string result = "{\"geoTransforms\" : [";
            for (int i = 0; i < TransformationSteps.Count; i++)
            {
                result += $"{{\"wkt\" : \"{TransformationSteps[i].Wkt.Replace("\"", "\\\"")}\""
                    + $", \"transformForward\" : {(TransformationSteps[i].TransformForward ? "true" : "false")}}}, ";
            }
            // Drops the trailing ", " left by the last loop pass. The list is non-empty here, so
            // there is always one to drop.
            result = result.Substring(0, result.Length - 2);
            return result + "]}";
        }

        private static bool TryCreateDatumTransformationStep(string input, bool direction, out AfcGeoTransformationStep step)
        {
            try
            {
                GeographicTransformationStep _step;
                // Text that parses as an integer is taken as a WKID; anything else is passed to
                // the runtime as WKT.
                if (int.TryParse(input, out var wkid))
                {
                    _step = new GeographicTransformationStep(wkid);
                }
                else
                {
                    _step = new GeographicTransformationStep(input);
                }

                step = new AfcGeoTransformationStep(_step.WkText, direction);
                return true;
            }
            catch
            {
                step = null;
                return false;
            }
        }
    }

    public class AfcGeoTransformationStep
    {
        public string Wkt { get; private set; }
        public bool TransformForward { get; private set; }
        public AfcGeoTransformationStep(string wkt, bool direction)
        {
            this.Wkt = wkt;
            this.TransformForward = direction;
        }

        public string DisplaySummary()
        {
            if (Wkt == null) return string.Empty;

            var transformationStep = new GeographicTransformationStep(Wkt);
            // Shows the WKID when the runtime reports a non-zero Wkid for this WKT, and the full
            // WKT string otherwise.
            if (transformationStep.Wkid != 0) return transformationStep.Wkid.ToString();
            else return this.Wkt;
        }
    }
}
