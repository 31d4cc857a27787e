using System.Collections.Generic;

namespace ArcGISForCad.Portal.Connection
{
    /// <summary>
    /// Fetches the items of a large result a range at a time.
    /// </summary>
    public interface IItemsProvider<T>
    {
        int FetchCount();
        IList<T> FetchRange(int startIndex, int pageCount);
    }
}
