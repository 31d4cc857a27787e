/*
 * Holds shared nullable true and false values.
 */
namespace ArcGISForCad.UI.PortalBrowsing.Utilities
{
    public static class NullableBoolean
    {
        public static bool? TrueBoolean = (bool?)true;
        public static bool? FalseBoolean = (bool?)false;
    }
}
