// Stand-in for the map runtime: portal, its users, groups, folders and items, read over HTTP from the portal's sharing REST API.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.UI;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime.Portal
{
    public enum PortalItemType { Unknown, FeatureService, MapService, ImageService, GeocodingService }

    public enum PortalAccess { Unknown, Private, Shared, Organization, Public }

    public enum PortalUserRole { Unknown, User, Publisher, Administrator }

    public enum PortalLoginType { Unknown, UserNamePassword, Iwa, Pki }

    public enum PortalQuerySortOrder { Ascending, Descending }

    public class PortalInfo
    {
        internal PortalInfo(JObject json)
        {
            PortalName = (string)json["portalName"];
            OrganizationName = (string)json["name"];
            OrganizationId = (string)json["id"];
            LivingAtlasGroupQuery = (string)json["livingAtlasGroupQuery"];
        }

        public string PortalName { get; }
        public string OrganizationName { get; }
        public string OrganizationId { get; }
        public string LivingAtlasGroupQuery { get; }
    }

    public class PortalQueryParameters
    {
        public PortalQueryParameters(string query) { Query = query; }

        public static PortalQueryParameters CreateForItemsInGroup(string groupId) => new PortalQueryParameters($"group:\"{groupId}\"");

        public string Query { get; set; }
        public int StartIndex { get; set; } = 1;
        public int Limit { get; set; } = 10;
        public string SortField { get; set; }
        public PortalQuerySortOrder SortOrder { get; set; }
        public Envelope BoundingBox { get; set; }

        internal Dictionary<string, string> ToForm() => new Dictionary<string, string>
        {
            { "q", Query }, { "start", StartIndex.ToString() }, { "num", Limit.ToString() }, { "sortField", SortField },
            { "sortOrder", SortField == null ? null : SortOrder == PortalQuerySortOrder.Ascending ? "asc" : "desc" },
            { "bbox", BoundingBox == null ? null : FormattableString.Invariant($"{BoundingBox.XMin},{BoundingBox.YMin},{BoundingBox.XMax},{BoundingBox.YMax}") }
        };
    }

    public class PortalQueryResultSet<T>
    {
        internal PortalQueryResultSet(IReadOnlyList<T> results, int total) { Results = results; TotalResultsCount = total; }
        public IReadOnlyList<T> Results { get; }
        public int TotalResultsCount { get; }
    }

    /// <summary>A portal at the URL given; its sharing API is at sharing/rest below it, which is the portal's Uri (as the runtime gives it).</summary>
    public class ArcGISPortal
    {
        private const string DefaultPortal = "https://www.arcgis.com";

        private ArcGISPortal(Uri uri) { Uri = uri.AbsoluteUri.IndexOf("/sharing/rest", StringComparison.OrdinalIgnoreCase) >= 0 ? uri : Rest.Child(uri, "sharing/rest"); }

        public Uri Uri { get; }
        public PortalInfo PortalInfo { get; private set; }
        public PortalUser User { get; private set; }

        public static Task<ArcGISPortal> CreateAsync() => CreateAsync(new Uri(DefaultPortal), CancellationToken.None);

        public static Task<ArcGISPortal> CreateAsync(Uri portalUri) => CreateAsync(portalUri, CancellationToken.None);

        /// <summary>Reads portals/self; it names the user when a known credential signs the request.</summary>
        public static async Task<ArcGISPortal> CreateAsync(Uri portalUri, CancellationToken cancellationToken)
        {
            var portal = new ArcGISPortal(portalUri ?? throw new ArgumentNullException(nameof(portalUri)));
            var self = await Rest.GetAsync(Rest.Child(portal.Uri, "portals/self")).ConfigureAwait(false);
            // Unlike the runtime, this stub checks the token only after portals/self has returned,
            // so cancelling does not cut the request short.
            cancellationToken.ThrowIfCancellationRequested();
            portal.PortalInfo = new PortalInfo(self);
            if (self["user"] is JObject user && user["username"] != null)
                portal.User = await PortalUser.LoadAsync(portal, (string)user["username"]).ConfigureAwait(false);
            return portal;
        }

        /// <summary>IWA when the portal asks for Negotiate or NTLM, a user name and password when it issues tokens.</summary>
        public static async Task<PortalLoginType> GetLoginTypeForUriAsync(Uri uri)
        {
            using var client = new HttpClient(new Http.ArcGISHttpMessageHandler());
            var portal = new ArcGISPortal(uri);
            using var response = await client.GetAsync(Rest.Child(portal.Uri, "info").AbsoluteUri + "?f=json").ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized &&
                response.Headers.WwwAuthenticate.Any(h => h.Scheme == "Negotiate" || h.Scheme == "NTLM"))
                return PortalLoginType.Iwa;
            if (!response.IsSuccessStatusCode) return PortalLoginType.Unknown;
            var info = JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
            return (bool?)info.SelectToken("authInfo.isTokenBasedSecurity") == true ? PortalLoginType.UserNamePassword : PortalLoginType.Unknown;
        }

        public async Task<PortalQueryResultSet<PortalItem>> FindItemsAsync(PortalQueryParameters queryParameters)
        {
            var json = await Rest.PostAsync(Rest.Child(Uri, "search"), queryParameters.ToForm()).ConfigureAwait(false);
            return new PortalQueryResultSet<PortalItem>(json["results"]?.OfType<JObject>().Select(r => new PortalItem(this, r)).ToList() ?? new List<PortalItem>(), (int?)json["total"] ?? 0);
        }

        public async Task<PortalQueryResultSet<PortalGroup>> FindGroupsAsync(PortalQueryParameters queryParameters)
        {
            var json = await Rest.PostAsync(Rest.Child(Uri, "community/groups"), queryParameters.ToForm()).ConfigureAwait(false);
            return new PortalQueryResultSet<PortalGroup>(json["results"]?.OfType<JObject>().Select(r => new PortalGroup(r)).ToList() ?? new List<PortalGroup>(), (int?)json["total"] ?? 0);
        }
    }

    public class PortalGroup
    {
        internal PortalGroup(JObject json) { GroupId = (string)json["id"]; Title = (string)json["title"]; }
        public string GroupId { get; }
        public string Title { get; }
    }

    public class PortalFolder
    {
        internal PortalFolder(JObject json) { FolderId = (string)json["id"]; Title = (string)json["title"]; }
        public string FolderId { get; }
        public string Title { get; }
    }

    public class PortalUserContent
    {
        internal PortalUserContent(IReadOnlyList<PortalItem> items, IReadOnlyList<PortalFolder> folders) { Items = items; Folders = folders; }
        public IReadOnlyList<PortalItem> Items { get; }
        public IReadOnlyList<PortalFolder> Folders { get; }
    }

    public class PortalUser
    {
        private PortalUser(ArcGISPortal portal, JObject json)
        {
            Portal = portal;
            UserName = (string)json["username"];
            FullName = (string)json["fullName"];
            OrganizationId = (string)json["orgId"];
            FavoritesGroupId = (string)json["favGroupId"];
            Role = (string)json["role"] switch
            {
                "org_admin" => PortalUserRole.Administrator,
                "org_publisher" => PortalUserRole.Publisher,
                "org_user" => PortalUserRole.User,
                _ => PortalUserRole.Unknown
            };
            Groups = json["groups"]?.OfType<JObject>().Select(g => new PortalGroup(g)).ToList() ?? new List<PortalGroup>();
            ThumbnailFile = (string)json["thumbnail"];
        }

        internal static async Task<PortalUser> LoadAsync(ArcGISPortal portal, string userName) =>
            new PortalUser(portal, await Rest.GetAsync(Rest.Child(portal.Uri, "community/users/" + Uri.EscapeDataString(userName))).ConfigureAwait(false));

        public ArcGISPortal Portal { get; }
        public string UserName { get; }
        public string FullName { get; }
        public string OrganizationId { get; }
        public string FavoritesGroupId { get; }
        public PortalUserRole Role { get; }
        public IReadOnlyList<PortalGroup> Groups { get; }
        private string ThumbnailFile { get; }

        private Uri UserContentUri(string path = null) =>
            Rest.Child(Portal.Uri, "content/users/" + Uri.EscapeDataString(UserName) + (path == null ? "" : "/" + path));

        /// <summary>The items and folders of the user's root folder.</summary>
        public async Task<PortalUserContent> GetContentAsync()
        {
            var json = await Rest.GetAsync(UserContentUri()).ConfigureAwait(false);
            return new PortalUserContent(json["items"]?.OfType<JObject>().Select(i => new PortalItem(Portal, i)).ToList() ?? new List<PortalItem>(),
                json["folders"]?.OfType<JObject>().Select(f => new PortalFolder(f)).ToList() ?? new List<PortalFolder>());
        }

        public async Task<PortalFolder> CreateFolderAsync(string title)
        {
            var json = await Rest.PostAsync(UserContentUri("createFolder"), new Dictionary<string, string> { { "title", title } }).ConfigureAwait(false);
            return new PortalFolder((JObject)json["folder"]);
        }

        public Task MovePortalItemAsync(PortalItem item, PortalFolder folder) =>
            Rest.PostAsync(UserContentUri("items/" + item.ItemId + "/move"), new Dictionary<string, string> { { "folder", folder?.FolderId ?? "/" } });

        public Task DeletePortalItemAsync(PortalItem item) => Rest.PostAsync(UserContentUri("items/" + item.ItemId + "/delete"), null);

        public Task AddToFavoritesAsync(PortalItem item) =>
            Rest.PostAsync(Rest.Child(Portal.Uri, "content/items/" + item.ItemId + "/share"), new Dictionary<string, string> { { "groups", FavoritesGroupId } });

        public Task RemoveFromFavoritesAsync(PortalItem item) =>
            Rest.PostAsync(Rest.Child(Portal.Uri, "content/items/" + item.ItemId + "/unshare"), new Dictionary<string, string> { { "groups", FavoritesGroupId } });

        public async Task<bool> GetFavoritesStatusAsync(PortalItem item) => !string.IsNullOrEmpty(FavoritesGroupId) &&
            (await Portal.FindItemsAsync(new PortalQueryParameters($"id:{item.ItemId} AND group:\"{FavoritesGroupId}\"")).ConfigureAwait(false)).TotalResultsCount > 0;

        /// <summary>Null when the user has no picture.</summary>
        public async Task<Stream> GetThumbnailDataAsync() => string.IsNullOrEmpty(ThumbnailFile) ? null
            : new MemoryStream(await Rest.GetBytesAsync(Rest.Child(Portal.Uri, "community/users/" + Uri.EscapeDataString(UserName) + "/info/" + ThumbnailFile)).ConfigureAwait(false));
    }

    public abstract class Item
    {
        public string Title { get; protected set; }
    }

    public class PortalItem : Item
    {
        internal PortalItem(ArcGISPortal portal, JObject json)
        {
            Portal = portal;
            ItemId = (string)json["id"];
            Title = (string)json["title"];
            Type = (string)json["type"] switch
            {
                "Feature Service" => PortalItemType.FeatureService,
                "Map Service" => PortalItemType.MapService,
                "Image Service" => PortalItemType.ImageService,
                "Geocoding Service" => PortalItemType.GeocodingService,
                _ => PortalItemType.Unknown
            };
            TypeKeywords = json["typeKeywords"]?.Values<string>().ToList() ?? new List<string>();
            Tags = json["tags"]?.Values<string>().ToList() ?? new List<string>();
            Owner = (string)json["owner"];
            Name = (string)json["name"];
            Snippet = (string)json["snippet"];
            Description = (string)json["description"];
            AccessInformation = (string)json["accessInformation"];
            TermsOfUse = (string)json["licenseInfo"];
            Culture = (string)json["culture"];
            Created = DateTimeOffset.FromUnixTimeMilliseconds((long?)json["created"] ?? 0);
            Modified = DateTimeOffset.FromUnixTimeMilliseconds((long?)json["modified"] ?? 0);
            ViewCount = (int?)json["numViews"] ?? 0;
            AverageRating = (double?)json["avgRating"] ?? 0;
            Access = (string)json["access"] switch
            {
                "private" => PortalAccess.Private,
                "shared" => PortalAccess.Shared,
                "org" => PortalAccess.Organization,
                "public" => PortalAccess.Public,
                _ => PortalAccess.Unknown
            };
            var url = (string)json["url"];
            ServiceUrl = string.IsNullOrEmpty(url) ? null : new Uri(url);
            var thumbnail = (string)json["thumbnail"];
            ThumbnailUri = string.IsNullOrEmpty(thumbnail) ? null : Rest.Child(Url, "info/" + thumbnail);
            if (json["extent"] is JArray extent && extent.Count == 2)
                Extent = new Envelope((double)extent[0][0], (double)extent[0][1], (double)extent[1][0], (double)extent[1][1], SpatialReferences.Wgs84);
        }

        public static async Task<PortalItem> CreateAsync(ArcGISPortal portal, string itemId) =>
            new PortalItem(portal, await Rest.GetAsync(Rest.Child(portal.Uri, "content/items/" + Uri.EscapeDataString(itemId))).ConfigureAwait(false));

        public ArcGISPortal Portal { get; }
        public string ItemId { get; }
        public PortalItemType Type { get; }
        public IList<string> TypeKeywords { get; }
        public IList<string> Tags { get; }
        public string Owner { get; }
        public string Name { get; }
        public string Snippet { get; }
        public string Description { get; }
        public string AccessInformation { get; }
        public string TermsOfUse { get; }
        public string Culture { get; }
        public DateTimeOffset Created { get; }
        public DateTimeOffset Modified { get; }
        public int ViewCount { get; }
        public double AverageRating { get; }
        public PortalAccess Access { get; }
        public Envelope Extent { get; }

        /// <summary>The item's own REST resource.</summary>
        public Uri Url => Rest.Child(Portal.Uri, "content/items/" + ItemId);

        /// <summary>The service that the item stands for.</summary>
        public Uri ServiceUrl { get; }
        public Uri ThumbnailUri { get; }
        private RuntimeImage _thumbnail;
        public RuntimeImage Thumbnail => ThumbnailUri == null ? null : _thumbnail ??= new RuntimeImage(ThumbnailUri);

        /// <summary>Sends the item's title, tags and texts to the owner's update operation.</summary>
        public Task UpdateItemPropertiesAsync() =>
            Rest.PostAsync(Rest.Child(Portal.Uri, "content/users/" + Uri.EscapeDataString(Owner) + "/items/" + ItemId + "/update"),
                new Dictionary<string, string>
                {
                    { "title", Title }, { "tags", string.Join(",", Tags) }, { "snippet", Snippet }, { "description", Description },
                    { "accessInformation", AccessInformation }, { "licenseInfo", TermsOfUse }
                });
    }
}
