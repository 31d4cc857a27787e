using System;

namespace ArcGISForCad.Common
{
    /// <summary>
    /// Linear units that field values and map coordinates can be measured in.
    /// </summary>
    public enum Units
    {
        Meters,
        Feet,
        UsSurveyFeet
    }

    public static class UnitsUtility
    {
        /// <summary>
        /// Maps a linear unit well-known id (9001 metre, 9002 foot, 9003 US survey foot) to its
        /// unit; any other id gives null.
        /// </summary>
        public static Units? FromUnitWkid(this int wkid) => wkid switch
        {
            9001 => Units.Meters,
            9002 => Units.Feet,
            9003 => Units.UsSurveyFeet,
            _ => null
        };

        /// <summary>
        /// Reads a unit name in any case, e.g. "feet"; an unknown name gives null.
        /// </summary>
        public static Units? FromString(this string name) =>
            Enum.TryParse(name, true, out Units units) && Enum.IsDefined(units) ? units : null;
    }
}
