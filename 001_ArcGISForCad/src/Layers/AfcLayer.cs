/*
 * Wraps ArcGIS Runtime layers as document layers. It builds them from a URL or portal item and
 * exposes their metadata as key/value dictionaries. CreateAfcLayers asks RuntimeLayerFactory for
 * Runtime layers, converts each one through the CreateAfcLayer type switch, drops those it cannot
 * convert, and for portal sources ties every wrapper to the PortalItem. GetProperties and
 * GetPortalItemProperties fill dictionaries through AddProperty, which leaves out null or blank
 * values. Name and IsVisible are written through the inherited Set with their property names, and
 * subclasses supply the layer type, sub-layers and property URI.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Portal;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArcGISForCad.Layers
{
    /// <summary>
    /// Base for every layer kind; subclasses decide LayerType and SubLayers, and the Is* flags
    /// below are all derived from LayerType.
    /// </summary>
    public abstract class AfcLayer : AggregateRoot
    {
        #region Private members

        /// <summary>
        /// Layers start visible; the field is only changed through the IsVisible setter.
        /// </summary>
        private bool _isVisible = true;
        private InsensitiveComparisonString _name;

        #endregion

        #region Constructor

        /// <summary>
        /// Initialize base AfcLayer instance
        /// </summary>
        protected AfcLayer(string name)
        {
            // LayerId starts at 0; only code inside the assembly can reassign it through the
            // internal setter.
            LayerId = 0;
            // A null or empty name becomes "UnnamedLayer", but a whitespace-only name is kept as
            // given; the property setter is used so the change goes through Set.
            Name = string.IsNullOrEmpty(name) ? "UnnamedLayer" : name;
        }

        #endregion

        #region Public members

        /// <summary>
        /// The static object.Equals is used, so a null LayerType gives false instead of throwing.
        /// </summary>
        public bool IsDocumentFeatureLayer => Equals(LayerType, AfcLayerTypeEnum.DocumentFeatureLayer);

        /// <summary>
        /// Indicate whether the AfcLayer is associated with a hosted FeatureLayer
        /// </summary>
        public bool IsWebFeatureLayer => Equals(LayerType, AfcLayerTypeEnum.WebFeatureLayer);

        public bool IsMapImageLayer => Equals(LayerType, AfcLayerTypeEnum.MapImage);

        public bool IsRasterLayer => Equals(LayerType, AfcLayerTypeEnum.RasterService);

        public bool IsTileLayer => Equals(LayerType, AfcLayerTypeEnum.MapTile);

        public bool IsUnknownLayer => Equals(LayerType, AfcLayerTypeEnum.Unknown);

        /// <summary>
        /// Map image and raster service layers both count as image layers, while tile layers count
        /// as neither.
        /// </summary>
        public bool IsWebImageLayer =>
            Equals(LayerType, AfcLayerTypeEnum.MapImage) || Equals(LayerType, AfcLayerTypeEnum.RasterService);

        /// <summary>
        /// Document feature, tile and unknown layers all give false here.
        /// </summary>
        public bool IsWebLayer => IsWebFeatureLayer || IsWebImageLayer;

        public int LayerId { get; internal set; }

        public bool IsVisible
        {
            get => _isVisible;
            set => Set(nameof(IsVisible), ref _isVisible, value);
        }

        public abstract AfcLayerTypeEnum LayerType { get; }

        public InsensitiveComparisonString Name
        {
            get => _name;
            set => Set(nameof(Name), ref _name, value);
        }

        /// <summary>
        /// FeatureLayer, FeatureCollection, MapImage, Tile, etc. layers in a list
        /// </summary>
        public abstract IReadOnlyList<AfcSubLayer> SubLayers { get; }

        public abstract Uri PropertyUri { get; }

        /// <summary>
        /// Returns null when the network is down, when a portal item cannot be created, or when the
        /// factory yields no layer list. Unsupported layer kinds are dropped rather than failing
        /// the call, so the collection can be empty.
        /// </summary>
        public static async Task<AfcLayerCollection> CreateAfcLayers(string url, DomainCollection domainCollection = null,
            AfcFeatureLayerPropertyTemplateCollection templateCollection = null)
        {
            if (NetworkMonitor.Disconnected())
            {
                return null;
            }

            if (RuntimeLayerFactory.IsPortalItem(url))
            {
                // create PortalItem using url
                var portalItem = await RuntimeLayerFactory.CreatePortalItemAsync(url);
                if (portalItem == null)
                {
                    return null;
                }

                // create layers from PortalItem
                var layers = await RuntimeLayerFactory.CreateRuntimeLayers(portalItem);
                // Example: a portal item giving a map image layer, a tiled layer and a feature
                // layer ends up as a collection of two, because the tiled layer converts to null
                // and is filtered out.
                var collection = layers == null
                    ? null
                    : new AfcLayerCollection(layers.Select(x =>
                            CreateAfcLayer(x, domainCollection, templateCollection)).Where(afcLayer =>
                            !ReferenceEquals(afcLayer, null))
                        .ToList());

                //Seems that the runtime layer does not set PortalItem and PortalUri
                if (collection == null)
                {
                    return null;
                }

                // Association runs after filtering, so each kept wrapper gets PortalUri,
                // PortalItemId and PortalItem from the same item.
                foreach (var afcLayer in collection)
                {
                    afcLayer.AssociateWithPortalItem(portalItem);
                }

                return collection;
            }

            // A plain service URL takes this path, and the wrappers carry no portal association.
            var runtimeLayers = await RuntimeLayerFactory.CreateRuntimeLayers(url);
            return runtimeLayers == null
                ? null
                : new AfcLayerCollection(runtimeLayers.Select(x =>
                        CreateAfcLayer(x, domainCollection, templateCollection))
                    .Where(afcLayer => !ReferenceEquals(afcLayer, null)).ToList());
        }

        /// <summary>
        /// Keys are added with Dictionary.Add, so a sub-layer that writes a key already present
        /// here makes AddProperties throw ArgumentException. Keys whose values are null or blank
        /// are simply absent.
        /// </summary>
        public virtual Dictionary<string, object> GetProperties(AfcDocument doc)
        {
            var properties = new Dictionary<string, object>();

            AddProperty(properties, "Id", LayerId);
            AddProperty(properties, "Name", Name);
            AddProperty(properties, "ItemId", PortalItemId);
            AddProperty(properties, "ItemUrl", PortalItemUrl);
            AddProperty(properties, "PortalUrl", PortalUri);
            AddProperty(properties, "ItemType", LayerType.DisplayName);
            AddProperty(properties, "IsConnected", IsConnected);
            AddProperty(properties, "ServiceUri", ServiceUri);
            AddProperty(properties, "SpatialReference", ServiceSpatialReferenceString);

            // Each sub-layer writes its own entries into the same dictionary, after the
            // layer-level ones.
            foreach (var subLayer in SubLayers)
            {
                subLayer.AddProperties(properties);
            }

            return properties;
        }

        /// <summary>
        /// Returns an empty dictionary when there is no portal item. Otherwise item metadata is
        /// copied, with the item id stored under both "GUID" and "ItemId".
        /// </summary>
        public async Task<Dictionary<string, object>> GetPortalItemProperties()
        {
            var properties = new Dictionary<string, object>();

            if (PortalItem == null)
            {
                return properties;
            }

            // Access is an enum, so it is stored as its name text.
            AddProperty(properties, "Access", PortalItem.Access.ToString());
            AddProperty(properties, "AccessInformation", PortalItem.AccessInformation);
            AddProperty(properties, "AvgRating", PortalItem.AverageRating);
            AddProperty(properties, "Created", PortalItem.Created);
            AddProperty(properties, "Culture", PortalItem.Culture);
            AddProperty(properties, "Description", PortalItem.Description);
            AddProperty(properties, "GUID", PortalItem.ItemId);
            AddProperty(properties, "ItemId", PortalItem.ItemId);
            AddProperty(properties, "ItemThumbnailUrl", PortalItem.ThumbnailUri);
            AddProperty(properties, "ItemUrl", PortalItemUrl);
            AddProperty(properties, "Name", PortalItem.Name);
            AddProperty(properties, "Owner", PortalItem.Owner);
            AddProperty(properties, "Snippet", PortalItem.Snippet);
            // Tags are flattened to one comma-joined string, for example "roads" and "parcels"
            // become "roads,parcels".
            AddProperty(properties, "Tags", string.Join(",", PortalItem.Tags));
            AddProperty(properties, "TermsOfUse", PortalItem.TermsOfUse);
            AddProperty(properties, "Title", PortalItem.Title);
            AddProperty(properties, "TypeKeywords", string.Join(",", PortalItem.TypeKeywords));
            AddProperty(properties, "ViewCount", PortalItem.ViewCount);

            // Without a thumbnail the result is returned with no "Thumbnail" key.
            if (PortalItem.Thumbnail == null)
            {
                return properties;
            }

            // The thumbnail is loaded before it is converted, so the image source is built from
            // fetched data.
            await PortalItem.Thumbnail.LoadAsync();
            AddProperty(properties, "Thumbnail", await PortalItem.Thumbnail.ToImageSourceAsync());

            return properties;
        }

        /// <summary>
        /// Returns the first sub-layer with a matching id, or null if none matches.
        /// </summary>
        public AfcSubLayer GetSubLayer(int layerId)
        {
            return SubLayers.FirstOrDefault(x => x.SubLayerId == layerId);
        }

        public AfcSubLayer GetSubLayer(string layerName)
        {
            // A null or empty name returns null without searching.
            if (string.IsNullOrEmpty(layerName))
            {
                return null;
            }

            // Matching ignores case under the invariant culture, so "Parcels" finds a sub-layer
            // named "PARCELS".
            return SubLayers.FirstOrDefault(st => layerName.Equals((string)st.Name, StringComparison.InvariantCultureIgnoreCase));
        }

        #endregion

        #region Internal members

        /// <summary>
        /// Skips the key when the value is null or its ToString text is empty or whitespace, so ""
        /// or "  " never appears in the result. A repeated key throws, because Add is used.
        /// </summary>
        internal static void AddProperty(IDictionary<string, object> properties, string key, object value)
        {
            if (value == null)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(value.ToString()))
            {
                return;
            }

            properties.Add(key, value);
        }

        /// <summary>
        /// Unlike AddProperty, the key is always added; null or blank values are stored as
        /// string.Empty so callers can rely on the key existing.
        /// </summary>
        internal static void AddPropertyEvenIfNull(IDictionary<string, object> properties, string key, object value)
        {
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
            {
                properties.Add(key, string.Empty);
                return;
            }

            properties.Add(key, value);
        }

        /// <summary>
        /// Differs from the public overload: a null layer list gives an empty collection instead of
        /// null, though a lost network connection still gives null. Every kept wrapper is
        /// associated with the item's PortalItem.
        /// </summary>
        internal static async Task<AfcLayerCollection> CreateAfcLayers(AfcPortalItem item, DomainCollection domainCollection,
            AfcFeatureLayerPropertyTemplateCollection templateCollection)
        {
            if (NetworkMonitor.Disconnected())
            {
                return null;
            }

            var layers = await RuntimeLayerFactory.CreateRuntimeLayers(item.PortalItem);
            var collection = new AfcLayerCollection();

            if (layers == null)
            {
                return collection;
            }

            foreach (var layer in layers)
            {
                var afcLayer = CreateAfcLayer(layer, domainCollection, templateCollection);
                if (ReferenceEquals(afcLayer, null))
                {
                    continue;
                }

                // associate the afc layer with the portal item
                afcLayer.AssociateWithPortalItem(item.PortalItem);

                collection.Add(afcLayer);
            }

            return collection;
        }

        /// <summary>
        /// Passing null clears PortalUri, PortalItemId and PortalItem together.
        /// </summary>
        internal void AssociateWithPortalItem(PortalItem item)
        {
            PortalUri = item?.Portal.Uri;
            PortalItemId = item?.ItemId;
            PortalItem = item;
        }

        /// <summary>
        /// Identify the specific type of an Runtime layer and create a corresponding AfcLayer
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="domainCollection"></param>
        /// <param name="templateCollection"></param>
        /// <returns></returns>
        private static AfcLayer CreateAfcLayer(Layer layer, DomainCollection domainCollection,
            AfcFeatureLayerPropertyTemplateCollection templateCollection)
        {
            // Only map image, raster and feature layers get wrappers; tiled layers and any other
            // Runtime type give null, which the callers filter out.
            switch (layer)
            {
                case ArcGISMapImageLayer imageLayer:
                    return new Layers.MapLayers.AfcMapImageLayer(imageLayer);
                case RasterLayer rasterLayer:
                    return new Layers.MapLayers.AfcRasterServiceLayer(rasterLayer);
                case ArcGISTiledLayer _:
                    return null;
                case FeatureLayer featureLayer:
                    // Only feature layers receive the domain and template collections.
                    return new Layers.FeatureLayers.AfcWebFeatureLayer(featureLayer, domainCollection, templateCollection);
                default:
                    return null;
            }
        }

        #endregion

        #region Protected members

        /// <summary>
        /// Indicate whether the Afc layer is connected with Runtime layer source
        /// </summary>
        public virtual bool IsConnected { get; protected set; }

        /// <summary>
        /// Text of the spatial reference of the service
        /// </summary>
        public string ServiceSpatialReferenceString =>
            RuntimeLayer?.SpatialReference != null
                ? SpatialReference.IsValidWkid(RuntimeLayer.SpatialReference.Wkid)
                    ? RuntimeLayer.SpatialReference.Wkid.ToString()
                    : RuntimeLayer.SpatialReference.WkText
                : string.Empty;

        /// <summary>
        /// Set by AssociateWithPortalItem or by subclasses; it is used to build PortalItemUrl when
        /// no PortalItem object is held.
        /// </summary>
        public string PortalItemId { get; protected set; }

        /// <summary>
        /// The held PortalItem takes priority. Otherwise the URL is built from PortalUri and
        /// PortalItemId.
        /// </summary>
        public Uri PortalItemUrl
        {
            get
            {
                if (PortalItem != null)
                {
                    return AfcPortalItem.Get_PortalItemUrl(PortalItem);
                }

                // Only an id equal to string.Empty gives null here; a null id is passed on to
                // Get_PortalItemUrl as it is.
                return PortalItemId == string.Empty ? null : AfcPortalItem.Get_PortalItemUrl(PortalUri, PortalItemId);
            }
        }

        /// <summary>
        /// Taken from the Portal of the associated item in AssociateWithPortalItem.
        /// </summary>
        public Uri PortalUri { get; protected set; }

        /// <summary>
        /// URL of the layer source, for layer created from a url
        /// </summary>
        public Uri ServiceUri { get; protected set; }

        /// <summary>
        /// Spatial reference of the source of document feature layer or the original spatial reference of the hosted layer URL source
        /// </summary>
        public SpatialReference SourceSpatialReference { get; protected set; }

        /// <summary>
        /// Aggregate portal item
        /// </summary>
        public PortalItem PortalItem { get; protected set; }

        /// <summary>
        /// Return the Runtime layer used by the Afc layer
        /// </summary>
        internal Layer RuntimeLayer { get; set; }

        #endregion
    }
}
