using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// A geometry that is composed of parts, each made up of segments.
    /// </summary>
    public abstract class Multipart : Geometry
    {
        /// <summary>
        /// Gets if this multipart is planar (lies on a single 2d plane)
        /// </summary>
        public bool IsPlanar { get; private set; } = true;

        /// <summary>
        /// Parts are added only through AddPart so that IsPlanar stays in step with them.
        /// </summary>
        private readonly List<Part> _parts = new List<Part>();

        /// <summary>
        /// Gets the parts of this geometry.
        /// </summary>
        public IReadOnlyList<Part> Parts
        {
            get { return _parts; }
        }

        /// <summary>
        /// Adds a part to this geometry
        /// </summary>
        /// <param name="part"></param>
        public void AddPart(Part part)
        {
            // Null parts are ignored and do not affect IsPlanar.
            if (part == null)
                return;

            _parts.Add(part);
            // Once one non-planar part is added, the multipart stays non-planar; IsPlanar is never
            // recomputed when a part is changed later.
            IsPlanar &= part.IsPlanar;
        }

        /// <summary>
        /// Multiplies the Z coordinate(s) of this geometry by the provided factor.
        /// </summary>
        /// <param name="zFactor"></param>
        public override void ScaleZ(double zFactor)
        {
            foreach (Part part in Parts)
            {
                // IsPlanar is not updated.
                part.Elevation *= zFactor;
                foreach (Segment segment in part)
                {
                    segment.Destination.ScaleZ(zFactor);
                    (segment as CircularArcSegment)?.InteriorPoint?.ScaleZ(zFactor);
                    (segment as EllipticalArcSegment)?.CenterPoint?.ScaleZ(zFactor);
                    (segment as BezierSegment)?.FirstControlPoint?.ScaleZ(zFactor);
                    (segment as BezierSegment)?.SecondControlPoint?.ScaleZ(zFactor);
                }
            }
        }

        /// <summary>
        /// Returns true if geometries are geographically equal within some arbitrary tollerance.
        /// </summary>
        /// <param name="otherGeometry"></param>
        /// <returns></returns>
        public override bool Matches(Geometry otherGeometry)
        {
            var other = otherGeometry as Multipart;
            if (other == null)
                return false;

            if (Parts.Count != other.Parts.Count)
                return false;

            // Parts are compared pairwise in order, so the same parts in another order do not
            // match.
            return
              !Parts.Where((t, i) => !t.Matches(other.Parts[i])).Any();
        }
    }

}
