using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// A type of geometry made up of exclusively of MapPoint objects.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MultiPoint : Geometry
    {
        /// <summary>
        /// Adds to the list of points.
        /// </summary>
        /// <param name="point"></param>
        public void AddPoint(MapPoint point)
        {
            // Null points are skipped, so Points never contains null.
            if (point == null)
                return;

            _points.Add(point);
        }

        private List<MapPoint> _points = new List<MapPoint>();

        /// <summary>
        /// Gets the list of points.
        /// </summary>
        public IReadOnlyList<MapPoint> Points { get { return _points; } }

        /// <summary>
        /// JSON serialization wrapper for points, exports points as a list of x, y, z triples
        /// </summary>
        [JsonProperty("points")]
        private List<List<double>> JsonPoints
        {
            get
            {
                // Z is always written as the third value, whatever JsonHasZ says, and M is never
                // written.
                return _points
                    .Select(pt => new List<double> { pt.X, pt.Y, pt.Z }).ToList();
            }
        }

        /// <summary>
        /// Multiplies the Z coordinate(s) of this geometry by the provided factor.
        /// </summary>
        /// <param name="zFactor"></param>
        public override void ScaleZ(double zFactor)
        {
            foreach (var p in Points)
            {
                p.ScaleZ(zFactor);
            }
        }

        /// <summary>
        /// Returns true if geometries are geographically equal within some arbitrary tollerance.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public override bool Matches(Geometry other)
        {
            var otherMultiPoint = other as MultiPoint;
            if (otherMultiPoint == null)
                return false;

            if (Points.Count != otherMultiPoint.Points.Count)
                return false;

            // Points are compared by index, so the order of the points must match as well as their
            // count.
            return
              !Points.Where((t, i) => !t.Matches(otherMultiPoint.Points[i])).Any();
        }
    }

}
