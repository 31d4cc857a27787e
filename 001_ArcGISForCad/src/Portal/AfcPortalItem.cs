/*
 * Wraps an ArcGIS Runtime PortalItem with null-tolerant read-only metadata properties, plus UI
 * state flags (Added, IsBeingAdded, FailedToAdd) that raise PropertyChanged only when their value
 * actually changes. Instances come only from the static factories. These first download the item's
 * thumbnail through GetNewImageAsync and, when a user is given, ask that AfcPortalUser whether the
 * item is a favorite. GetNewImageAsync yields null rather than an image when the session is
 * offline, the URI is missing, the response fails or the request throws. As a value object,
 * equality rests on ItemId alone. Get_PortalItemUrl turns the portal's REST URI into the item's
 * web page link.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Media.Imaging;
using Esri.ArcGISRuntime.Http;
using Esri.ArcGISRuntime.Portal;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using System.Linq;
using System.Threading.Tasks;
using System.IO;
using Item = Esri.ArcGISRuntime.Portal.Item;
using PortalItem = Esri.ArcGISRuntime.Portal.PortalItem;
using PortalItemType = Esri.ArcGISRuntime.Portal.PortalItemType;

namespace ArcGISForCad.Portal
{
    public class AfcPortalItem : ValueObject<AfcPortalItem>, IPortalItem, INotifyPropertyChanged
    {
        /// <summary>
        /// Private so that construction goes through the async factories, which resolve the
        /// thumbnail and favorite state first; image may be null when no thumbnail could be
        /// fetched.
        /// </summary>
        private AfcPortalItem(PortalItem portalItem, BitmapSource image, bool isFavorite = false)
        {
            PortalItem = portalItem;
            Image = image;
            IsFavorite = isFavorite;
        }

        #region Interface Implementations
        
        public event PropertyChangedEventHandler PropertyChanged;

        public string AccessInformation
        {
            // Whitespace-only access information is normalised to null, so callers need to test
            // for null only.
            get { return string.IsNullOrWhiteSpace(PortalItem?.AccessInformation) ? null : PortalItem.AccessInformation; }
        }

        public bool Added
        {
            get { return _added; }
            set
            {
                // Returning early on an unchanged value keeps bindings from receiving redundant
                // change notifications.
                if (value == _added) return;
                _added = value;
                OnPropertyChanged(nameof(Added));
            }
        }
        private bool _added = false;

        public DateTimeOffset DateCreated
        {
            get { return PortalItem.Created; }
        }

        public DateTimeOffset DateModified
        {
            get { return PortalItem.Modified; }
        }

        public string Description
        {
            get { return PortalItem?.Description; }
        }

        public BoundingBox Extents
        {
            // The extent passed on may be null when there is no wrapped item or it has no extent.
            get { return new BoundingBox(PortalItem?.Extent); }
        }

        public bool FailedToAdd
        {
            get { return _failedToAdd; }
            set
            {
                if (value == _failedToAdd) return;
                _failedToAdd = value;
                OnPropertyChanged(nameof(FailedToAdd));
            }
        }
        private bool _failedToAdd = false;

        public BitmapSource Image { get; set; }

        public bool IsBeingAdded
        {
            get { return _isBeingAdded; }
            set
            {
                if (value == _isBeingAdded) return;
                _isBeingAdded = value;
                OnPropertyChanged(nameof(IsBeingAdded));
            }
        }
        private bool _isBeingAdded = false;

        public bool IsFavorite { get; }

        public bool IsFeatureService
        {
            get { return PortalItemType == PortalItemType.FeatureService; }
        }

        public bool IsImageService
        {
            get { return PortalItemType == PortalItemType.ImageService; }
        }

        public bool IsMapService
        {
            get { return PortalItemType == PortalItemType.MapService; }
        }

        public bool IsPremiumContent
        {
            // Premium status is read from the item's type keywords, matching the exact keyword
            // "Requires Credits"; subscription-only below uses "Requires Subscription" the same
            // way.
            get { return PortalItem.TypeKeywords.Contains("Requires Credits"); }
        }

        public bool IsSubscriptionOnly
        {
            get { return PortalItem.TypeKeywords.Contains("Requires Subscription"); }
        }

        public string Owner
        {
            get { return PortalItem.Owner; }
        }

        public PortalItem PortalItem { get; }

        public PortalItemType PortalItemType
        {
            get { return PortalItem.Type; }
        }

        public Uri PortalItemUrl
        {
            get { return PortalItem != null ? Get_PortalItemUrl(PortalItem) : null; }
        }

        public string Snippet
        {
            get { return PortalItem?.Snippet; }
        }

        public IList<string> Tags
        {
            get { return PortalItem?.Tags; }
        }

        public string Title
        {
            // Falls back to the DefaultTitle constant "Item" when no PortalItem is wrapped.
            get { return PortalItem != null ? PortalItem.Title : DefaultTitle; }
        }

        public Uri Url
        {
            get { return PortalItem?.Url; }
        }

        #endregion

        #region Other Implementations

        public string ItemId
        {
            get { return PortalItem?.ItemId; }
        }

        public int Views
        {
            get { return PortalItem.ViewCount; }
        }

        private const string DefaultTitle = "Item";
        #endregion


        public static async Task<AfcPortalItem> CreateAsync(PortalItem portalItem, AfcPortalUser portalUser = null)
        {
            Uri thumbnailUri = portalItem.ThumbnailUri;
            bool isFavorite;

            // Authentication is requested for every access level other than Public, so non-public
            // thumbnails go through ArcGISHttpMessageHandler.
            BitmapSource image = await GetNewImageAsync(thumbnailUri, !portalItem.Access.Equals(PortalAccess.Public));
            
            // No favorite lookup is made without a user; the item is then treated as not a
            // favorite.
            isFavorite = portalUser != null ? await portalUser.GetIsFavoriteAsync(portalItem) : false;

            return new AfcPortalItem(portalItem, image, isFavorite);
        }


        /// <summary>
        /// Overload for callers that already know the favorite state, skipping the per-item query
        /// to the user.
        /// </summary>
        public static async Task<AfcPortalItem> CreateAsync(PortalItem portalItem, bool isFavorite)
        {
            Uri thumbnailUri = portalItem.ThumbnailUri;
            BitmapSource image = await GetNewImageAsync(thumbnailUri, !portalItem.Access.Equals(PortalAccess.Public));
            
            return new AfcPortalItem(portalItem, image, isFavorite);
        }

        public static Uri Get_PortalItemUrl(PortalItem item)
        {
            // A null item or a portal without a URI gives null rather than a link.
            if (item?.Portal.Uri == null) return null;

            var url = item.Portal.Uri.Host == "www.arcgis.com" ? string.Empty : item.Portal.Uri.AbsolutePath;
            url = url.ToLower().Replace("/sharing/rest", "");

            return new UriBuilder(item.Portal.Uri)
            {
                Path = url + "/home/item.html",
                Query = "id=" + item.ItemId
            }.Uri;
        }

        /// <summary>
        /// Same link rule as the item overload, built from a raw portal URI and id; a blank id also
        /// yields null.
        /// </summary>
        public static Uri Get_PortalItemUrl(Uri portalUri, string itemId)
        {
            if (portalUri == null) return null;
            if (string.IsNullOrWhiteSpace(itemId)) return null;

            var url = portalUri.Host == "www.arcgis.com" ? string.Empty : portalUri.AbsolutePath;
            url = url.ToLower().Replace("/sharing/rest", "");

            return new UriBuilder(portalUri)
            {
                Path = url + "/home/item.html",
                Query = "id=" + itemId
            }.Uri;
        }

        /// <summary>
        /// Without a user there is nothing to look up, so the answer is false.
        /// </summary>
        public static async Task<bool> GetIsFavoriteForUserAsync(AfcPortalItem portalItem, AfcPortalUser user)
        {
            if (user == null) return false;
            return await user.GetIsFavoriteAsync(portalItem);
        }
        
        #region ValueObject Members

        protected override IEnumerable<object> GetEqualityComponents()
        {
            // Equality uses the item id, so two different items with the same title stay distinct.
            yield return ItemId;
        }
        #endregion ValueObject Members

        #region Event publishers

        /// <summary>
        /// Called when a property changes; publishes change event.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The null-conditional call keeps this harmless when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region Item view model Methods


        /// <summary>
        /// Always requests authentication, whatever the item's access level. Image is an
        /// auto-property, so assigning it here raises no PropertyChanged; the caller gets the new
        /// bitmap, or null, from the return value.
        /// </summary>
        internal async Task<BitmapSource> RefreshImageAsync(int? height, int? width)
        {
            return (Image = await GetNewImageAsync(PortalItem?.ThumbnailUri, height, width, true));
        }

        /// <summary>
        /// No decode size is given, so the thumbnail decodes at its native pixel dimensions.
        /// </summary>
        internal static async Task<BitmapSource> GetNewImageAsync(Uri uri, bool authenticate)
        {
            return await GetNewImageAsync(uri, null, null, authenticate);
        }

        internal static async Task<BitmapSource> GetNewImageAsync(Uri uri, int? height, int? width, bool authenticate)
        {
            // The session's network flag is checked before any request, so offline use returns
            // null at once instead of waiting on a timeout.
            if (!AfcSession.CurrentSession.NetworkAvailable)
            {
                return null;
            }
            if (uri == null)
            {
                return null;
            }

            using (var agHandler = new ArcGISHttpMessageHandler())
            using (var agClient = authenticate ?
                new HttpClient(agHandler) : // composited delegating http handler
                new HttpClient()) // normal http client
            {
                try
                {
                    // Use ArcGISHttpMessageHandler/HttpClient to obtain the image
                    using (var response = await agClient.GetAsync(uri))
                    {
                        if (!response.IsSuccessStatusCode) return null;
                        // Call the content read, rather than reading the 
                        // stream directly, so we can handle any inner exceptions
                        // or wrapped exceptions
                        using (var stream = new MemoryStream())
                        {
                            // Copying into a MemoryStream leaves its position at the end; the Seek
                            // back to 0 is needed, or the decoder would start reading at the end
                            // of the stream.
                            await response.Content.CopyToAsync(stream);
                            stream.Seek(0, SeekOrigin.Begin);

                            var img = new BitmapImage();
                            img.BeginInit();
                            // OnLoad makes EndInit read the whole stream, so the bitmap stays
                            // valid after the using block disposes the MemoryStream.
                            img.CacheOption = BitmapCacheOption.OnLoad;
                            // If only one of width or height is given, WPF scales the other to
                            // keep the aspect ratio.
                            if (width.HasValue)
                            {
                                img.DecodePixelWidth = width.Value;
                            }
                            if (height.HasValue)
                            {
                                img.DecodePixelHeight = height.Value;
                            }
                            img.StreamSource = stream;
                            img.EndInit();
                            // Freezing makes the bitmap immutable, so it can be built on a
                            // background continuation and still be used by UI-thread bindings.
                            img.Freeze();
                            return img;
                        }
                    }
                }
                catch (Exception) { }
            }
            // Reached after a swallowed exception from the request, copy or decode, so every
            // failure path ends in null.
            return null;
        }

        public static async Task<AfcPortalItem> CreateItemAsync(AfcPortal portal, string itemId, AfcPortalUser portalUser = null)
        {
            // A portal that cannot supply a runtime portal ends the call with null before the item
            // is looked up by id.
            var runtimePortal = await portal.GetRuntimePortalAsync();
            if (runtimePortal == null) return null;
            var item = await PortalItem.CreateAsync(runtimePortal, itemId);
            return await CreateAsync(item, portalUser);
        }
        #endregion

        /// <summary>
        /// Add tags to this item
        /// </summary>
        public async Task<bool> AddTagsAsync(List<string> tags)
        {
            // Tags are appended to the item's local list without checking for duplicates, then all
            // properties are pushed to the portal in one update.
            foreach (string t in tags)
            {
                this.PortalItem.Tags.Add(t);
            }

            await this.PortalItem.UpdateItemPropertiesAsync();

            // True means only that the update call returned; any failure surfaces as an exception
            // from UpdateItemPropertiesAsync.
            return true;
        }

    }
}
