using System;
using ArcGISForCad.Map;
using Esri.ArcGISRuntime.Geometry;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// A two-dimensional extent with the WKT of its coordinate system; converts to and from the
    /// runtime's envelope.
    /// </summary>
    public class BoundingBox
    {
        /// <summary>
        /// The whole world in WGS 84, used while no other extent is known.
        /// </summary>
        public static Envelope DefaultEnvelope => new Envelope(-180, -90, 180, 90, SpatialReferences.Wgs84);

        public static BoundingBox DefaultBoundingBox => new BoundingBox(DefaultEnvelope);

        public BoundingBox(double xMin, double yMin, double xMax, double yMax, string wkt)
        {
            XMin = xMin;
            YMin = yMin;
            XMax = xMax;
            YMax = yMax;
            Wkt = wkt;
        }

        /// <summary>
        /// A null envelope gives a box of NaN values with no WKT.
        /// </summary>
        public BoundingBox(Envelope envelope)
            : this(envelope?.XMin ?? double.NaN, envelope?.YMin ?? double.NaN, envelope?.XMax ?? double.NaN,
                envelope?.YMax ?? double.NaN, envelope?.SpatialReference?.WkText)
        {
        }

        public BoundingBox(BoundingBox other) : this(other.XMin, other.YMin, other.XMax, other.YMax, other.Wkt)
        {
        }

        public double XMin { get; private set; }
        public double YMin { get; private set; }
        public double XMax { get; private set; }
        public double YMax { get; private set; }
        public string Wkt { get; }
        public double Width => XMax - XMin;
        public double Height => YMax - YMin;

        /// <summary>
        /// Grows (factor above 1) or shrinks the box about its center.
        /// </summary>
        public void Scale(double factor)
        {
            double centerX = (XMin + XMax) / 2, centerY = (YMin + YMax) / 2;
            double halfWidth = Width * factor / 2, halfHeight = Height * factor / 2;
            (XMin, YMin, XMax, YMax) = (centerX - halfWidth, centerY - halfHeight, centerX + halfWidth, centerY + halfHeight);
        }

        public bool IsNan() => double.IsNaN(XMin) || double.IsNaN(YMin) || double.IsNaN(XMax) || double.IsNaN(YMax);

        /// <summary>
        /// An envelope is usable when it exists, is not empty and has finite corners.
        /// </summary>
        public static bool IsEnvelopeExtentValid(Envelope envelope) =>
            envelope != null && !envelope.IsEmpty && double.IsFinite(envelope.XMin) && double.IsFinite(envelope.YMin) &&
            double.IsFinite(envelope.XMax) && double.IsFinite(envelope.YMax);

        /// <summary>
        /// The default world box, projected into the map's coordinate system once that is known.
        /// </summary>
        public static BoundingBox GenerateWorldBoundingBox(AfcMap map) =>
            map == null || map.IsUnknownWkt
                ? DefaultBoundingBox
                : new BoundingBox((Envelope)GeometryEngine.Project(DefaultEnvelope, map.SpatialReference));

        /// <summary>
        /// The corners as REST requests take them: xmin, ymin, xmax, ymax.
        /// </summary>
        public static implicit operator double[](BoundingBox box) => box == null ? null : new[] { box.XMin, box.YMin, box.XMax, box.YMax };

        public static implicit operator Envelope(BoundingBox box)
        {
            if (box == null) return null;
            var spatialReference = string.IsNullOrEmpty(box.Wkt) ? null : SpatialReference.Create(box.Wkt);
            return new Envelope(box.XMin, box.YMin, box.XMax, box.YMax, spatialReference);
        }
    }
}
