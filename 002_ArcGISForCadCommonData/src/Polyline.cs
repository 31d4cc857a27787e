using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// An open created line consisting of segments.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Polyline : Multipart
    {
        /// <summary>
        /// Gets the CurvePaths from this Polyline
        /// </summary>
        [JsonProperty("curvePaths")]
        private List<object> CurvePaths
        {
            get
            {
                // Exactly one of curvePaths and paths is non-null, chosen by the static
                // ShouldUseCurves flag.
                return ShouldUseCurves ?
                    new List<object>(this.Parts) :
                    null;
            }
        }

        /// <summary>
        /// Gets the Paths from this polyline
        /// </summary>
        [JsonProperty("paths")]
        private List<object> Path
        {
            get
            {
                return ShouldUseCurves ?
                    null :
                    new List<object>(this.Parts);
            }
        }

        /// <summary>
        /// Multiplies the Z coordinate(s) of this geometry by the provided factor.
        /// </summary>
        /// <param name="zFactor"></param>
        public override void ScaleZ(double zFactor)
        {
            // Scaled the same as in Multipart.ScaleZ.
            base.ScaleZ(zFactor);
        }

        /// <summary>
        /// Returns true if geometries are geographically equal within some arbitrary tollerance.
        /// </summary>
        /// <param name="otherGeometry"></param>
        /// <returns></returns>
        public override bool Matches(Geometry otherGeometry)
        {
            // Only another Polyline can match, so a Polygon with identical parts returns false.
            var other = otherGeometry as Polyline;
            if (other == null)
                return false;

            if (Parts.Count != other.Parts.Count)
                return false;

            // Parts are compared by index and must be in the same order.
            return
              !Parts.Where((t, i) => !t.Matches(other.Parts[i])).Any();
        }
    }

}
