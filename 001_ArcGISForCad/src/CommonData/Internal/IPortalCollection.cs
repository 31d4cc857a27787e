using System.Collections.Generic;
using ArcGISForCad.Portal;

namespace ArcGISForCad.CommonData.Internal
{
    /// <summary>
    /// A named set of portal entries.
    /// </summary>
    public interface IPortalCollection
    {
        IEnumerable<IPortalItem> Items { get; }
    }

    /// <summary>
    /// One page of a paged result.
    /// </summary>
    public interface IPage
    {
    }

    /// <summary>
    /// A result that is fetched page by page.
    /// </summary>
    public interface IPagination
    {
    }
}
