/*
 * Provides a fixed set of display themes, Dark with value 0 and Light with value 1, as instances
 * of the Enumeration base.
 */
using IndoorsForAutoCAD.Common;

namespace IndoorsForAutoCAD.UI
{
	public sealed class ApplicationDisplayThemeEnum  : Enumeration
	{
		public static readonly ApplicationDisplayThemeEnum Dark = new ApplicationDisplayThemeEnum(0, nameof(Dark));
		public static readonly ApplicationDisplayThemeEnum Light = new ApplicationDisplayThemeEnum(1, nameof(Light));

		/// <summary>
		/// Private and in a sealed class, so Dark and Light stay the only instances.
		/// </summary>
		private ApplicationDisplayThemeEnum(int value, string displayName) : base(value, displayName)
		{
		}
	}
}
