using System.Collections.Generic;
using ArcGISForCad.Common;

namespace ArcGISForCad.Services
{
    /// <summary>
    /// Converts between the linear units that the host drawing supports.
    /// </summary>
    public interface IUnitConverterService
    {
        List<Units> SupportedUnits { get; }

        /// <summary>
        /// The factor that turns a value in one unit into the other.
        /// </summary>
        double GetConversionFactor(Units from, Units to);

        /// <summary>
        /// The unit of a linear unit well-known id, or null when it is not known.
        /// </summary>
        Units? FromUnitId(int mapUnitId);
    }
}
