/*
 * Loads portal search results one page at a time into an observable collection meant for binding.
 * Each static factory builds a new PortalSearchOptions from the caller's options, adjusted for its
 * kind of listing. It then calls CreateAsync, which retries construction; each attempt makes a
 * provider, counts the results in the constructor and fills page 0. Next and Previous move
 * CurrentPageIndex and call GetPage, which clears the items and refills them from the provider,
 * with IsSearching set around the fetch. The provider and page size are fixed at construction, so
 * TotalCount and TotalPages do not change afterward.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.CommonData.Internal;
using ArcGISForCad.Portal;

namespace ArcGISForCad.DataPagination
{
    public class AfcPortalItemCollection : ObservableCollection<AfcPortalItem>, IPortalCollection, IPage, IPagination
    {
        /// <summary>
        /// Page size used when a factory is given a null pageSize.
        /// </summary>
        private static readonly int _defaultPageSize = 50;
        private readonly int _pageSize;

        /// <summary>
        /// Null when the constructor receives no provider, as in the no-user group case. TotalCount
        /// and TotalPages then stay 0 and GetPage returns without fetching.
        /// </summary>
        private readonly PortalItemProvider _provider;

        /// <summary>
        ///     count of total model in collection. mainly used when collection model is paginated
        /// </summary>
        public int TotalPages { get; }

        public int TotalCount { get; }

        /// <summary>
        /// Zero-based, and changed only by Next and Previous. Calling GetPage(n) directly leaves it
        /// as it was.
        /// </summary>
        public int CurrentPageIndex { get; private set; }

        /// <summary>
        /// Index of the first item on the current page: index 2 with page size 50 gives 100.
        /// </summary>
        public int CurrentStart => CurrentPageIndex != 0 ? CurrentPageIndex * _pageSize : 0;
        /// <summary>
        /// Adds one page to CurrentStart: index 0 gives 50 and index 2 gives 150.
        /// </summary>
        public int CurrentEnd => CurrentStart != 0 ? CurrentStart + _pageSize : _pageSize;

        /// <summary>
        /// Calls FetchCount synchronously on the provider. For example, 120 results with page size
        /// 50 give TotalPages 3.
        /// </summary>
        private AfcPortalItemCollection(string name, PortalItemProvider provider, int pageSize)
        {
            Name = name;
            _pageSize = pageSize;
            if (provider == null)
            {
                return;
            }

            _provider = provider;
            TotalCount = _provider.FetchCount();
            // A single page is used whenever TotalCount fits within one page of the page size.
            TotalPages = TotalCount <= _pageSize
                ? 1
                : (int) System.Math.Ceiling(
                    System.Convert.ToDouble(TotalCount) / System.Convert.ToDouble(_pageSize));
        }

        /// <summary>
        /// Entry point shared by every factory below; returns null when every attempt fails.
        /// </summary>
        public static async Task<AfcPortalItemCollection> CreateAsync(string name, AfcPortal portal,
            PortalSearchOptions options, int? pageSize)
        {
            return await _createRetryAsync(name, portal, options, pageSize);
        }

        /// <summary>
        /// Exposes the base collection's items through the IPortalCollection interface.
        /// </summary>
        IEnumerable<IPortalItem> IPortalCollection.Items => Items;

        private static async Task<AfcPortalItemCollection> _createRetryAsync(string name, AfcPortal portal,
            PortalSearchOptions options, int? pageSize)
        {
            AfcPortalItemCollection collection = null;
            var tries = -1;
            // With tries starting at -1, the post-increment lets the loop run for tries 0 through
            // 3. That gives up to four attempts, stopping early once one returns a collection.
            while (tries++ != 3 && null == collection)
            {
                // No wait before the first attempt, and one second before each retry.
                if (tries > 0)
                {
                    await Task.Delay(1000);
                }

                collection = await _createAsync(name, portal, options, pageSize);
            }

            return collection;
        }

        /// <summary>
        /// Any failure, including a dropped network, yields null rather than an exception so the
        /// retry loop can try again.
        /// </summary>
        private static async Task<AfcPortalItemCollection> _createAsync(string name, AfcPortal portal,
            PortalSearchOptions options, int? pageSize)
        {
            if (NetworkMonitor.Disconnected())
            {
                return null;
            }

            try
            {
                var provider = await PortalItemProvider.CreatePortalItemProviderAsync(portal, options);
                var collection = new AfcPortalItemCollection(name, provider, pageSize ?? _defaultPageSize);
                // Fills page 0 before returning so callers get a populated collection; an
                // exception here also counts as a failed attempt.
                await collection.GetPage(0);
                return collection;
            }
            catch
            {
                return null;
            }
        }

        public static async Task<AfcPortalItemCollection> CreateAllItems(string name, AfcPortal portal,
            PortalSearchOptions options, int? pageSize = null)
        {
            return await CreateAsync(name, portal, options, pageSize);
        }

        /// <summary>
        /// Searches the first ArcGIS Online portal known to the session, returning null if there is
        /// none. Owner, group type and organization settings are overridden whatever the caller
        /// passed.
        /// </summary>
        public static async Task<AfcPortalItemCollection> CreateEsriMaps(string name,
            PortalSearchOptions options = null, int? pageSize = null)
        {
            //get arcgis.com instance
            var portal = App.AfcSession.PortalManager.Portals.FirstOrDefault(p => p.IsArcGISOnline);
            if (null == portal)
            {
                return null;
            }

            var newOptions = new PortalSearchOptions(options)
            {
                ItemOwner = PortalSearchOptions.PortalItemOwner.Esri,
                GroupType = PortalSearchOptions.PortalItemGroupType.EsriMaps,
                UseMyOrganization = false,
                EsriMaps = true
            };
            return await CreateAsync(name, portal, newOptions, pageSize);
        }

        public static async Task<AfcPortalItemCollection> CreateLivingAtlas(string name, AfcPortal portal,
            PortalSearchOptions options, int? pageSize = null)
        {
            // Makes sure the portal has its Living Atlas group before the search that relies on
            // it.
            if (!portal.IsLivingAtlasGroupIdValid)
            {
                await portal.InitializeLivingAtlasGroupId();
            }

            var newOptions = new PortalSearchOptions(options) {GroupType = PortalSearchOptions.PortalItemGroupType.LivingAtlas};
            return await CreateAsync(name, portal, newOptions, pageSize);
        }

        public static async Task<AfcPortalItemCollection> CreateFavoritesCollection(string name, AfcPortal portal,
            PortalSearchOptions options, int? pageSize = null)
        {
            var newOptions = new PortalSearchOptions(options)
            {
                GroupType = PortalSearchOptions.PortalItemGroupType.MyFavorites
            };
            return await CreateAsync(name, portal, newOptions, pageSize);
        }


        public static async Task<AfcPortalItemCollection> CreateUserGroupCollectionAsync(string name, string groupId,
            AfcPortal portal, PortalSearchOptions options, int? pageSize = null)
        {
            // Without a signed-in user no search is made. The result is an empty collection with
            // no provider and zero pages, not null.
            if (null == portal.User)
            {
                return new AfcPortalItemCollection(name, null, 0);
            }

            var newOptions = new PortalSearchOptions(options) {GroupId = groupId};
            return await CreateAsync(name, portal, newOptions, pageSize);
        }

        public static async Task<AfcPortalItemCollection> CreateMyContentCollection(string name, AfcPortal portal,
            PortalSearchOptions options, int? pageSize = null)
        {
            var newOptions = new PortalSearchOptions(options)
            {
                ItemOwner = PortalSearchOptions.PortalItemOwner.Self
            };

            return await CreateAsync(name, portal, newOptions, pageSize);
        }

        public static async Task<AfcPortalItemCollection> CreateMyOrganizationCollection(string name, AfcPortal portal,
            PortalSearchOptions options, int? pageSize = null)
        {
            var newOptions = new PortalSearchOptions(options) {UseMyOrganization = true};
            return await CreateAsync(name, portal, newOptions, pageSize);
        }

        public string Name { get; }

        /// <summary>
        /// Returns the collection as it stands, without fetching.
        /// </summary>
        public async Task<IPage> GetPage()
        {
            return await Task.FromResult(this);
        }


        /// <summary>
        /// Replaces the items with the requested zero-based page; CurrentPageIndex is not changed
        /// here.
        /// </summary>
        public async Task<IPage> GetPage(int page)
        {
            if (_provider == null)
            {
                return this;
            }

            IsSearching = true;
            ClearItems();
            //fetch
            var start = page == 0 ? 0 : page * _pageSize + 1;
            var end = start == 0 ? _pageSize : start + _pageSize;
            foreach (var item in await _provider.FetchRangeArrayAsync(start, end))
            {
                Add(item);
            }

            IsSearching = false;

            // Bindings on the range values are refreshed after the fetch, since those values
            // derive from CurrentPageIndex.
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(CurrentStart)));
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(CurrentEnd)));

            return this;
        }

        /// <summary>
        ///     Move the current page index to the current page start
        /// </summary>
        /// <returns></returns>
        public Task<IPage> Current()
        {
            return Task.FromResult<IPage>(this);
        }

        /// <summary>
        ///     Move the current page index to the next page start
        /// </summary>
        /// <returns></returns>
        public async Task<IPage> Next()
        {
            // Keeps the index at or below the last zero-based page.
            if (CurrentPageIndex + 1 >= TotalPages)
            {
                return this;
            }

            // The index advances before the fetch, so CurrentStart and CurrentEnd already match
            // the new page when GetPage raises their notices. CurrentPageIndex's own notice
            // follows.
            var page = await GetPage(++CurrentPageIndex);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(CurrentPageIndex)));
            return page;
        }

        /// <summary>
        ///     Move the current page index to the previous page start
        /// </summary>
        /// <returns></returns>
        public async Task<IPage> Previous()
        {
            // Stops at page 0; otherwise it steps back and refetches, as Next does.
            if (CurrentPageIndex - 1 < 0)
            {
                return this;
            }

            var page = await GetPage(--CurrentPageIndex);
            OnPropertyChanged(new PropertyChangedEventArgs(nameof(CurrentPageIndex)));
            return page;
        }

        private bool _isSearching;

        public bool IsSearching
        {
            get => _isSearching;
            set
            {
                // Raises PropertyChanged only on an actual change.
                if (value == _isSearching)
                {
                    return;
                }

                _isSearching = value;
                OnPropertyChanged(new PropertyChangedEventArgs(nameof(IsSearching)));
            }
        }
    }
}
