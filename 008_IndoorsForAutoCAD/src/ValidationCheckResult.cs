/*
 * Holds the error entities found by one check and how many features it processed. A new result
 * starts with an empty list and a count of zero.
 */
using System.Collections.Generic;
using IndoorsForAutoCAD.Common;

namespace IndoorsForAutoCAD
{
  public class ValidationCheckResult
  {
    public List<ErrorEntity> ErrorEntities { get; set; }

    public long NumberOfFeaturesProcessed { get; set; }

    public ValidationCheckResult()
    {
      ErrorEntities = new List<ErrorEntity>();
      NumberOfFeaturesProcessed = 0;
    }
  }
}
