/*
 * Names measurement units in the esri-prefixed style, with esriUnknownUnits first so it is the
 * default value 0.
 */
namespace ArcGISForCad.Rest.Common
{
	public enum MeasureUnits
	{
		esriUnknownUnits,
		esriCentimeters,
		esriDecimalDegrees,
		esriDecimeters,
		esriFeet,
		esriInches,
		esriKilometers,
		esriMeters,
		esriMiles,
		esriMillimeters,
		esriNauticalMiles,
		esriPoints,
		esriYards
	}
}
