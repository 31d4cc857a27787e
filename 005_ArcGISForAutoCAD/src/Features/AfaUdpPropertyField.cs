/*
 * Binds a feature attribute field to a user-defined property (UDP) on a Civil 3D COGO point, and
 * reads or writes its value inside the caller's transaction. FindMatchingUdp scans the drawing's
 * point UDPs for one whose standardized name equals the field name and whose UDP kind fits the
 * field type, and only then builds a field. Reads multiply double UDP values by a unit scale
 * factor and writes divide by the same factor, so a value written and read back comes out
 * unchanged. That factor comes from the drawing units (feet unless meters) and the Civil ambient
 * setting that matches the UDP's data type.
 */
using System;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Autodesk.Civil.Settings;
using DisposableWrapper = Autodesk.AutoCAD.Runtime.DisposableWrapper;

namespace ArcGISForAutoCAD.Features;

/// <summary>
///   Property field bound to a user-defined property of a Civil 3D point.
/// </summary>
internal class AfaUdpPropertyField : AfaPropertyField
{
	/// <summary>
	/// The UDP's runtime type (double, string or integer) picks which GetUDPValue/SetUDPValue
	/// overload is used.
	/// </summary>
	private readonly UDP _udp;

	public AfaUdpPropertyField(string name, ObjectId objectId, UDP udp) : base(name, objectId)
	{
		_udp = udp;
	}

	/// <summary>
	/// Byte and Integer fields need an integer UDP and String fields need a string UDP. Single
	/// fields take any double UDP, while Double fields also require a format accepted by
	/// IsSupportedFormat. Date, Blob and unlisted types never match.
	/// </summary>
	private static bool UdpSupportsType(UDP udp, FieldType fieldType)
	{
		switch (fieldType)
		{
			case FieldType.String:
				return udp is UDPString;
			case FieldType.Byte:
			case FieldType.Integer:
				return udp is UDPInteger;
			case FieldType.Single:
				return udp is UDPDouble;
			case FieldType.Double:
				return udp is UDPDouble && IsSupportedFormat(udp);
			case FieldType.Date:
				return false;
			case FieldType.Blob:
				return false;
			default:
				return false;
		}
	}

	/// <summary>
	/// Non-double UDPs pass unchecked. Double UDPs pass only for the listed linear, area, volume,
	/// station, percentage and general numeric formats. DecimalArea, the degree-based formats and
	/// any unlisted value are rejected.
	/// </summary>
	private static bool IsSupportedFormat(UDP udp)
	{
		if (!(udp is UDPDouble udpDouble))
		{
			return true;
		}

		switch (udpDouble.DataType)
		{
			case AttributeTypeInfoDoubleDataType.DecimalArea:
				return false;

			case AttributeTypeInfoDoubleDataType.DecimalDegrees:
				return false;

			case AttributeTypeInfoDoubleDataType.DegreesDecimalMinutesSecondsPrecision00:
				return false;

			case AttributeTypeInfoDoubleDataType.DegreesDecimalMinutesSecondsPrecision0:
				return false;

			case AttributeTypeInfoDoubleDataType.DegreesMinutesSecondsRounded:
				return false;

			case AttributeTypeInfoDoubleDataType.Area:
			case AttributeTypeInfoDoubleDataType.Coordinate:
			case AttributeTypeInfoDoubleDataType.Dimension:
			case AttributeTypeInfoDoubleDataType.Distance:
			case AttributeTypeInfoDoubleDataType.Elevation:
			case AttributeTypeInfoDoubleDataType.GeneralNumeric:
			case AttributeTypeInfoDoubleDataType.Imperial:
			case AttributeTypeInfoDoubleDataType.Metric:
			case AttributeTypeInfoDoubleDataType.Percentage:
			case AttributeTypeInfoDoubleDataType.Station:
			case AttributeTypeInfoDoubleDataType.Volume:
				return true;

			default:
				return false;
		}
	}

	/// <summary>
	///   Finds matching UDP or returns null if the UDP doesn't match the field name/type.
	/// </summary>
	public static AfaUdpPropertyField FindMatchingUdp(Database db, InsensitiveComparisonString fieldName,
		FieldType fieldType, ObjectId objectId)
	{
		var civilDoc = CivilDocument.GetCivilDocument(db);
		// Both sides are cast to DisposableWrapper, so that type's equality operator decides
		// whether the Civil document is absent; a drawing without one matches no UDP.
		if ((DisposableWrapper) civilDoc == (DisposableWrapper) null)
		{
			return null;
		}

		// The first UDP whose standardized name matches decides the result. If its type does not
		// fit, null is returned without looking at later UDPs.
		foreach (var u in civilDoc.PointUDPs)
		{
			if (!AfcFeatureLayer.StandardizeName(u.Name).Equals((string) fieldName))
			{
				continue;
			}

			return UdpSupportsType(u, fieldType) ? new AfaUdpPropertyField((string) fieldName, objectId, u) : null;
		}

		return null;
	}

	/// <summary>
	/// Returns null for an erased id, an object that is not a COGO point, an unknown UDP kind, or
	/// any exception. Double values are scaled: in a feet drawing with a meter distance unit the
	/// factor is 0.3048, so a stored 10 reads as 3.048.
	/// </summary>
	public override IConvertible GetAttributeValue(IAfcField fieldDef, Transaction transaction)
	{
		var id = PropertyObjectId;
		// The id is checked before GetObject so an erased point gives null instead of an
		// exception.
		if (id.IsErased)
		{
			return null;
		}

		IConvertible value;
		try
		{
			var dbObject = transaction.GetObject(PropertyObjectId, OpenMode.ForRead);
			if (!(dbObject is CogoPoint cogoPoint))
			{
				value = null;
			}
			else
			{
				switch (_udp)
				{
					case UDPDouble d:
					{
						var factorOrigin = GetUdpScaleFactor(dbObject.Database, d);
						value = cogoPoint.GetUDPValue(d) * factorOrigin;
						break;
					}

					case UDPString s:
						value = cogoPoint.GetUDPValue(s);
						break;

					case UDPInteger i:
						value = cogoPoint.GetUDPValue(i);
						break;

					default:
						value = null;
						break;
				}
			}
		}
		catch (Exception e)
		{
			// Every exception becomes null, so callers cannot tell a failed read from an empty
			// value.
			value = null;
		}

		return value;
	}

	/// <summary>
	/// Opens the point ForWrite in the caller's transaction, so the change commits or aborts with
	/// it. Returns false for an erased id, a null value, a non-point object, an unknown UDP kind or
	/// any thrown exception, and true once the value is set.
	/// </summary>
	public override bool SetPropertyFromAttribute(IConvertible value, IAfcField fieldDef, Transaction transaction)
	{
		var id = PropertyObjectId;
		if (id.IsErased || value == null)
		{
			return false;
		}

		try
		{
			var dbObject = transaction.GetObject(PropertyObjectId, OpenMode.ForWrite);
			if (!(dbObject is CogoPoint cogoPoint))
			{
				return false;
			}

			switch (_udp)
			{
				case UDPDouble d:
				{
					var factorOrigin = GetUdpScaleFactor(dbObject.Database, d);
					// The conversion throws unless the value converts to a double; the catch below
					// turns that into a false result.
					cogoPoint.SetUDPValue(d, value.ToDouble(null) / factorOrigin);
					return true;
				}

				case UDPString s:
					// The cast throws unless the value really is a string; the catch turns that
					// into false.
					cogoPoint.SetUDPValue(s, (string) value);
					return true;

				case UDPInteger i:
					// Values outside the Int32 range throw OverflowException, which also ends in
					// false.
					cogoPoint.SetUDPValue(i, value.ToInt32(null));
					return true;

				default:
					return false;
			}
		}
		catch (Exception e)
		{
			return false;
		}
	}

	public static bool SupportsUdpProperty(DBObject dbObject)
	{
		// True only when the object's runtime class has the COGO point DXF name.
		return dbObject.GetRXClass().DxfName == "AECC_COGO_POINT";
	}

	/// <summary>
	/// Imperial and Metric always return 100. Area, coordinate, dimension, distance, elevation,
	/// station and volume types derive their factor from the ambient settings, and every other type
	/// returns 1. A null UDP or a missing Civil document also gives 1.
	/// </summary>
	private static double GetUdpScaleFactor(Database database, UDPDouble udp)
	{
		if (udp == null)
		{
			return 1;
		}

		var civilDoc = CivilDocument.GetCivilDocument(database);
		if ((DisposableWrapper) civilDoc == (DisposableWrapper) null)
		{
			return 1;
		}

		// Any drawing unit other than Meters is treated as feet.
		var dumkfc = civilDoc.Settings.DrawingSettings.UnitZoneSettings.DrawingUnits;
		var dumv = UnitsValue.Feet;
		if (dumkfc == DrawingUnitType.Meters)
		{
			dumv = UnitsValue.Meters;
		}

		switch (udp.DataType)
		{
			case AttributeTypeInfoDoubleDataType.Area:
				return GetAreaScaleFactor(civilDoc, dumv);

			case AttributeTypeInfoDoubleDataType.DecimalArea:
				return 1;

			case AttributeTypeInfoDoubleDataType.Coordinate:
				return GetCoordinateScaleFactor(civilDoc, dumv);

			case AttributeTypeInfoDoubleDataType.Dimension:
				return GetDimensionScaleFactor(civilDoc, dumv);

			case AttributeTypeInfoDoubleDataType.Distance:
				return GetDistanceScaleFactor(civilDoc, dumv);

			case AttributeTypeInfoDoubleDataType.Elevation:
				return GetElevationScaleFactor(civilDoc, dumv);

			case AttributeTypeInfoDoubleDataType.Imperial:
				return 100;

			case AttributeTypeInfoDoubleDataType.Metric:
				return 100;

			case AttributeTypeInfoDoubleDataType.Station:
				return GetStationScaleFactor(civilDoc, dumv);

			case AttributeTypeInfoDoubleDataType.Volume:
				return GetVolumeScaleFactor(civilDoc, dumv);

			case AttributeTypeInfoDoubleDataType.GeneralNumeric:
				return 1;

			case AttributeTypeInfoDoubleDataType.DecimalDegrees:
				return 1;

			case AttributeTypeInfoDoubleDataType.Percentage:
				return 1;

			case AttributeTypeInfoDoubleDataType.DegreesDecimalMinutesSecondsPrecision00:
				return 1;

			case AttributeTypeInfoDoubleDataType.DegreesDecimalMinutesSecondsPrecision0:
				return 1;

			case AttributeTypeInfoDoubleDataType.DegreesMinutesSecondsRounded:
				return 1;

			default:
				return 1;
		}
	}

	/// <summary>
	/// Cubes the linear conversion factor. For example, a feet drawing with a cubic meter unit
	/// gives 0.3048³ ≈ 0.0283, and a cubic yard unit gives (1/3)³ = 1/27. Unlisted units return 1
	/// before any cubing.
	/// </summary>
	private static double GetVolumeScaleFactor(CivilDocument civilDoc, UnitsValue drawingUnitsValue)
	{
		var volumeUnitType = civilDoc.Settings.DrawingSettings.AmbientSettings.Volume.Unit.Value;
		var factor = 1.0;

		switch (volumeUnitType)
		{
			// When the drawing unit already matches the volume unit, the factor stays 1.
			case VolumeUnitType.CubicMeter:

				if (drawingUnitsValue != UnitsValue.Meters)
				{
					factor = UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Meters);
				}

				break;
			case VolumeUnitType.CubicFoot:

				if (drawingUnitsValue != UnitsValue.Feet)
				{
					factor = UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Feet);
				}

				break;
			case VolumeUnitType.CubicYard:

				factor = UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Yards);
				break;

			default:
				return 1;
		}

		return factor * factor * factor;
	}

	/// <summary>
	/// Squares the linear conversion factor. For example, a feet drawing with a square yard unit
	/// gives (1/3)² = 1/9. Hectare, acre and unlisted units return 1 unscaled.
	/// </summary>
	private static double GetAreaScaleFactor(CivilDocument civilDoc, UnitsValue drawingUnitsValue)
	{
		var ambient = civilDoc.Settings.DrawingSettings.AmbientSettings;

		var areaUnitType = ambient.Area.Unit.Value;

		var factor = 1.0;

		switch (areaUnitType)
		{
			case AreaUnitType.SquareMeter:

				if (drawingUnitsValue != UnitsValue.Meters)
				{
					factor = UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Meters);
				}

				break;

			case AreaUnitType.SquareFoot:

				if (drawingUnitsValue != UnitsValue.Feet)
				{
					factor = UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Feet);
				}

				break;

			case AreaUnitType.Hectare:
			case AreaUnitType.Acre:
				return 1;

			case AreaUnitType.SquareKilometer:

				factor = UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Kilometers);
				break;

			case AreaUnitType.SquareMile:

				factor = UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Miles);
				break;

			case AreaUnitType.SquareYard:

				factor = UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Yards);
				break;

			default:
				return 1;
		}

		return factor * factor;
	}

	/// <summary>
	/// Converts from drawing units to the ambient linear unit; a meters drawing with a millimeter
	/// unit gives 1000. Unlisted unit types return 1. The distance, elevation, station, coordinate
	/// and dimension helpers below differ only in which ambient setting they pass in.
	/// </summary>
	private static double GetLinearUnitScaleFactor(UnitsValue drawingUnitsValue, LinearUnitType linearUnitType)
	{
		switch (linearUnitType)
		{
			case LinearUnitType.Meter:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Meters);

			case LinearUnitType.Kilometer:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Kilometers);

			case LinearUnitType.Foot:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Feet);

			case LinearUnitType.Inch:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Inches);

			case LinearUnitType.Yard:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Yards);

			case LinearUnitType.Mile:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Miles);

			case LinearUnitType.Millimeter:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Millimeters);

			case LinearUnitType.Centimeter:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Centimeters);

			case LinearUnitType.Decimeter:
				return UnitsConverter.GetConversionFactor(drawingUnitsValue, UnitsValue.Decimeters);

			default:
				return 1;
		}
	}

	private static double GetDistanceScaleFactor(CivilDocument civilDoc, UnitsValue drawingUnitsValue)
	{
		var linearUnitType = civilDoc.Settings.DrawingSettings.AmbientSettings.Distance.Unit.Value;
		return GetLinearUnitScaleFactor(drawingUnitsValue, linearUnitType);
	}

	private static double GetElevationScaleFactor(CivilDocument civilDoc, UnitsValue drawingUnitsValue)
	{
		var linearUnitType = civilDoc.Settings.DrawingSettings.AmbientSettings.Elevation.Unit.Value;
		return GetLinearUnitScaleFactor(drawingUnitsValue, linearUnitType);
	}

	private static double GetStationScaleFactor(CivilDocument civilDoc, UnitsValue drawingUnitsValue)
	{
		var linearUnitType = civilDoc.Settings.DrawingSettings.AmbientSettings.Station.Unit.Value;
		return GetLinearUnitScaleFactor(drawingUnitsValue, linearUnitType);
	}

	private static double GetCoordinateScaleFactor(CivilDocument civilDoc, UnitsValue drawingUnitsValue)
	{
		var linearUnitType = civilDoc.Settings.DrawingSettings.AmbientSettings.Coordinate.Unit.Value;
		return GetLinearUnitScaleFactor(drawingUnitsValue, linearUnitType);
	}

	private static double GetDimensionScaleFactor(CivilDocument civilDoc, UnitsValue drawingUnitsValue)
	{
		var linearUnitType = civilDoc.Settings.DrawingSettings.AmbientSettings.Dimension.Unit.Value;
		return GetLinearUnitScaleFactor(drawingUnitsValue, linearUnitType);
	}
}
