using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;


namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// A class that represents the inividual parts of a multipart feature.
    /// </summary>
    [JsonArray]
    public class Part : IEnumerable<Segment>
    {

        /// <summary>
        /// Segments are added only through AppendSegment so that Elevation and IsPlanar stay
        /// consistent with them.
        /// </summary>
        private readonly List<Segment> _segments = new List<Segment>();

        /// <summary>
        /// Gets the segments.
        /// </summary>
        public IEnumerable<Segment> Segments
        {
            get { return _segments; }
        }

        /// <summary>
        /// Gets whether or not this is a planar part.
        /// </summary>
        public bool IsPlanar { get; private set; } = true;

        /// <summary>
        /// The elevation provided to this part, which is the elevation of the first segment found
        /// </summary>
        public double Elevation { get; internal set; }

        /// <summary>
        /// Adds a segment to the list of segments.
        /// </summary>
        /// <param name="segment"></param>
        public void AppendSegment(Segment segment)
        {
            if (segment == null)
                return;

            // Elevation is taken from the first segment's destination and never changes after
            // that.
            if (_segments.Count == 0)
                Elevation = segment.Destination.Z;

            _segments.Add(segment);

            // A part is planar while every destination Z stays within 0.001 of Elevation. For
            // example Z values 5.0 and 5.0005 stay planar, but 5.002 does not. This is looser than
            // MatchTolerance.
            if (IsPlanar && Math.Abs(Elevation - segment.Destination.Z) > 0.001)
                IsPlanar = false;
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns></returns>
        public IEnumerator<Segment> GetEnumerator()
        {
            return Segments.GetEnumerator();
        }

        /// <summary>
        /// Gets the enumerator.
        /// </summary>
        /// <returns></returns>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// See Geometry.Matches(other)
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public bool Matches(Part other)
        {
            if (other == null)
                return false;

            // Planarity and Elevation are compared before the segments, so parts whose
            // destinations match can still differ here.
            if (other.IsPlanar != IsPlanar)
                return false;

            if (Math.Abs(other.Elevation - Elevation) > Geometry.MatchTolerance)
                return false;

            if (_segments.Count != other._segments.Count)
                return false;

            // Segments must match in order and be of the same segment type.
            return !_segments.Where((t, i) => !t.Matches(other._segments[i])).Any();
        }
    }

}
