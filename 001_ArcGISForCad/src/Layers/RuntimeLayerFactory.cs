/*
 * Turns an ArcGIS URL or portal item into loaded ArcGIS Runtime layers, and checks whether such a
 * source can be added. A URL is first checked for a network connection and for being a well-formed
 * absolute URI. If it contains one of the two portal markers, it is resolved into a PortalItem and
 * classified by the item's type. Otherwise it is classified by its server segment, and a MapServer
 * URL needs an extra JSON request. The TryCreateLayer helpers then load the layer, and it is
 * filtered: tiles-only map services and unsupported geometry types are dropped. Failures become
 * null or empty results, and the static ExceptionMessage holds the last captured error.
 */
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Portal;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Rest.FeatureServer;
using Esri.ArcGISRuntime;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Http;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Rasters;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;

namespace ArcGISForCad.Layers
{
    /// <summary>
    /// Shared code for creating runtime LAYERS/DATA from external data sources (portal item, url, or potentially traditional file).
    /// </summary>
    /// <version>2.5.0 XC6</version>
    /// <history>
    /// Tag, XC? Description
    /// XC6 Break out RuntimeLayers common code from AddDataByUrl.
    /// </history>
    internal static class RuntimeLayerFactory
    {
        /// <summary>
        /// Marker of the REST form of an item URL; CreatePortalItemAsync takes the portal address
        /// from before it and the item id from the segment after it.
        /// </summary>
        internal const string PortalItemTagString1 = @"/sharing/rest/content/items/";
        /// <summary>
        /// Marker of the item page form; here the item id comes from the "id" query parameter
        /// instead of a path segment.
        /// </summary>
        internal const string PortalItemTagString2 = @"item.html?id=";

        /// <summary>
        /// For Enterprise, the url must match this pattern
        /// </summary>
        internal const string Pattern = @"https?://.*/(?<service>.+)/(?<server>MapServer|ImageServer|FeatureServer|SceneServer)/?(?<index>\w*)";

        /// <summary>
        /// Place to lodge exception messages from TryXXX calls so they can be retrieved and shown/reported as needed.
        /// </summary>
        public static string ExceptionMessage { get; private set; }

        /// <summary>
        /// Create portal item from string url
        /// <exception cref="UriFormatException"/>
        /// </summary> 
        public static async Task<PortalItem> CreatePortalItemAsync(string uri)
        {
            // Offline input, an unrecognised URL form or an empty portal part all return null
            // rather than throwing; only building the portal Uri can raise the documented
            // UriFormatException.
            if (NetworkMonitor.Disconnected())
                return null;

            string portalUrlString = null;
            string itemId = null;
            if (uri.Contains(PortalItemTagString1))
            {
                // The match ignores case, and the greedy portalurl group runs up to the last
                // occurrence of the items path. For
                // "<portal>/sharing/rest/content/items/<id>/data", portalurl is "<portal>" and
                // itemid is "<id>", because the id group stops at the next slash.
                Match match = Regex.Match(uri, "(?<portalurl>https?.*)/sharing/rest/content/items/(?<itemid>[^/]+)", RegexOptions.IgnoreCase);
                if (match.Success)
                {
                    portalUrlString = match.Groups["portalurl"].Value;
                    itemId = match.Groups["itemid"].Value;
                }
            }
            else if (uri.Contains(PortalItemTagString2))
            {
                // The query string is taken from after the first '?'. The portal part is
                // everything before the item page marker, found without regard to case.
                int index = uri.IndexOf('?');
                portalUrlString = uri.Substring(0, uri.IndexOf(PortalItemTagString2, StringComparison.InvariantCultureIgnoreCase));
                // NAC-83, need to re-add /sharing/rest if needed.
                portalUrlString = PortalManager.CorrectPortalUrl(portalUrlString);

                // The parsed "id" value can still carry a trailing fragment. For example, "abc#3"
                // is cut at the '#' below, leaving "abc".
                NameValueCollection query = HttpUtility.ParseQueryString(uri.Substring(index + 1));
                itemId = query["id"];
                // NAC-126, ArcGIS Online URLs can have layer indexes appended (ArcGIS Runtime does not accept them)
                if (itemId.Contains('#'))
                {
                    int pos = itemId.IndexOf('#');
                    itemId = itemId.Substring(0, pos);
                }
            }
            else
            {
                return null;
            }

            if (string.IsNullOrWhiteSpace(portalUrlString))
            {
                return null;
            }

            // The runtime portal comes from the session's PortalManager with no cancellation; a
            // null portal ends the attempt.
            ArcGISPortal portal = await AfcSession.PortalManager.GetRuntimePortalAsync(new Uri(portalUrlString), System.Threading.CancellationToken.None);
            if (portal == null)
                return null;

            try
            {
                // Any failure to build the item, such as an unknown id or no access, becomes null
                // here, and ExceptionMessage is not set.
                return await PortalItem.CreateAsync(portal, itemId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Validate runtime layers from url for Traditional, Enterprise, and Online layers
        /// </summary> 
        public static async Task<RuntimeLayerValidationInfo> ValidateRuntimeLayer(string itemUrl)
        {
            // Checks run in this order: network, URL shape, the portal item route, service type,
            // and then actually loading raster and map image layers. The result object is always
            // non-null, and a failure is described by ErrorMessage.
            if (NetworkMonitor.Disconnected())
                return new RuntimeLayerValidationInfo(itemUrl, false)
                {
                    ErrorMessage = Strings.Command_RequiresNetworkConnection,
                };

            if (string.IsNullOrWhiteSpace(itemUrl) || (!TestUrl(itemUrl)))
            {
                return new RuntimeLayerValidationInfo(itemUrl, false)
                {
                    ErrorMessage = Strings.Error_InvalidUrl
                };
            }

            // Portal URLs are handed to the PortalItem overload, so their results carry the item's
            // Url, not the text passed in.
            if (IsPortalItem(itemUrl))
            {
                PortalItem portalItem = await CreatePortalItemAsync(itemUrl);
                if (portalItem == null)
                {
                    return new RuntimeLayerValidationInfo(itemUrl, false)
                    {
                        ErrorMessage = Strings.Error_PortalItem_UnableToCreate,
                        IsPortalItem = true
                    };
                }
                else
                {
                    return await ValidateRuntimeLayer(portalItem);
                }
            }

            // For a MapServer URL this makes a network request to tell a map service from one of
            // its feature layers.
            AfcLayerTypeEnum serviceLayerType = await SuggestServiceLayerType(itemUrl);
            if (serviceLayerType.Equals(AfcLayerTypeEnum.Unknown))
            {
                return new RuntimeLayerValidationInfo(itemUrl, false)
                {
                    ErrorMessage = Strings.AddData_NotASupportedService,
                    IsPortalItem = false
                };
            }

            // We'll have to actually create the layer unfortunately.
            bool supportedServiceLayer = true;
            // At most one of these two branches applies. A WebFeatureLayer keeps
            // supportedServiceLayer true, so feature services count as valid from their type
            // alone, without loading a layer.
            if (serviceLayerType.Equals(AfcLayerTypeEnum.RasterService))
                supportedServiceLayer = IsSupportedServiceLayer(await TryCreateLayer_Raster(itemUrl));
            if (serviceLayerType.Equals(AfcLayerTypeEnum.MapImage))
                supportedServiceLayer = IsSupportedServiceLayer(await TryCreateLayer_MapImage(itemUrl));
            if (!supportedServiceLayer)
            {
                return new RuntimeLayerValidationInfo(itemUrl, false)
                {
                    ErrorMessage = Strings.AddDataByUrl_UnableToAddDataByUrl,
                    IsPortalItem = false
                };
            }

            return new RuntimeLayerValidationInfo(itemUrl, true)
            {
                IsPortalItem = false,
                LayerType = serviceLayerType,
            };
        }

        /// <summary>
        /// Create collection of layers to be added by various means (ItemSelector, FromUrl, etc).
        /// </summary> 
        internal static async Task<IEnumerable<Layer>> CreateRuntimeLayers(string itemUrl)
        {
            // Service URLs always end in an empty sequence on failure. Portal URLs return whatever
            // the PortalItem overload returns, and that can be null.
            if (NetworkMonitor.Disconnected() || String.IsNullOrWhiteSpace(itemUrl))
                return Enumerable.Empty<Layer>();

            if (!TestUrl(itemUrl))
                return Enumerable.Empty<Layer>();

            // For portal URLs the classification already builds a PortalItem, so such a URL is
            // resolved into an item twice: once here to classify it, and again below to create its
            // layers.
            AfcLayerTypeEnum suggestedLayerType = await SuggestLayerType(itemUrl);
            if (suggestedLayerType.Equals(AfcLayerTypeEnum.Unknown))
                return Enumerable.Empty<Layer>();

            // Cleared only after the early checks, so a message read after this call comes from
            // the layer attempts made here or in the portal item overload.
            ExceptionMessage = string.Empty;
            if (IsPortalItem(itemUrl))
            {
                PortalItem item = await CreatePortalItemAsync(itemUrl);
                if (item == null)
                    return Enumerable.Empty<Layer>();

                return await CreateRuntimeLayers(item);
            }

            try
            {
                if (suggestedLayerType.Equals(AfcLayerTypeEnum.RasterService))
                {
                    RasterLayer layer = await TryCreateLayer_Raster(itemUrl);
                    // A raster layer counts as supported whenever it is non-null, so this test
                    // only rejects a failed load.
                    if (!IsSupportedServiceLayer(layer))
                        return Enumerable.Empty<Layer>();
                    else
                        return new List<Layer>
                        {
                            layer
                        };
                }

                if (suggestedLayerType.Equals(AfcLayerTypeEnum.MapImage))
                {
                    ArcGISMapImageLayer mapImageLayer = await TryCreateLayer_MapImage(itemUrl);
                    // Rejects a map image layer that failed to load, lacks capabilities or serves
                    // only tiles.
                    if (!IsSupportedServiceLayer(mapImageLayer))
                        return Enumerable.Empty<Layer>();
                    else
                        return new List<Layer>
                        {
                            mapImageLayer
                        };
                }

                if (suggestedLayerType.Equals(AfcLayerTypeEnum.WebFeatureLayer))
                {
                    // Yields the URL itself when it already ends in a layer number; otherwise it
                    // asks the service for the URLs of its layers.
                    List<Uri> urls = await FeatureServiceUrls(new Uri(itemUrl));
                    if (urls == null)
                        return Enumerable.Empty<Layer>();

                    List<Layer> flList = new List<Layer>();
                    // Each sublayer is loaded on its own, and failed or unsupported ones are
                    // skipped, so the list can be shorter than urls or empty.
                    foreach (var u in urls)
                    {
                        FeatureLayer layer = await TryCreateLayer_FeatureService(u.ToString());
                        if (layer != null)
                            flList.Add(layer);
                    }
                    
                    // Credentials are refreshed once after all the sublayers have loaded.
                    await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);
                    return flList;
                }
            }
            catch (Exception)
            {
                // Exceptions thrown outside the TryCreateLayer helpers end here without setting
                // ExceptionMessage.
                return Enumerable.Empty<Layer>();
            }

            return Enumerable.Empty<Layer>(); // should never get to this.
        }

        /// <summary>
        /// Create collection of layers to be added by various means (ItemSelector, FromUrl, etc).
        /// </summary> 
        internal static async Task<List<Layer>> CreateRuntimeLayers(Esri.ArcGISRuntime.Portal.PortalItem item)
        {
            // Returns null for a null item, when offline, on failure or for an unhandled type.
            // When the feature layer ids can't be read, it returns an empty list instead.
            if (item == null)
                return null;

            if (NetworkMonitor.Disconnected())
                return null;

            ExceptionMessage = string.Empty;
            // Classifies by item.Type alone, with no network request.
            AfcLayerTypeEnum layerType = SuggestLayerType(item);

            try
            {
                if (layerType.Equals(AfcLayerTypeEnum.RasterService))
                {
                    RasterLayer layer = await TryCreateLayer_Raster(item);
                    if (!IsSupportedServiceLayer(layer))
                        return null;
                    else
                        return new List<Layer>
                        {
                            layer
                        };
                }

                if (layerType.Equals(AfcLayerTypeEnum.MapImage))
                {
                    ArcGISMapImageLayer mapImgLayer = await TryCreateLayer_MapImage(item);
                    if (!IsSupportedServiceLayer(mapImgLayer))
                        return null;
                    else
                        return new List<Layer>
                        {
                            mapImgLayer
                        };
                }

                if (layerType.Equals(AfcLayerTypeEnum.WebFeatureLayer))
                {
                    // When ServiceUrl ends in a digit, the list is just that trailing number.
                    // Otherwise the ids are fetched from the service, and null means they couldn't
                    // be read.
                    List<int> ids = await FeatureServiceLayerIds(item);

                    List<Layer> layerList = new List<Layer>();
                    if (ids == null)
                        return layerList;

                    if (ids.Count == 1)
                    {
                        // Use url-based layer to help defeat an exception.
                        // Defect 25H3B3JOGF4VFLNKQTMLZRKI2GZ3E9
                        string serviceUrlString = item.ServiceUrl?.ToString();
                        // A single id that is also the ending of ServiceUrl means the URL already
                        // names that layer. For example, ServiceUrl ".../FeatureServer/3" gives
                        // ids [3], and the layer is built from that URL instead of from item plus
                        // id.
                        if (UseServiceId(serviceUrlString, ids[0]))
                        {
                            FeatureLayer featureLayer = await TryCreateLayer_FeatureService(serviceUrlString);
                            // This route returns null on failure, not the empty layerList.
                            return featureLayer != null ? new List<Layer>() { featureLayer } : null;
                        }
                    }

                    // Each layer id of the service is loaded against the item, and layers that
                    // fail or have an unsupported geometry are left out.
                    foreach (int id in ids)
                    {
                        FeatureLayer layer = await TryCreateLayer_FeatureService(item, id);
                        if (layer != null)
                            layerList.Add(layer);
                    }

                    return layerList;
                }

                // Keep this line in sync with MainViewModel.IsSupportedLayer
                ExceptionMessage = Strings.Error_PortalItem_UnableToCreate;
                // Reached for types this method has no branch for. Unknown gets the more specific
                // unsupported-type message; anything else keeps the generic one set just above.
                if (layerType.Equals(AfcLayerTypeEnum.Unknown))
                    ExceptionMessage = Strings.Error_PortalItem_UnsupportedType;

                return null;
            }
            catch (Exception)
            {
                // Failures outside the helpers give null, and ExceptionMessage keeps whatever was
                // last written.
                return null;
            }
        }
        
        internal static bool IsPortalItem(string itemUrl)
        {
            // A plain substring test that is case-sensitive: either marker anywhere in the text
            // makes it a portal URL.
            return (itemUrl.Contains(PortalItemTagString1) || itemUrl.Contains(PortalItemTagString2));
        }
        
        /// <summary>
        /// Reads the service JSON through the Runtime's HTTP handler, appending "?f=json". A "type"
        /// of "Feature Layer" (for example from ".../MapServer/2") gives WebFeatureLayer, and a
        /// missing "type" (the service root) gives MapImage. ArcGISWebException gives Unknown,
        /// while any other error falls back to MapImage.
        /// </summary>
        private static async Task<AfcLayerTypeEnum> ConfirmMapLayerType(string url)
        {
            using (ArcGISHttpMessageHandler agHandler = new ArcGISHttpMessageHandler())
            using (HttpClient agClient = new HttpClient(agHandler))
            {
                try
                {
                    var response = await agClient.GetStringAsync(url + "?f=json");
                    var jobj = JObject.Parse(response);

                    var type = jobj?.GetValue("type");
                    if (type == null)
                        return AfcLayerTypeEnum.MapImage;

                    return type.ToString().Equals("Feature Layer", StringComparison.InvariantCultureIgnoreCase) ? AfcLayerTypeEnum.WebFeatureLayer : AfcLayerTypeEnum.MapImage;
                }
                catch (ArcGISWebException)
                {
                    return AfcLayerTypeEnum.Unknown;
                }
                catch
                {
                    return AfcLayerTypeEnum.MapImage;
                }
            }
        }

        /// <summary>
        /// True when the last character is an ASCII digit 0 to 9, and false for an empty string. A
        /// null value throws, and the callers' catch blocks turn that into a null result.
        /// </summary>
        private static bool EndsWithDigit(string value)
        {
            List<string> intChars = new List<string>() { "0", "1", "2", "3", "4", "5", "6", "7", "8", "9" };
            return intChars.Any(x => value.EndsWith(x, StringComparison.Ordinal));
        }

        /// <summary>
        /// A URL ending in a digit is read as a single layer URL, so its last path segment is
        /// parsed: ".../FeatureServer/4" gives [4]. Other URLs ask the FeatureServer helper for all
        /// ids. Any exception, including a null ServiceUrl, gives null.
        /// </summary>
        private static async Task<List<int>> FeatureServiceLayerIds(PortalItem item)
        {
            if (item == null)
                return null;

            try
            {
                // An older operation
                if (EndsWithDigit(item.ServiceUrl?.ToString()))
                {
                    System.Uri u = item.ServiceUrl;
                    if (int.TryParse(u?.Segments.Last(), out int val))
                        return new List<int>()
                        {
                            val
                        };
                    else
                        return null;
                }

                // new code
                return await ArcGISForCad.Rest.FeatureServer.FeatureServer.ServiceLayerIds(item.ServiceUrl);
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// The URL counterpart of FeatureServiceLayerIds: a URL ending in a digit is returned as
        /// the only entry, and otherwise the service's layer URLs are requested. Errors give null.
        /// </summary>
        private static async Task<List<Uri>> FeatureServiceUrls(Uri serviceUrl)
        {
            if (serviceUrl == null)
                return null;

            try
            {
                // Older operation return just the service url.
                if (EndsWithDigit(serviceUrl.ToString()))
                    return new List<Uri>
                    {
                        serviceUrl
                    };
                    
                return await FeatureServer.GetServiceLayerUrlsAsync(serviceUrl);
            }
            catch
            {
                return null;
            }
        }
        
        private static bool IsSupportedGeometryType(GeometryType geomType)
        {
            // Only point, polygon and polyline tables are accepted; any other geometry type makes
            // the feature layer helpers return null.
            return geomType == GeometryType.Point || geomType == GeometryType.Polygon || geomType == GeometryType.Polyline;
        }
        
        /// <summary>
        /// Accepts a map service only if its capabilities are present and it is not tiles-only. A
        /// null info or null capabilities gives false, and an exception is recorded in
        /// ExceptionMessage.
        /// </summary>
        private static bool IsSupportedServiceLayer(ArcGISMapServiceInfo serviceInfo)
        {
            try
            {
                if (serviceInfo?.Capabilities == null)
                    return false;

                return !serviceInfo.Capabilities.SupportsTilesOnly;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                return false;
            }
        }
        
        /// <summary>
        /// Raster layers always pass. Tiled and map image layers are judged by their ServiceInfo,
        /// and every other layer type, including FeatureLayer, gives false, so this check is never
        /// applied to feature layers.
        /// </summary>
        private static bool IsSupportedServiceLayer(Layer layer)
        {
            if (layer == null)
                return false;

            if (layer is RasterLayer)
                return true;

            if (layer is ArcGISTiledLayer tiledLayer)
                return IsSupportedServiceLayer(tiledLayer.ServiceInfo);

            if (layer is ArcGISMapImageLayer imageLayer)
                return IsSupportedServiceLayer(imageLayer.ServiceInfo);

            return false;
        }
        
        private static AfcLayerTypeEnum SuggestLayerType(PortalItem item)
        {
            if (item == null)
                return AfcLayerTypeEnum.Unknown;

            // PortalItemType values other than these three map to Unknown, and callers treat
            // Unknown as unsupported.
            switch (item.Type)
            {
                // See: https://developers.arcgis.com/net/latest/api-reference/reference/Esri.ArcGISRuntime/Esri.ArcGISRuntime.Portal/PortalItemType.htm
                case PortalItemType.ImageService:
                    return AfcLayerTypeEnum.RasterService;
                case PortalItemType.MapService:
                    return AfcLayerTypeEnum.MapImage;
                case PortalItemType.FeatureService:
                    return AfcLayerTypeEnum.WebFeatureLayer;
                default:
                    return AfcLayerTypeEnum.Unknown;
            }
        }
        
        // We have to check the item type and verify we have a supported service.
        // we do this here because I don't have a way to store what we actually have to do for debugging.
        private static async Task<AfcLayerTypeEnum> SuggestLayerType(string url)
        {
            try
            {
                if (!IsPortalItem(url))
                    return await SuggestServiceLayerType(url);

                // P2399_7490Bxzx Don't know how to check PortalItemType except by creating a portal item with url
                //   Prepare for us to strengthen our AfcLayerTypeEnum checks to just opening runtime layers and seeing if it will work.
                return SuggestLayerType(await CreatePortalItemAsync(url));
            }
            catch (Exception)
            {
                return AfcLayerTypeEnum.Unknown;
            }
        }
        
        /// <summary>
        /// This is no good for ascertaining AfcLayerTypeEnum.MapImage or Feature layer
        ///    Best we can do us call the url and parse the json.
        /// </summary> 
        private static async Task<AfcLayerTypeEnum> SuggestServiceLayerType(string enterpriseUrl)
        {
            try
            {
                Match match = Regex.Match(enterpriseUrl, Pattern, RegexOptions.IgnoreCase);
                if (!match.Success)
                    return AfcLayerTypeEnum.Unknown;

                string server = match.Groups["server"].Value;

                if (string.Compare("ImageServer", server, StringComparison.OrdinalIgnoreCase) == 0)
                    return AfcLayerTypeEnum.RasterService;
                if (string.Compare("MapServer", server, StringComparison.OrdinalIgnoreCase) == 0)
                    return await ConfirmMapLayerType(enterpriseUrl);
                if (string.Compare("FeatureServer", server, StringComparison.OrdinalIgnoreCase) == 0)
                    return AfcLayerTypeEnum.WebFeatureLayer;
            }
            catch (Exception)
            {
            }
            return AfcLayerTypeEnum.Unknown;
        }

        private static bool TestUrl(string itemUrl)
        {
            // Requires an absolute, well-formed URI, so relative paths and text with unescaped
            // spaces are rejected before any network use.
            return Uri.IsWellFormedUriString(itemUrl, UriKind.Absolute);
        }

        /// <summary>
        /// Try to create a feature layer from url.
        /// </summary> 
        internal static async Task<FeatureLayer> TryCreateLayer_FeatureService(string itemUrl)
        {
            try
            {
                FeatureLayer layer = new FeatureLayer(new Uri(itemUrl));
                await layer.LoadAsync();

                // P2399_749GBXZX The service may ask for auth info to get the json from url
                //   as you can see the Feature service loading is actually after the json is retrieved
                await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);

                return layer.FeatureTable != null && IsSupportedGeometryType(layer.FeatureTable.GeometryType)
                    ? layer : null;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// An ordinal comparison of the URL's ending against the decimal text of the id, for
        /// example "…/FeatureServer/3" against 3.
        /// </summary>
        private static bool UseServiceId(string serviceUrlString, int layerId)
        {
            if (string.IsNullOrWhiteSpace(serviceUrlString))
                return false;

            string layerIdString = layerId.ToString();
            return serviceUrlString.EndsWith(layerIdString, StringComparison.Ordinal);
        }

        /// <summary>
        /// Try to create a feature layer from portal item.
        /// </summary> 
        private static async Task<FeatureLayer> TryCreateLayer_FeatureService(PortalItem item, int layerId)
        {
            try
            {         
                FeatureLayer layer = new FeatureLayer(item, layerId);
                await layer.LoadAsync();
                if (layer.LoadStatus != LoadStatus.Loaded || layer.FeatureTable == null)
                    return null;

                return IsSupportedGeometryType(layer.FeatureTable.GeometryType) ? layer : null;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                return null;
            }
        }
        
        /// <summary>
        /// Try to create a map image layer from url.
        /// </summary> 
        private static async Task<ArcGISMapImageLayer> TryCreateLayer_MapImage(string itemUrl)
        {
            try
            {
                ArcGISMapImageLayer layer = new ArcGISMapImageLayer(new Uri(itemUrl));
                await layer.LoadAsync();

                // P2399_749GBXZX Online service when enterprise app is already signed in.
                await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);
                return layer;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                return null;
            }
        }
        
        /// <summary>
        /// Try to create a map image layer from portal item.
        /// </summary> 
        private static async Task<ArcGISMapImageLayer> TryCreateLayer_MapImage(PortalItem item)
        {
            try
            {
                ArcGISMapImageLayer layer = new ArcGISMapImageLayer(item);
                await layer.LoadAsync();

                await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);
                return layer.LoadStatus == LoadStatus.Loaded ? layer : null;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                return null;
            }
        }
        
        /// <summary>
        /// Try to create a raster layer from url.
        /// </summary> 
        private static async Task<RasterLayer> TryCreateLayer_Raster(string itemUrl)
        {
            try
            {
                ImageServiceRaster imageServiceRaster = new ImageServiceRaster(new Uri(itemUrl));

                await imageServiceRaster.LoadAsync();

                await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);
                
                // A raster that did not load gives null, so no layer is built around it; the layer
                // is loaded as for a portal item, which gives it the service's name.
                if (imageServiceRaster.LoadStatus != LoadStatus.Loaded)
                    return null;

                RasterLayer layer = new RasterLayer(imageServiceRaster);
                await layer.LoadAsync();
                return layer.LoadStatus == LoadStatus.Loaded ? layer : null;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                return null;
            }
        }
        
        /// <summary>
        /// Try to create a raster layer from portal item.
        /// </summary> 
        private static async Task<RasterLayer> TryCreateLayer_Raster(PortalItem item)
        {
            // A ServiceUrl is required because the raster is opened from that URL, not from the
            // item.
            if (item?.ServiceUrl == null)
                return null;
                
            try
            {
                ImageServiceRaster imgSvc = new ImageServiceRaster(item.ServiceUrl);
                await imgSvc.LoadAsync();

                if (imgSvc.LoadStatus != LoadStatus.Loaded)
                    return null;

                // The layer is built from the item, so it takes the item's details, but its Raster
                // is replaced with the already loaded image service raster.
                RasterLayer layer = new RasterLayer(item)
                {
                    Raster = imgSvc
                };

                // A layer that already reports a load error is given up on before its own load is
                // attempted.
                if (layer.LoadError != null)
                    return null;

                await layer.LoadAsync();

                await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);

                return layer.LoadStatus == LoadStatus.Loaded ? layer : null;
            }
            catch (Exception ex)
            {
                ExceptionMessage = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Applies the same checks as the string overload, but every result is marked as a portal
        /// item and carries the item's Url, which may be null. The unsupported-type message
        /// includes the item's Type. Any load failure is reported with the tile-layer message.
        /// </summary>
        private static async Task<RuntimeLayerValidationInfo> ValidateRuntimeLayer(PortalItem portalItem)
        {
            if (portalItem == null)
                return new RuntimeLayerValidationInfo(Strings.Common_Unknown, false)
                {
                    ErrorMessage = Strings.Common_AnErrorOccurred,
                    IsPortalItem = false
                };

            AfcLayerTypeEnum suggestedLayerType = SuggestLayerType(portalItem);
            if (suggestedLayerType.Equals(AfcLayerTypeEnum.Unknown))
            {
                // The item's Type is put into the localized format string, so the message names
                // the item type that was rejected.
                string errorMessage = string.Format(Strings.AddData_NotASupportedType, portalItem.Type);
                return new RuntimeLayerValidationInfo(portalItem.Url?.ToString(), false)
                {
                    ErrorMessage = errorMessage,
                    IsPortalItem = true
                };
            }

            // We'll have to actually create the layer unfortunately.
            bool supportedServiceLayer = true;
            if (suggestedLayerType.Equals(AfcLayerTypeEnum.RasterService))
                supportedServiceLayer = IsSupportedServiceLayer(await TryCreateLayer_Raster(portalItem));
            if (suggestedLayerType.Equals(AfcLayerTypeEnum.MapImage))
                supportedServiceLayer = IsSupportedServiceLayer(await TryCreateLayer_MapImage(portalItem));
            if (!supportedServiceLayer)
            {
                return new RuntimeLayerValidationInfo(portalItem.Url?.ToString(), false)
                {
                    ErrorMessage = Strings.AddData_NoSupportTileLayers,
                    IsPortalItem = true
                };
            }

            return new RuntimeLayerValidationInfo(portalItem.Url?.ToString(), true)
            {
                IsPortalItem = true,
                LayerType = suggestedLayerType
            };
        }

        /// <summary>
        /// Result of a validation. It defaults to Unknown type, not a portal item, and an empty
        /// error message; LayerType is set only on valid results.
        /// </summary>
        internal class RuntimeLayerValidationInfo
        {
            internal RuntimeLayerValidationInfo(string url, bool isValid)
            {
                LayerType = AfcLayerTypeEnum.Unknown;
                IsPortalItem = false;
                ErrorMessage = "";
                // Holds the text passed in for URL input, the item's Url for portal items, or a
                // localized "unknown" text when the item is null.
                this.ItemUrl = url;
                this.IsValid = isValid;
            }

            public string ErrorMessage { get; set; }

            public bool IsPortalItem { get; set; }

            public bool IsValid { get; set; }

            // found in Portal item panel
            // used to intercept some Enterprise urls.
            public string ItemUrl { get; set; }

            public AfcLayerTypeEnum LayerType { get; set; }
        }
    }
}
