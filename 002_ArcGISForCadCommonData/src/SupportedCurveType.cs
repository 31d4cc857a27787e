using Newtonsoft.Json;
using System;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// Enum for describing the types of curves allowed by second+ edition pure geometry
    /// </summary>
    public enum SupportedCurveType
    {
        /// <summary>
        /// Names are kept exactly as written because they are wire identifiers.
        /// </summary>
        esriGeometryCircularArc,

        esriGeometryEllipticArc,

        esriGeometryBezier3Curve,

        esriGeometryBezier
    }

}
