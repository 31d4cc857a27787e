using ArcGISForCad.App;
using ArcGISForCad.DataPagination;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Security;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForCad.Portal.Connection;

namespace ArcGISForCad.Portal
{
  /// <summary>
  /// Pages portal search results on demand; the total count is stored and updated by every fetch.
  /// </summary>
  internal class PortalItemProvider: IItemsProvider<AfcPortalItem>
  {
    private readonly AfcPortalUser _afcPortalUser;
    private readonly ArcGISPortal _portal;
    private readonly PortalQueryParameters _queryParameters;
    private int _count;

    /// <summary>
    /// The query parameters object is kept and mutated by later fetches, so the caller's instance
    /// ends up holding the last start index and limit.
    /// </summary>
    private PortalItemProvider(ArcGISPortal portal, PortalQueryParameters searchOptions, int count, AfcPortalUser portalUser = null)
    {
      _count = count;
      _portal = portal;
      _queryParameters = searchOptions;
      _queryParameters.StartIndex= 1;
      _queryParameters.Limit = 100;
      _afcPortalUser = portalUser;
    }

    /// <summary>
    /// Returns the total count.
    /// </summary>
    /// <returns>The total count.</returns>
    public int FetchCount()
    {
      // A count of -1 means unknown; fetching a two-item page from index 1 fills _count as a side
      // effect of the search.
      if (_count == -1)
        FetchRange(1, 2);

      Trace.WriteLine("FetchCount");
      return _count;
    }

    /// <summary>
    /// Returns the items in the given range.
    /// </summary>
    /// <param name="startIndex">The index.</param>
    /// <param name="pageCount"></param>
    /// <returns>The items in the given range.</returns>
    public IList<AfcPortalItem> FetchRange(int startIndex, int pageCount)
    {
      // Blocks the caller until the async fetch finishes; running it on the thread pool keeps the
      // await from resuming on the calling thread's context.
      return Task.Run(async()=> await this.FetchRangeAsync(startIndex, pageCount)).Result;
    }

    /// <summary>
    /// Gets the count of the search result
    /// </summary>
    /// <param name="portal">Portal in which the search is taking place</param>
    /// <param name="queryParameters">The query to perform</param>
    /// <returns>Returns the total number of items in the search.</returns>
    public static async Task<int> GetCount(ArcGISPortal portal, PortalQueryParameters queryParameters)
    {
      // Without a network or a portal the count is reported as zero rather than failing.
      if (!AfcSession.CurrentSession.NetworkAvailable)
        return 0;
      if (portal == null)
        return 0;
      
      var searchResult = await portal.FindItemsAsync(queryParameters);
      return searchResult.TotalResultsCount;
    }

    /// <summary>
    /// Fetches a range of items from the index to the local cache. The indexes fetched to the local cache will then be available through the Items property.
    /// </summary>
    /// <param name="startIndex"></param>
    /// <param name="pageCount"></param>
    /// <returns></returns>
    public async Task<IList<AfcPortalItem>> FetchRangeAsync(int startIndex, int pageCount)
    {
      return await FetchRangeArrayAsync(startIndex, pageCount);
    }

    public async Task<AfcPortalItem[]> FetchRangeArrayAsync(int startIndex, int pageCount)
    {
      // With no network, an empty page is returned and _count keeps its previous value.
      if (!AfcSession.CurrentSession.NetworkAvailable)
        return new AfcPortalItem[0];
      _queryParameters.StartIndex = startIndex;
      _queryParameters.Limit = pageCount;

      var searchResultInfo = await _portal.FindItemsAsync(_queryParameters);
      // Every fetch refreshes the total, so the count follows changes on the portal between pages.
      _count = searchResultInfo.TotalResultsCount;
      //if you are not logged into an Esri portal, add PortalItems directly to collection without checking favorites
      if (_afcPortalUser == null)
        return await Task.WhenAll(searchResultInfo.Results.Select(item =>
        {
          return AfcPortalItem.CreateAsync(item, false);
            }));

      //other wise create list of portal items that match the fetched portal items
      //and set flag that indicates whether the items are in the users favorites
      {
        // Only the first page of the favorites group is read, so favorites beyond that page are
        // not flagged.
        PortalQueryParameters q = PortalQueryParameters.CreateForItemsInGroup(_afcPortalUser.FavoritesGroupId);
        var resultSet = await _portal.FindItemsAsync(q);
        var favorites = resultSet.Results.Select(f => f.ItemId).ToHashSet();

        return await Task.WhenAll(searchResultInfo.Results.Select(item =>
        {
          return AfcPortalItem.CreateAsync(item, favorites.Contains(item.ItemId));
        }));
      }
    }
    
    /// <summary>
    /// Provides an items provider for use with portal items
    /// </summary>
    /// <param name="portal">The portal to search</param>
    /// <param name="options">Options with which to search the portal</param>
    /// <returns>An item providor object</returns>
    internal static async Task<PortalItemProvider> CreatePortalItemProviderAsync(AfcPortal portal, PortalSearchOptions options)
    {
      // Returns null when offline or when no runtime portal is available; callers must check for
      // it.
      if (!AfcSession.CurrentSession.NetworkAvailable)
        return null;

      PortalQueryParameters queryParameters = options.ToPortalQueryParameters();

      var gisPortal = await portal.GetRuntimePortalAsync();
      if (gisPortal == null)
        return null;
      
      var count = await GetCount(gisPortal, queryParameters);
      var itemProvider = new PortalItemProvider(gisPortal, queryParameters, count, portal.User);
      return itemProvider;
    }
  }
}
