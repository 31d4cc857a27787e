/*
 * StraightSegment is a segment defined only by its destination point. Because it is marked as a
 * JSON array and enumerates doubles, Json.NET writes it as a bare coordinate array rather than an
 * object. The static Geometry.JsonHasZ flag, read at enumeration time, picks between [x,y] and
 * [x,y,z].
 */
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// Represents a straight segment.
    /// </summary>
    [JsonArray]
    public class StraightSegment : Segment, IEnumerable<double>
    {
        /// <summary>
        /// See Segment.Type
        /// </summary>
        public override SegmentType Type
        {
            get { return SegmentType.Straight; }
        }

        /// <summary>
        /// See Geometry MatchesGeometry(other);
        /// </summary>
        /// <param name="otherSegment"></param>
        /// <returns></returns>
        public override bool Matches(Segment otherSegment)
        {
            var other = otherSegment as StraightSegment;
            // A null segment fails the match, and so does any other segment type, even one with
            // the same destination.
            if (other == null)
                return false;

            // Only the destination is compared, with X, Y and Z each required to differ by less
            // than MatchTolerance.
            return Destination.Matches(other.Destination);
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<double> GetEnumerator()
        {
            List<double> segment;
            // The flag is static and read on every enumeration, so changing it affects every
            // segment enumerated afterwards. For example, destination (1,2,5) yields 1,2,5 when it
            // is true and 1,2 when it is false.
            if (Geometry.JsonHasZ == false)
            {
                segment = new List<double>();
                segment.Add(Destination.X);
                segment.Add(Destination.Y);
            }
            else
            {
                segment = new List<double>(3);
                segment.Add(Destination.X);
                segment.Add(Destination.Y);
                segment.Add(Destination.Z);
            }


            return segment.GetEnumerator();
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns></returns>
        System.Collections.IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

}
