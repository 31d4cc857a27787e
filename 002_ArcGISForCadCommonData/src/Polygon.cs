using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// A polygon geometry made up of rings.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class Polygon : Multipart
    {
        /// <summary>
        /// Curve rings json export
        /// </summary>
        [JsonProperty("curveRings")]
        private List<object> CurveRings
        {
            get
            {
                // Exactly one of curveRings and rings is non-null at any time, chosen by the
                // static ShouldUseCurves flag.
                return ShouldUseCurves ?
                    new List<object>(this.Parts) :
                    null;
            }
        }

        /// <summary>
        /// Rings json export
        /// </summary>
        [JsonProperty("rings")]
        private List<object> Rings
        {
            get
            {
                return ShouldUseCurves ?
                    null :
                    new List<object>(this.Parts);
            }
        }
    }
}
