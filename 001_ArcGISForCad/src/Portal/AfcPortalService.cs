/*
 * Wraps ArcGIS Runtime portal objects for the rest of the application. AfcPortalItemData reads
 * extra REST data for image-service items, and AfcPortalItemService exposes item commands as
 * delegate properties. AfcPortalDto is the name-and-URL pair kept in
 * ApplicationSettings.PortalDtoList, and AfcPortalGroup exposes a runtime group's title and id.
 * AfcPortalUser is the main wrapper: it forwards to the runtime PortalUser for folder, item and
 * favorites operations and re-fetches the user's content on each call. It sends sharing through a
 * UserRequests REST helper built from the portal URI. Favorites and delete calls check the
 * session's network status first and swallow service errors.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ArcGISForCad.App;
using ArcGISForCad.Rest.UsersGroupsItems;
using Esri.ArcGISRuntime.Portal;

namespace ArcGISForCad.Portal
{
    /// <summary>
    /// ProcessingTemplateName stays null until ReadAsync completes, and also for items that are not
    /// image services.
    /// </summary>
    public class AfcPortalItemData
    {
        #region Private Members
        private readonly PortalItem PortalItem;
        #endregion Private Members

        #region Constructor
        public AfcPortalItemData(PortalItem portalItem)
        {
            PortalItem = portalItem;
        }
        #endregion Constructor

        #region Internal Methods
        public async Task ReadAsync()
        {
            // Only ImageService items trigger the REST request; a null result from CreateAsync
            // leaves the name null through the ?. operator.
            if (PortalItem.Type == PortalItemType.ImageService)
            {
                var afcPortalItemData = await Rest.Portal.ImageryLayerPortalItemData.CreateAsync(PortalItem.Url);
                ProcessingTemplateName = afcPortalItemData?.ProcessingTemplateName;
            }
        }
        #endregion Internal Methods

        #region Public Properties
        public string ProcessingTemplateName { get; private set; }
        #endregion Public Properties
    }

    class AfcHomePageItem : IPortalItem
    {
    }

    public class AfcPortalItemService : IAfcPortalItemService
    {
        #region Public Properties

        /// <summary>
        /// Returns the Value of a Lazy&lt;AfcPortalItemService&gt; created with the
        /// ExecutionAndPublication thread-safety mode.
        /// </summary>
        public static AfcPortalItemService Instance => new Lazy<AfcPortalItemService>(System.Threading.LazyThreadSafetyMode.ExecutionAndPublication).Value;

        public Func<AfcPortalItem, Task<bool>> AddItem => async (x) =>
        {
            MessageBox.Show($"AddItem command executed.");
            return await Task.FromResult(false);
        };

        public Action<AfcPortalItem> Navigate => (x) =>
        {
            MessageBox.Show($"Navigate command executed.");
        };

        public Func<AfcPortalItem, AfcPortalUser, Task<bool>> AddToFavorites => async (x, y) =>
        {
            MessageBox.Show($"AddToFavorites command executed.");
            return await Task.FromResult(false);
        };

        public Func<AfcPortalItem, AfcPortalUser, Task<bool>> RemoveFromFavorites => async (x, y) =>
        {
            MessageBox.Show($"RemoveFromFavorites command executed.");
            return await Task.FromResult(false);
        };

        public Func<AfcPortalItem, Task> ImportSchema => (x) =>
        {
            MessageBox.Show($"ImportSchema command executed.");
            return Task.CompletedTask;
        };

        #endregion Public Properties
    }

    /// <summary>
    /// Serialized with Json.NET as part of ApplicationSettings. The constructor parameter names
    /// match the property names, so Json.NET can bind them when it rebuilds the list.
    /// </summary>
    public sealed class AfcPortalDto
    {
        #region Public Properties
        /// <summary>
        /// Portal user given name
        /// </summary>
        public string PortalName { get; set; }

        /// <summary>
        /// Url of the portal responsible for this user
        /// </summary>
        public Uri PortalUrl { get; set; }
        #endregion Public Properties

        #region Public Constructor
        public AfcPortalDto(string name, Uri portalUrl)
        {
            PortalName = name;
            PortalUrl = portalUrl;
        }
        #endregion Public Constructor
    }

    /// <summary>
    /// Title and GroupId read straight through to the runtime group on each access; a null group is
    /// rejected up front.
    /// </summary>
    public class AfcPortalGroup
    {
        #region Public Properties
        public string Title => RuntimePortalGroup.Title;

        public string GroupId => RuntimePortalGroup.GroupId;

        public PortalGroup RuntimePortalGroup { get; }
        #endregion Public Properties

        #region Public Constructor
        public AfcPortalGroup(PortalGroup runtimePortalGroup)
        {
            if (null == runtimePortalGroup)
            {
                throw new ArgumentNullException(nameof(runtimePortalGroup));
            }
            RuntimePortalGroup = runtimePortalGroup;
        }
        #endregion Public Constructor
    }

    public class AfcPortalUser : Common.ValueObject<AfcPortalUser>
    {
        #region Internal Constructor
        internal AfcPortalUser(PortalUser portalUser)
        {
            // Rejecting null here comes before the UserRequests line, which dereferences
            // portalUser.Portal.Uri.
            _portalUser = portalUser ?? throw new ArgumentNullException();
            _requests = new UserRequests(portalUser.Portal.Uri.ToString(), _portalUser);
        }
        #endregion Internal Constructor

        #region Public Properties
        public string FavoritesGroupId => _portalUser.FavoritesGroupId;
        /// <summary>
        /// Rebuilt from the runtime user's groups on every access.
        /// </summary>
        public List<string> AllGroupIds => _portalUser.Groups.Select(g => g.GroupId).ToList();
        public string FullName => _portalUser.FullName;
        public string OrganizationId => _portalUser.OrganizationId;
        public string UserName => _portalUser.UserName;
        /// <summary>
        /// True only for the Administrator and Publisher roles.
        /// </summary>
        public bool CanShareHostedFeatureServices => _portalUser?.Role == PortalUserRole.Administrator || _portalUser?.Role == PortalUserRole.Publisher;
        #endregion Public Properties

        #region Public Methods
        /// <summary>
        /// Loads the user's content on every call. Returns false without moving anything when
        /// either the item id or the folder id is absent from that content, and true once the move
        /// call finishes.
        /// </summary>
        public async Task<bool> MoveItemAsync(string itemId, string folderId)
        {
            var content = await _portalUser.GetContentAsync();
            var item = content.Items.FirstOrDefault(x => x.ItemId == itemId);
            if (null == item)
            {
                return false;
            }

            var folder = content.Folders.FirstOrDefault(x => x.FolderId == folderId);
            if (null == folder)
            {
                return false;
            }

            await _portalUser.MovePortalItemAsync(item, folder);
            return true;
        }

        /// <summary>
        /// Each access builds new wrappers sorted by title.
        /// </summary>
        public IReadOnlyList<AfcPortalGroup> Groups => _portalUser.Groups.Select(g => new AfcPortalGroup(g))
            .OrderBy(i => i.Title).ToList();

        /// <summary>
        /// Keyed by folder title and mapped to folder id; two folders with the same title make
        /// ToDictionary throw an ArgumentException.
        /// </summary>
        public async Task<Dictionary<string, string>> GetUserFoldersAsync()
        {
            var portalUserContent = await GetUserContent().ConfigureAwait(false);
            return portalUserContent.Folders.ToDictionary(folder => folder.Title, folder => folder.FolderId);
        }

        public Dictionary<string, string> GetUserFolders()
        {
            // Blocks the caller until the lookup finishes; GetAwaiter().GetResult() rethrows the
            // original exception rather than an AggregateException.
            return GetUserFoldersAsync().GetAwaiter().GetResult();
        }

        /// <summary>
        /// The key can match a title or an id. For example, "Projects" with no such folder creates
        /// a folder titled "Projects". A null result means that creation failed.
        /// </summary>
        public async Task<KeyValuePair<string, string>?> FindOrCreateFolderAsync(string key)
        {
            var folder = await GetUserFolderAsync(x => x.Title == key || x.FolderId == key);
            if (null != folder)
            {
                return new KeyValuePair<string, string>(folder.Title, folder.FolderId);
            }

            return await CreateFolderAsync(key);
        }

        public async Task<KeyValuePair<string, string>?> CreateFolderAsync(string title)
        {
            try
            {
                // Any exception from the portal maps to a null result.
                var portalFolder = await _portalUser.CreateFolderAsync(title);
                return new KeyValuePair<string, string>(portalFolder.Title, portalFolder.FolderId);
            }
            catch
            {
                return null;
            }
        }

        public async Task AddItemAsFavoriteAsync(AfcPortalItem item)
        {
            // Offline, the call returns at once, and service errors below are swallowed, so
            // callers cannot tell whether the favorite was added.
            if (!AfcSession.CurrentSession.NetworkAvailable)
            {
                return;
            }

            try
            {
                await _portalUser.AddToFavoritesAsync(item.PortalItem);
            }
            catch (Exception)
            {
                
            }
        }

        public async Task<bool> GetIsFavoriteAsync(AfcPortalItem item)
        {
            return await GetIsFavoriteAsync(item.PortalItem);
        }

        /// <summary>
        /// Returns false both offline and on error, so false does not prove the item is not a
        /// favorite.
        /// </summary>
        public async Task<bool> GetIsFavoriteAsync(PortalItem item)
        {
            if (!AfcSession.CurrentSession.NetworkAvailable)
            {
                return false;
            }

            try
            {
                return await _portalUser.GetFavoritesStatusAsync(item);
            }
            catch
            {
                return false;
            }
        }

        public async Task RemoveItemAsFavoriteAsync(AfcPortalItem item)
        {
            if (!AfcSession.CurrentSession.NetworkAvailable)
            {
                return;
            }

            try
            {
               await _portalUser.RemoveFromFavoritesAsync(item.PortalItem);
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// Like the favorites calls, deletion is skipped offline and its failures are not reported.
        /// </summary>
        public async Task DeleteItemAsync(AfcPortalItem item)
        {
            if (!AfcSession.CurrentSession.NetworkAvailable)
            {
                return;
            }

            try
            {
                await _portalUser.DeletePortalItemAsync(item.PortalItem);
            }
            catch (Exception)
            {
                
            }
        }

        /// <summary>
        /// The item is sent by ItemId and the groups by GroupId; the UserRequests result is
        /// returned as is.
        /// </summary>
        public SharedWithResponse ShareItemToGroupAsync(AfcPortalItem item, bool shareWithEveryone, bool shareWithOrganization, List<AfcPortalGroup> portalGroup)
        {
            return _requests.ShareItemAsync(item.ItemId, 
                shareWithEveryone, 
                shareWithOrganization, 
                portalGroup.Select(g => g.GroupId).ToList());
        }

        #endregion Public Methods

        #region Private Methods
        private async Task<PortalUserContent> GetUserContent()
        {
            // ConfigureAwait(false) lets the continuation resume off the calling context, so
            // callers chained on this should not touch UI objects afterwards.
            return await _portalUser.GetContentAsync().ConfigureAwait(false);
        }

        private async Task<PortalFolder> GetUserFolderAsync(Func<PortalFolder, bool> func)
        {
            var portalUserContent = await GetUserContent().ConfigureAwait(false);
            // Returns the first folder matching the predicate, or null when none does.
            return portalUserContent.Folders.FirstOrDefault(func);
        }
        #endregion Private Methods

        #region Protected Methods
        /// <summary>
        /// UserName is the only equality component yielded, so other user fields play no part in
        /// equality.
        /// </summary>
        protected override IEnumerable<object> GetEqualityComponents()
        {
            yield return _portalUser.UserName;
        }
        #endregion Protected Methods

        #region Private Members
        private readonly PortalUser _portalUser;
        private readonly UserRequests _requests;
        #endregion Private Members
    }
}
