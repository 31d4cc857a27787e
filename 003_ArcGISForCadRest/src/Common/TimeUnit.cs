/*
 * Units of time, with Unknown first so it is the default value 0.
 */
namespace ArcGISForCad.Rest.Common
{
	public enum TimeUnit
	{
		Unknown,
		Centuries,
		Days,
		Decades,
		Hours,
		Milliseconds,
		Minutes,
		Months,
		Seconds,
		Weeks,
		Years
	}
}
