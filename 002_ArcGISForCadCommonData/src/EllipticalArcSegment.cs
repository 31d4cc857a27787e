using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using System.Collections.Generic;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// Represents an elliptic segment.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class EllipticalArcSegment : Segment
    {
        /// <summary>
        /// Creates a new instance; the major axis starts at -1, which tells the client to compute it from the center point
        /// </summary>
        public EllipticalArcSegment()
        { }

        /// <summary>
        /// Sees if this json array corresponds to an elliptical segment or a circular arc
        /// </summary>
        /// <param name="jArray"></param>
        /// <returns></returns>
        public static bool JArrayIsCircularArc(JArray jArray)
        {
            // This returns true only for exactly four entries: two arrays followed by two
            // integers. A seven-element form returns false.
            if (jArray.Count() != 4)
                return false;

            // two pairs of doubles, then two ints
            if ((jArray[0].Type != JTokenType.Array) ||
                (jArray[1].Type != JTokenType.Array) ||
                (jArray[2].Type != JTokenType.Integer) ||
                (jArray[3].Type != JTokenType.Integer))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Creates a new instance from serialized JSON coordinates [x,y] or [x,y,z].
        /// </summary>
        /// <param name="jArray"></param>
        /// <param name="zFactor"></param>
        public EllipticalArcSegment(JArray jArray, double zFactor)
        {
            var count = jArray.Count;

            // handle the first 4 elements in both circular and elliptical definitions
            if (count >= 4)
            {
                // The first four entries are read in the same way in both forms: destination,
                // center, the minor flag, then the clockwise flag, where each flag is 1 for true.
                Destination = new MapPoint(jArray[0] as JArray, zFactor);
                CenterPoint = new MapPoint(jArray[1] as JArray, zFactor);
                IsMinor = jArray[2].Value<int>() == 1;
                IsClockWise = jArray[3].Value<int>() == 1;
            }

            // see if we should computer the major axis
            IsCircularArc = JArrayIsCircularArc(jArray);

            // seven elements define a full elliptic arc
            if (count >= 7)
            {
                // Rotation, MajorAxis and Ratio are read only from the seven-element form.
                // Otherwise they keep their defaults of 0, -1 and 1.
                Rotation = jArray[4].Value<double>();
                MajorAxis = jArray[5].Value<double>();
                Ratio = jArray[6].Value<double>();
            }

            // Like the circular arc's interior point, the center takes the destination's Z.
            CenterPoint.Z = Destination.Z;

        }

        /// <summary>
        /// Gets or sets the CenterPoint
        /// </summary>
        public MapPoint CenterPoint { get; set; }

        /// <summary>
        /// Gets or sets whether this arc uses the short four-element circular arc form.
        /// </summary>
        public bool IsCircularArc
        {
            get;
            set;
        }

        /// <summary>
        /// Major axis. Set to -1 if not set, this tells the client to compute the major axis.
        /// </summary>
        public double MajorAxis
        {
            // The default of -1 means the major axis was not set.
            get; set;
        } = -1d;

        /// <summary>
        /// Gets or sets the flag specifying if this arc is the minor subset of the ellipse.
        /// </summary>
        public bool IsMinor { get; set; }

        /// <summary>
        /// Gets or sets the clockwise flag specifying if the polyline in a clockwise order.
        /// </summary>
        public bool IsClockWise { get; set; }

        /// <summary>
        /// Gets or sets the rotation.
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// Gets or sets the ratio, which is the factor with which the minor axis is related to the 
        /// major axis. So * 10 and / 0.1 are the same thing.
        /// </summary>
        public double Ratio { get; set; } = 1d;

        /// <summary>
        /// Gets the minor axis, major * ratio
        /// </summary>
        public double MinorAxis { get { return MajorAxis * Ratio; } }

        /// <summary>
        /// Gets the draw type.
        /// </summary>
        public override SegmentType Type
        {
            get { return SegmentType.Elliptical; }
        }

        /// <summary>
        /// See parent class
        /// </summary>
        /// <param name="otherSegment"></param>
        /// <returns></returns>
        public override bool Matches(Segment otherSegment)
        {
            var other = otherSegment as EllipticalArcSegment;
            if (other == null)
                return false;

            // Rotation is not compared. MinorAxis adds a combined check of MajorAxis and Ratio.
            return CenterPoint.Matches(other.CenterPoint) &&
              Destination.Matches(other.Destination) &&
              Math.Abs(MajorAxis - other.MajorAxis) < Geometry.MatchTolerance &&
              Math.Abs(MinorAxis - other.MinorAxis) < Geometry.MatchTolerance &&
              Math.Abs(Ratio - other.Ratio) < Geometry.MatchTolerance &&
              IsClockWise == other.IsClockWise &&
              IsMinor == other.IsMinor;
        }

        /// <summary>
        /// Serializes the curve as an EllipticArc
        /// </summary>
        [JsonProperty("a")]
        private List<object> Curve
        {
            get
            {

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


                // The seven-element form is written unless the arc was read as the four-element
                // form. The center point is always 2D.
                if (IsCircularArc == false)
                {

                    List<object> serialized = new List<object>();
                    serialized.Add(destination);
                    serialized.Add(new List<double> { this.CenterPoint.X, this.CenterPoint.Y });
                    serialized.Add(this.IsMinor ? 1 : 0);
                    serialized.Add(this.IsClockWise ? 1 : 0);
                    serialized.Add(this.Rotation);
                    serialized.Add(this.MajorAxis);
                    serialized.Add(this.Ratio);

                    return serialized;
                }

                // The short form leaves out rotation, axis and ratio, matching what
                // JArrayIsCircularArc accepts.
                List<object> serializedv0 = new List<object>();
                serializedv0.Add(destination);
                serializedv0.Add(new List<double> { this.CenterPoint.X, this.CenterPoint.Y });
                serializedv0.Add(this.IsMinor ? 1 : 0);
                serializedv0.Add(this.IsClockWise ? 1 : 0);

                return serializedv0;
            }
        }

    }
}
