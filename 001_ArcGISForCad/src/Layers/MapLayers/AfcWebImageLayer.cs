/*
 * Provides the shared base for web image layers: connection, visibility, transparency, the
 * sublayer list and reported properties. Subclasses supply the runtime layer through
 * CreateRuntimeLayer, the query support flag and drawing. ConnectAsync creates the runtime layer
 * only when none exists yet, then retries loading it, and reports success through IsConnected.
 * GetProperties walks the sublayer tree to list the datum transformations that apply between each
 * image sublayer's source spatial reference and the map's.
 */
using ArcGISForCad.App;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ArcGISForCad.Layers.MapLayers
{
    public abstract class AfcWebImageLayer : AfcLayer
    {
        /// <summary>
        /// Transparency used for new layers, as a percentage in the 0 to 100 range checked by
        /// IsValidTransparency.
        /// </summary>
        protected static int DefaultTransparency = 30;
        protected string ConnectionMessage;
        /// <summary>
        /// Top-level sublayers only; nested ones are reached through each sublayer's own children.
        /// </summary>
        protected List<AfcWebImageSubLayer> WebImageSubLayers;

        private bool _dynamic;
        private int _transparency;

        /// <summary>
        /// The display name is the portal item's title when there is one, otherwise the runtime
        /// layer's name.
        /// </summary>
        internal AfcWebImageLayer(Esri.ArcGISRuntime.Mapping.Layer layer)
            : base(layer.Item?.Title ?? layer.Name)
        {
            RuntimeLayer = layer;
            _dynamic = true;
            _transparency = DefaultTransparency;
            WebImageSubLayers = new List<AfcWebImageSubLayer>();
        }

        internal AfcWebImageLayer(AfcWebImageLayerDto dto)
            : base(dto.Name)
        {
            RuntimeLayer = null;
            _dynamic = dto.Dynamic;
            _transparency = dto.Transparency;
            IsVisible = dto.Visible;
            ConnectionMessage = string.Empty;
            WebImageSubLayers = new List<AfcWebImageSubLayer>();
        }

        public bool CanChangeVisibility
        {
            // Visibility can be changed only while the network monitor reports a connection.
            get => ArcGISForCad.Common.NetworkMonitor.IsConnected();
        }

        public string ConnectErrorMessage
        {
            get
            {
                // A load error from the runtime layer takes precedence over a message stored
                // during connection.
                if (RuntimeLayer?.LoadError != null) return RuntimeLayer?.LoadError?.Message;
                return ConnectionMessage;
            }
        }

        public bool Dynamic { get { return _dynamic; } set { Set(nameof(Dynamic), ref _dynamic, value); } }

        /// <summary>
        /// Reads the runtime layer directly, so it needs a connected or created layer.
        /// </summary>
        public Common.BoundingBox FullExtent { get => new Common.BoundingBox(RuntimeLayer.FullExtent); }

        public override bool IsConnected
        {
            get
            {
                // Being online and having a loaded runtime layer are both required; a loaded layer
                // counts as disconnected while offline.
                if (ArcGISForCad.Common.NetworkMonitor.Disconnected()) return false;
                var runtimeLayer = RuntimeLayer;
                if (runtimeLayer == null) return false;
                return runtimeLayer.LoadStatus == Esri.ArcGISRuntime.LoadStatus.Loaded;
            }
        }

        public bool IsRemoved { get; set; }

        public override System.Uri PropertyUri => PortalItemUrl ?? ServiceUri;

        public override System.Collections.Generic.IReadOnlyList<AfcSubLayer> SubLayers => WebImageSubLayers;

        public bool SupportsIdentify { get => IsQuerySupported; }

        public int Transparency
        {
            get { return _transparency; }
            // Values outside 0 to 100 are ignored, and the old value is kept.
            set { if (IsValidTransparency(value)) Set(nameof(Transparency), ref _transparency, value); }
        }

        protected abstract bool IsQuerySupported { get; }

        public static async Task<AfcWebImageLayer> CreateWebImageLayerAsync(string url)
        {
            var layer = await CreateAfcLayers(url);
            // Returns null when the URL yields no layers or none of them is a web image layer.
            return layer?.FirstOrDefault(x => x.IsWebImageLayer) as AfcWebImageLayer;
        }

        public static bool IsValidTransparency(int value)
        {
            if (value < 0) return false;
            if (value > 100) return false;
            return true;
        }

        public abstract Task<bool> DrawAsync(ArcGISForCad.Map.DocumentViewDto viewDto, CoordinateSystem.MapSpatialParametersDto mspDto, Action<Document.GeoImage> drawAction);

        protected abstract Task<Esri.ArcGISRuntime.Mapping.Layer> CreateRuntimeLayer();

        public virtual async Task<bool> ConnectAsync()
        {
            // Cleared first so that a stale message from an earlier attempt is not reported.
            ConnectionMessage = string.Empty;

            if (ArcGISForCad.Common.NetworkMonitor.Disconnected())
            {
                ConnectionMessage = Strings.Command_RequiresNetworkConnection;
                return false;
            }

            // An existing runtime layer is reused, so repeated calls only retry the load.
            if (RuntimeLayer == null) RuntimeLayer = await CreateRuntimeLayer();

            if (RuntimeLayer == null) return false;
            if (RuntimeLayer.LoadStatus != Esri.ArcGISRuntime.LoadStatus.Loaded)
                await RuntimeLayer.RetryLoadAsync();

            return IsConnected;
        }

        public override Dictionary<string, object> GetProperties(Document.AfcDocument doc)
        {
            var result = base.GetProperties(doc);
            AddProperty(result, "Visible", IsVisible);
            AddProperty(result, nameof(Transparency), Transparency);
            AddProperty(result, nameof(Dynamic), Dynamic);

            // The document's map supplies both the transformation collection and the target
            // spatial reference.
            var datumTransformations = FindDatumTransformations(doc.Map.DatumTransformationCollection, doc.Map.SpatialReference);
            AddProperty(result, "DatumTransformations", datumTransformations);

            return result;
        }

        private IEnumerable<AfcDatumTransformation> FindDatumTransformations(DatumTransformationCollection dtCollection, Esri.ArcGISRuntime.Geometry.SpatialReference mapSpatialReference)
        {
            var result = new List<AfcDatumTransformation>();
            foreach (var subLayer in SubLayers)
            {
                result.AddRange(FindDatumTransformations(subLayer, dtCollection, mapSpatialReference));
            }
            // Distinct removes a transformation shared by several sublayers.
            return result.Distinct();
        }

        private IEnumerable<AfcDatumTransformation> FindDatumTransformations(AfcSubLayer subLayer, DatumTransformationCollection dtCollection, Esri.ArcGISRuntime.Geometry.SpatialReference mapSpatialReference)
        {
            var result = new List<AfcDatumTransformation>();
            if (subLayer is AfcWebImageSubLayer)
            {
                // Only image sublayers are looked up, but every sublayer's children are searched.
                var match = dtCollection.Lookup(subLayer.SourceSpatialReference, mapSpatialReference);
                if (match != null) result.Add(match);
            }
            foreach (var sublayer in subLayer.SubLayers)
            {
                result.AddRange(FindDatumTransformations(sublayer, dtCollection, mapSpatialReference));
            }
            return result.Distinct();
        }

        /// <summary>
        /// Raises a change notification only for Transparency.
        /// </summary>
        public void NotifyProperties()
        {
            Notify(nameof(Transparency));
        }
    }
}
