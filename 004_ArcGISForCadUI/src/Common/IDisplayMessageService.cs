/*
 * Declares a single operation for showing an informational message string.
 */
namespace ArcGISForCad.UI.Common
{
  internal interface IDisplayMessageService
  {
    void DisplayInformation(string strMessage);
  }
}
