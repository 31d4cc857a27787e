using Esri.ArcGISRuntime.Geometry;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// The coordinates of a runtime point, kept apart from the runtime type.
    /// </summary>
    public class AfcPoint
    {
        public AfcPoint(MapPoint point)
        {
            X = point.X;
            Y = point.Y;
            Z = point.Z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }
}
