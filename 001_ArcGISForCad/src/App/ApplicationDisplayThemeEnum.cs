/*
 * A fixed set of two theme values, each pairing an integer with a display name.
 */
namespace ArcGISForCad.App
{
    public sealed class ApplicationDisplayThemeEnum : ArcGISForCad.Common.Enumeration
    {
        /// <summary>
        /// Private, so Dark and Light below are the only instances.
        /// </summary>
        private ApplicationDisplayThemeEnum(int value, string displayName) : base(value, displayName)
        {
        }

        public static readonly ApplicationDisplayThemeEnum Dark = new ApplicationDisplayThemeEnum(0, "Dark");

        public static readonly ApplicationDisplayThemeEnum Light = new ApplicationDisplayThemeEnum(1, "Light");
    }
}
