using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Linq;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// Represents a mappable point.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class MapPoint : Geometry
    {
        /// <summary>
        /// Creates a new instance.
        /// </summary>
        public MapPoint()
        { }


        /// <summary>
        /// Deserialized a map point from JSON.
        /// </summary>
        /// <param name="token"></param>
        /// <param name="zFactor"></param>
        public MapPoint(JObject token, double zFactor)
        {
            // A null token leaves all coordinates at zero instead of throwing.
            if (token == null)
                return;

            // A missing or non-numeric x, y or z keeps its default of zero, so a point with a
            // string or null coordinate reads as 0.
            var xProperty = token.Property("x");
            var yProperty = token.Property("y");
            var zProperty = token.Property("z");

            // Integer tokens are accepted as well as floats, so JSON such as "x": 5 reads as 5.0.
            if ((xProperty != null && xProperty.Value.Type == JTokenType.Float) ||
                (xProperty != null && xProperty.Value.Type == JTokenType.Integer))
                X = xProperty.Value.Value<double>();

            if ((yProperty != null && yProperty.Value.Type == JTokenType.Float) ||
                (yProperty != null && yProperty.Value.Type == JTokenType.Integer))
                Y = yProperty.Value.Value<double>();

            if ((zProperty != null && zProperty.Value.Type == JTokenType.Float) ||
                (zProperty != null && zProperty.Value.Type == JTokenType.Integer))
                Z = zProperty.Value.Value<double>();

            // The factor is applied even when no z was present, which leaves Z at 0. For example z
            // 10 with factor 0.3048 gives 3.048.
            Z *= zFactor;
        }

        /// <summary>
        /// Derserializes a map point from a json array [x, y, z].
        /// </summary>
        /// <param name="jarray"></param>
        /// <param name="zFactor"></param>
        public MapPoint(JArray jarray, double zFactor)
        {
            // Non-numeric entries are dropped before indexing, so positions come from the numeric
            // values only. For example [1, null, 2] reads as x 1 and y 2.
            var doubles = jarray.Where(token => token.Type == JTokenType.Float || token.Type == JTokenType.Integer)
                .Values<double>().ToList();

            // With fewer than two numbers X and Y stay 0; a third number is needed for Z, and any
            // further numbers such as M are ignored.
            if (doubles.Count >= 2)
            {
                X = doubles[0];
                Y = doubles[1];
            }
            if (doubles.Count >= 3)
            {
                Z = doubles[2];
            }

            Z *= zFactor;
        }

        /// <summary>
        /// The x coordinate (longitude).
        /// </summary>
        [JsonProperty("x")]
        public double X { get; set; }

        /// <summary>
        /// The y coordinate (latitude).
        /// </summary>
        [JsonProperty("y")]
        public double Y { get; set; }

        /// <summary>
        /// The z coordinate (altitude).
        /// </summary>
        public double Z { get; set; }

        /// <summary>
        /// The m coordinate (measure).
        /// </summary>
        public double M { get; set; }

        /// <summary>
        /// JSON serialization wrapper for Z, only generates a z element if Geometry.JsonHasZ is true
        /// </summary>
        [JsonProperty("z")]
        private double? JsonZ
        {
            get
            {
                // Returning null leaves z out of the output only if the serializer is set to
                // ignore null values; otherwise it is written as null.
                return JsonHasZ ? (double?)Z : null;
            }
        }

        /// <summary>
        /// JSON serialization wrapper for M, only generates a z element if Geometry.JsonHasM is true
        /// </summary>
        [JsonProperty("m")]
        private double? JsonM
        {
            get
            {
                // Same rule as JsonZ, using the JsonHasM flag; M is never compared by Matches.
                return JsonHasM ? (double?)M : null;
            }
        }

        /// <summary>
        /// Multiplies the Z coordinate(s) of this geometry by the provided factor.
        /// </summary>
        /// <param name="zFactor"></param>
        public override void ScaleZ(double zFactor)
        {
            Z *= zFactor;
        }

        /// <summary>
        /// Returns true if geometries are geographically equal within some arbitrary tollerance.
        /// </summary>
        /// <param name="other"></param>
        /// <returns></returns>
        public override bool Matches(Geometry other)
        {
            // Any geometry that is not a MapPoint never matches, so a MapPoint against a one-point
            // MultiPoint is false.
            var pt = other as MapPoint;
            if (pt == null)
                return false;

            // The difference must be strictly below MatchTolerance on X, Y and Z, so 1e-7 apart
            // does not match while 5e-8 apart does.
            return (
              Math.Abs(pt.X - X) < MatchTolerance &&
              Math.Abs(pt.Y - Y) < MatchTolerance &&
              Math.Abs(pt.Z - Z) < MatchTolerance
            );
        }
    }

}
