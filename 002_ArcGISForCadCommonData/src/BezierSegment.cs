using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// Represents a cubic bezier segment
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class BezierSegment : Segment
    {
        /// <summary>
        /// Empty constructor.
        /// </summary>
        internal BezierSegment() { }

        /// <summary>
        /// Creates a new instance from serialized JSON coordinates [x,y] or [x,y,z].
        /// </summary>
        /// <param name="jArray"></param>
        /// <param name="zFactor"></param>
        public BezierSegment(JArray jArray, double zFactor)
        {
            // Non-array entries are ignored; points are taken in order as destination, first
            // control point, then second control point.
            var mapPoints = jArray.Where(token => token.Type == JTokenType.Array)
                .Select(token => new MapPoint(token as JArray, zFactor)).ToList();

            // With fewer than three points all three stay null.
            if (mapPoints.Count < 3)
                return;

            Destination = mapPoints[0];
            FirstControlPoint = mapPoints[1];
            SecondControlPoint = mapPoints[2];
        }


        /// <summary>
        /// Gets or sets the first control point (P1)
        /// </summary>
        public MapPoint FirstControlPoint { get; set; }

        /// <summary>
        /// Gets or sets the second control point (P2)
        /// </summary>
        public MapPoint SecondControlPoint { get; set; }

        /// <summary>
        /// See Segment.Type
        /// </summary>
        public override SegmentType Type
        {
            get { return SegmentType.Bezier; }
        }

        /// <summary>
        /// See Geometry MatchesGeometry(otherGeometry)
        /// </summary>
        /// <param name="otherSegment"></param>
        /// <returns></returns>
        public override bool Matches(Segment otherSegment)
        {
            var other = otherSegment as BezierSegment;
            if (other == null)
                return false;

            // All three points must be set for Matches to work.
            return FirstControlPoint.Matches(other.FirstControlPoint) &&
              Destination.Matches(other.Destination) &&
              SecondControlPoint.Matches(other.SecondControlPoint);
        }


        /// <summary>
        /// Serializes the Cubic Bezier Curve
        /// </summary>
        [JsonProperty("b")]
        private List<object> Curve
        {
            get
            {

                // Written as "b": [[x, y(, z)], [c1x, c1y], [c2x, c2y]]; the control points are
                // always 2D.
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
                serialized.Add(new List<double> { this.FirstControlPoint.X, this.FirstControlPoint.Y });
                serialized.Add(new List<double> { this.SecondControlPoint.X, this.SecondControlPoint.Y });

                return serialized;
            }
        }
    }

}
