using System;
using System.Threading.Tasks;

namespace ArcGISForCad.Portal
{
    /// <summary>
    /// What the host does with a portal item the user chose.
    /// </summary>
    public interface IAfcPortalItemService
    {
        Func<AfcPortalItem, Task<bool>> AddItem { get; }
    }

    /// <summary>
    /// An entry shown in the portal browser.
    /// </summary>
    public interface IPortalItem
    {
    }
}
