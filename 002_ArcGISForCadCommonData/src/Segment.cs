using Newtonsoft.Json;
using System;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// Types of segments, arc includes circles and circular arcs.
    /// </summary>
    public enum SegmentType
    {
        /// <summary>
        /// Type returns one of these values for each segment subclass.
        /// </summary>
        Straight,
        Arc,
        Elliptical,
        Bezier
    }

    /// <summary>
    /// A segment is a geometric shape, which may be a straight line, an arc, an elliptical arc, or a bezier curve.
    /// </summary>
    public abstract class Segment
    {
        /// <summary>
        /// Gets the type of the segment.
        /// </summary>
        public abstract SegmentType Type { get; }

        /// <summary>
        /// Gets or sets the destination.
        /// </summary>
        public MapPoint Destination { get; set; }

        /// <summary>
        /// Base constructor
        /// </summary>
        protected Segment() { }

        /// <summary>
        /// Returns true if segments are geographically equal within some arbitrary tolerance.
        /// </summary>
        /// <param name="otherSegment"></param>
        /// <returns></returns>
        public abstract bool Matches(Segment otherSegment);

    }
}
