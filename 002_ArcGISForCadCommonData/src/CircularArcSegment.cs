using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// Represents a circular arc segment, including circles.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class CircularArcSegment : Segment
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public CircularArcSegment() { }

        /// <summary>
        /// Creates a new instance from serialized JSON coordinates [x,y] or [x,y,z].
        /// </summary>
        /// <param name="jArray"></param>
        /// <param name="zFactor"></param>
        public CircularArcSegment(JArray jArray, double zFactor)
        {
            // Only nested arrays are read as points; scalar entries are skipped.
            var mapPoints = jArray.Where(token => token.Type == JTokenType.Array)
                .Select(token => new MapPoint(token as JArray, zFactor)).ToList();

            // With fewer than two points both Destination and InteriorPoint stay null.
            if (mapPoints.Count < 2)
                return;

            Destination = mapPoints[0];
            InteriorPoint = mapPoints[1];
            // the interior point takes the destination's z value on read
            InteriorPoint.Z = Destination.Z;
        }

        /// <summary>
        /// Gets or sets the interior point.
        /// </summary>
        public MapPoint InteriorPoint { get; set; }

        /// <summary>
        /// See Segment.Type
        /// </summary>
        public override SegmentType Type
        {
            get { return SegmentType.Arc; }
        }

        /// <summary>
        /// See Geometry MatchesGeometry(otherGeometry)
        /// </summary>
        /// <param name="otherSegment"></param>
        /// <returns></returns>
        public override bool Matches(Segment otherSegment)
        {
            var other = otherSegment as CircularArcSegment;
            if (other == null)
                return false;

            // Matches reads both points, so both must be set.
            return InteriorPoint.Matches(other.InteriorPoint) && Destination.Matches(other.Destination);
        }

        /// <summary>
        /// Create the CurveArc JSON from this circular arc
        /// </summary>
        [JsonProperty("c")]
        private List<object> Curve
        {
            get
            {
                // Written as "c": [[x, y(, z)], [ix, iy]]; the interior point is always 2D.
                List<object> serialized = new List<object>();

                List<double> destination;
                if (Geometry.JsonHasZ == false)
                {
                    destination = new List<double>();
                    destination.Add(Destination.X);
                    destination.Add(Destination.Y);
                }
                else
                {
                    destination = new List<double>(3);
                    destination.Add(Destination.X);
                    destination.Add(Destination.Y);
                    destination.Add(Destination.Z);
                }

                serialized.Add(destination);
                serialized.Add(new List<double> { this.InteriorPoint.X, this.InteriorPoint.Y });
                return serialized;
            }
        }

    }
}
