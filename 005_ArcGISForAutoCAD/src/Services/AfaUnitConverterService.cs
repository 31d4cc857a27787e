/*
 * Converts between the app's Units values using AutoCAD's unit converter, for meters, feet and US
 * survey feet. It also maps numeric unit ids to Units through a shared utility.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ArcGISForCad.Common;
using ArcGISForCad.Services;

namespace ArcGISForAutoCAD.Services
{
  public class AfaUnitConverterService : IUnitConverterService
  {
    public static AfaUnitConverterService Instance =>
      new Lazy<AfaUnitConverterService>(LazyThreadSafetyMode.ExecutionAndPublication).Value;

    /// <summary>
    /// Lists exactly the three units that ToAcadUnits maps to AutoCAD values.
    /// </summary>
    public List<Units> SupportedUnits { get; } = new()
    {
      ArcGISForCad.Common.Units.Meters, ArcGISForCad.Common.Units.Feet, ArcGISForCad.Common.Units.UsSurveyFeet
    };


    public double GetConversionFactor(Units from, Units to)
    {
      Autodesk.AutoCAD.DatabaseServices.UnitsValue? uvFrom = ToAcadUnits(from);
      Autodesk.AutoCAD.DatabaseServices.UnitsValue? uvTo = ToAcadUnits(to);
      // If either unit has no AutoCAD mapping, 1.0 is returned, so values pass through unchanged
      // instead of failing.
      if (!uvFrom.HasValue || !uvTo.HasValue) return 1.0;

      // AutoCAD computes the factor from the first unit to the second; for example, feet to meters
      // gives 0.3048.
      double conversion =
        Autodesk.AutoCAD.DatabaseServices.UnitsConverter.GetConversionFactor(uvFrom.Value, uvTo.Value);
      return conversion;
    }

    public Units? FromUnitId(int mapUnitId)
    {
      // The id is treated as a unit WKID, and the nullable result lets callers handle ids that
      // have no matching unit.
      Units? units = UnitsUtility.FromUnitWkid(mapUnitId);
      return units;
    }

    /// <summary>
    /// The default arm returns null for any unit outside the three supported ones, and
    /// GetConversionFactor turns that into a factor of 1.0.
    /// </summary>
    private static Autodesk.AutoCAD.DatabaseServices.UnitsValue? ToAcadUnits(Units units)
    {
      return units switch
      {
        Units.Feet => Autodesk.AutoCAD.DatabaseServices.UnitsValue.Feet,
        Units.UsSurveyFeet => Autodesk.AutoCAD.DatabaseServices.UnitsValue.USSurveyFeet,
        Units.Meters => Autodesk.AutoCAD.DatabaseServices.UnitsValue.Meters,
        _ => null
      };
    }
  }
}
