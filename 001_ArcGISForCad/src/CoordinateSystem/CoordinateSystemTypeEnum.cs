/*
 * Defines a closed set of three coordinate system kinds, each a shared instance that pairs an
 * integer value with a display name.
 */
namespace ArcGISForCad.CoordinateSystem
{
    using ArcGISForCad.Common;

    public sealed class CoordinateSystemTypeEnum : Enumeration
    {
        /// <summary>
        /// Private, so no instances exist beyond the static fields below.
        /// </summary>
        private CoordinateSystemTypeEnum(int value, string displayName) : base(value, displayName)
        {

        }

        public static readonly CoordinateSystemTypeEnum Geographic = new CoordinateSystemTypeEnum(0, "Geographic");
        public static readonly CoordinateSystemTypeEnum Projected = new CoordinateSystemTypeEnum(1, "Projected");
        public static readonly CoordinateSystemTypeEnum Vertical = new CoordinateSystemTypeEnum(2, "Vertical");
    }
}
