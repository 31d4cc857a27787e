/*
 * Declares one asynchronous operation that adds a portal and reports a boolean result.
 */
using System.Threading.Tasks;


namespace ArcGISForCad.UI.PortalBrowsing.Utilities
{
  internal interface IAddPortalHandler
  {
    Task<bool> AddPortalAsync();
  }
}
