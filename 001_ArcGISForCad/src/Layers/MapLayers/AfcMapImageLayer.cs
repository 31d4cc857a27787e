/*
 * Gets map images and identify results for a map image layer by calling the map service's REST
 * export and identify operations directly, and keeps a tree of sublayers whose visibility decides
 * what is drawn and reported. A layer comes either from a live runtime layer or from a saved DTO.
 * ConnectAsync loads the runtime layer, rebuilds the sublayer tree from it and probes each
 * sublayer for a source spatial reference. Drawing and identify then read the tree: hidden service
 * ids go to export as an exclude list, and visible ids filter identify results.
 */
using ArcGISForCad.App;
using ArcGISForCad.CommonData;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Map;
using ArcGISForCad.Rest.Maps;
using ArcGISForCad.Resources.Localization;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Portal;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace ArcGISForCad.Layers.MapLayers
{
    public class AfcMapImageLayer : AfcWebImageLayer
    {
        public override AfcLayerTypeEnum LayerType { get; } = AfcLayerTypeEnum.MapImage;
        /// <summary>
        /// Stays null until RestMapService is first read with a ServiceUri set; once created it is
        /// kept for the layer's lifetime.
        /// </summary>
        private Rest.Maps.MapService _restMapService;

        internal AfcMapImageLayer(Esri.ArcGISRuntime.Mapping.Layer layer) : base(layer)
        {
            LayerType = AfcLayerTypeEnum.MapImage;
            _restMapService = null;
            // For a layer not opened from a portal item these stay null, and CreateRuntimeLayer
            // then builds from ServiceUri instead.
            PortalItemId = PortalItem?.ItemId;
            PortalUri = PortalItem?.Portal.Uri;
            ServiceUri = ((ArcGISMapImageLayer)RuntimeLayer)?.ServiceInfo?.Source;
            Transparency = DefaultTransparency;

            BuildSubLayers();
        }

        internal AfcMapImageLayer(AfcWebImageLayerDto dto) : base(dto)
        {
            _restMapService = null;
            PortalUri = dto.PortalUri;
            PortalItemId = dto.PortalItemId;
            ServiceUri = dto.SourceUri;
            // The same counter is passed by reference through the whole DTO tree, so each sublayer
            // gets a distinct SubLayerId in depth-first order.
            int index = 0;
            foreach (var subLayerDto in dto.SubLayers)
            {
                var subLayer = new AfcWebImageSubLayer(subLayerDto, ref index, this);
                WebImageSubLayers.Add(subLayer);
            }
        }

        protected override bool IsQuerySupported
        {
            // False when the service info or its capabilities are not available, for example
            // before the runtime layer has loaded.
            get => MapServiceInfo?.Capabilities == null ? false : MapServiceInfo.Capabilities.SupportsQuery;
        }

        private ArcGISMapServiceInfo MapServiceInfo => ((ArcGISMapImageLayer)RuntimeLayer)?.ServiceInfo;

        private MapService RestMapService
        {
            get
            {
                // Returns null while ServiceUri is null, so callers must check before use.
                if (_restMapService != null) return _restMapService;
                if (ServiceUri != null) _restMapService = new Rest.Maps.MapService() { Uri = ServiceUri };
                return _restMapService;
            }
        }

        public override async Task<bool> DrawAsync(DocumentViewDto viewDto, MapSpatialParametersDto mspDto, Action<GeoImage> drawAction)
        {
            if (ArcGISForCad.Common.NetworkMonitor.Disconnected() || RuntimeLayer == null) return false;
            // No image is requested until the runtime layer has loaded, because service info and
            // sublayers come from it.
            if (RuntimeLayer.LoadStatus != Esri.ArcGISRuntime.LoadStatus.Loaded) return false;
            if (!IsVisible) return false;
            // Must come before GetMapImageAsync, because SetUpMapParameters reads
            // viewDto.HiddenLayers to build the exclude list.
            viewDto.HiddenLayers = GetHiddenLayerList();
            var image = await GetMapImageAsync(viewDto, mspDto);
            // The layer may be removed while the export is awaited; in that case the image is
            // dropped rather than drawn.
            if (image == null || IsRemoved) return false;
            drawAction(image);
            return true;
        }

        public async Task<MapIdentifyResults> Identify(double[] pickPoint, DocumentViewDto viewDto, MapSpatialParametersDto mspDto)
        {
            if (Common.NetworkMonitor.Disconnected()) return null;
            // Any failure in the request or in parsing returns null, the same as an unsupported or
            // offline layer.
            if (!IsQuerySupported) return null;
            try
            {
                var param = SetUpIdentifyParameters(pickPoint, viewDto, mspDto);
                var response = await RestMapService.Identify(param);
                var json = response.Content.ReadAsStreamAsync();
                // Results are kept only for sublayers that are visible together with all their
                // ancestors.
                var layerWhiteList = GetVisibleLayerList();
                return new MapIdentifyResults(Name, json.Result).FilterByLayerList(layerWhiteList);
            }
            catch (Exception)
            {
                return null;
            }
        }

        internal string GetDatumTransformationJsonString(MapSpatialParametersDto mspDto)
        {
            try
            {
                // An empty string means no datum transformation is sent with the request.
                if (mspDto == null || string.IsNullOrWhiteSpace(mspDto.SpatialReferenceWkt)) return string.Empty;
                if (mspDto.DatumTransformationCollection == null || mspDto.DatumTransformationCollection.DatumTransformations == null) return string.Empty;
                if (!mspDto.DatumTransformationCollection.DatumTransformations.Any()) return string.Empty;

                var datumTransformations = new List<AfcDatumTransformation>();
                foreach (var subLayer in SubLayers)
                {
                    datumTransformations.AddRange(subLayer.FindMatchingDatumTransformations(mspDto));
                }
                // One JSON entry per match, joined with ", "; the same transformation found
                // through two sublayers appears twice.
                return string.Join(", ", datumTransformations.Select(x => x.ToJsonString()));
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Collects service ids of visible sublayers, descending only into visible branches.
        /// </summary>
        private List<long> GetVisibleLayerList()
        {
            var result = new List<long>();
            foreach (var subLayer in SubLayers)
            {
                AppendVisibleLayers((AfcWebImageSubLayer)subLayer, result);
            }

            return result;
        }

        public async Task<MapIdentifyResults> IdentifyArea(Common.BoundingBox bBox, DocumentViewDto viewDto, MapSpatialParametersDto mspDto)
        {
            if (!IsQuerySupported) return null;
            if (ArcGISForCad.Common.NetworkMonitor.Disconnected()) return null;
            if (!IsVisible) return null;
            try
            {
                var param = SetUpIdentifyAreaParameters((Envelope)bBox, viewDto, mspDto);
                var response = await RestMapService.Identify(param);
                var json = response.Content.ReadAsStreamAsync();
                var layerWhiteList = GetVisibleLayerList();
                return new MapIdentifyResults(Name, json.Result).FilterByLayerList(layerWhiteList);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private Dictionary<int, AfcWebImageSubLayer> GetVisibleLayerDictionary()
        {
            var result = new Dictionary<int, AfcWebImageSubLayer>();

            // Only top-level sublayers are filtered on visibility here; their children are added
            // whatever their own visibility.
            foreach (var subLayer in SubLayers.OfType<AfcWebImageSubLayer>().Where(x => x.IsVisible))
            {
                AppendVisibleSubLayerToDictionary(subLayer, result);
            }

            return result;
        }

        private static void AppendVisibleSubLayerToDictionary(AfcWebImageSubLayer subLayer, IDictionary<int, AfcWebImageSubLayer> subLayerDictionary)
        {
            if (subLayer == null) return;
            // A key already present also stops the descent into that sublayer's children.
            if (subLayerDictionary.ContainsKey(subLayer.SubLayerId)) return;
            subLayerDictionary[subLayer.SubLayerId] = subLayer;

            var children = subLayer.WebImageSubLayers;
            if (!children.Any()) return;
            foreach (var child in children)
            {
                AppendVisibleSubLayerToDictionary(child, subLayerDictionary);
            }
        }

        private void BuildSubLayers()
        {
            if (RuntimeLayer == null) return;
            // Sublayers built from a DTO are replaced by ones read from the runtime layer.
            WebImageSubLayers.Clear();
            int index = 0;
            foreach (var layerContent in RuntimeLayer.SublayerContents)
            {
                var subLayer = new AfcWebImageSubLayer(layerContent, ref index, this);
                WebImageSubLayers.Add(subLayer);
            }
        }

        public override async Task<bool> ConnectAsync()
        {
            try
            {
                // The base call creates the runtime layer if needed and retries loading it.
                if (!await base.ConnectAsync()) return false;
                if (RuntimeLayer.LoadStatus == Esri.ArcGISRuntime.LoadStatus.Loaded)
                {
                    BuildSubLayers();
                    // Sublayers exist only after a successful load, so the spatial reference probe
                    // runs only then.
                    await GetSublayersSourceSpatialReferences(WebImageSubLayers);
                }

                Notify(nameof(IsConnected));
                return IsConnected;
            }
            catch (Exception e)
            {
                // Kept so ConnectErrorMessage can report it when the runtime layer has no load
                // error of its own.
                ConnectionMessage = e.Message;
                return false;
            }
        }

        private async Task<bool> GetSublayersSourceSpatialReferences(IReadOnlyList<AfcWebImageSubLayer> sublayers)
        {
            foreach (var webImageSublayer in sublayers)
            {
                var servicePath = ServiceUri?.ToString();
                var serviceId = webImageSublayer.ServiceId.ToString();
                // Opens the service URI plus "/" and the sublayer's ServiceId as a feature
                // service; for ServiceId 3 that is the map service path ending in "/3".
                var layer = await RuntimeLayerFactory.TryCreateLayer_FeatureService(servicePath + "/" + serviceId);
                if (layer != null)
                {
                    var layer2 = new AfcWebFeatureLayer(layer);
                    webImageSublayer.SourceSpatialReference = layer2.SourceSpatialReference;
                    webImageSublayer.IsFeatureLayer = true;
                }
                else
                {
                    // A sublayer that is not a feature layer is treated as a group, and its
                    // children are probed instead.
                    await GetSublayersSourceSpatialReferences(webImageSublayer.WebImageSubLayers);
                }
            }
            return true;
        }

        protected override async Task<Layer> CreateRuntimeLayer()
        {
            if (ArcGISForCad.Common.NetworkMonitor.Disconnected()) return null;
            // Without a portal the layer is built straight from the service URI.
            if (PortalUri == null) RuntimeLayer = new ArcGISMapImageLayer(ServiceUri);
            else
            {
                var runtimePortal = await AfcSession.PortalManager.GetRuntimePortalAsync(PortalUri);
                // If the portal cannot be reached, the current RuntimeLayer is returned unchanged,
                // which may be null.
                if (runtimePortal == null) return RuntimeLayer;
                // The URI is replaced by the one the resolved portal reports.
                PortalUri = runtimePortal.Uri;

                var portalItem = await PortalItem.CreateAsync(runtimePortal, PortalItemId);
                RuntimeLayer = new ArcGISMapImageLayer(portalItem);
            }

            return RuntimeLayer;
        }

        private static void AppendHiddenLayers(AfcWebImageSubLayer subLayer, ICollection<long> hiddenLayers)
        {
            if (subLayer == null) return;
            // Unlike AppendVisibleLayers, this descends into hidden branches too, so a hidden
            // group and each hidden child are listed separately.
            if (!subLayer.IsVisible) hiddenLayers.Add(subLayer.ServiceId);
            foreach (var AfcWebImageSubSubLayer in subLayer.SubLayers)
            {
                AppendHiddenLayers(AfcWebImageSubSubLayer as AfcWebImageSubLayer, hiddenLayers);
            }
        }

        private static void AppendVisibleLayers(AfcWebImageSubLayer subLayer, ICollection<long> visibleLayers)
        {
            if (subLayer == null) return;
            // A hidden sublayer ends the branch: with group 1 hidden and child 2 visible, neither
            // id is added.
            if (!subLayer.IsVisible) return;
            visibleLayers.Add(subLayer.ServiceId);
            foreach (var afcWebImageSubSubLayer in subLayer.SubLayers)
            {
                AppendVisibleLayers(afcWebImageSubSubLayer as AfcWebImageSubLayer, visibleLayers);
            }
        }

        private IdentifyMapParameters SetUpIdentifyAreaParameters(Envelope env, DocumentViewDto viewDto, MapSpatialParametersDto mspDto)
        {
            // The area is identified with the same map extent, dpi and device size as the drawn
            // image, so the service can map the envelope onto the view.
            var rSpatialRef = new RestSpatialReference() { Wkt = mspDto.SpatialReferenceWkt };
            return new IdentifyMapParameters
            {
                DatumTransformationJsonString = GetDatumTransformationJsonString(mspDto),
                MapExtent = viewDto.Extent,
                RestSpatialReference = rSpatialRef,
                Dpi = viewDto.Dpi,
                Size = new int[] { viewDto.DeviceWidth, viewDto.DeviceHeight },
                Corners = env
            };
        }

        private IdentifyMapParameters SetUpIdentifyParameters(double[] pickPoint, DocumentViewDto viewDto, MapSpatialParametersDto mspDto)
        {
            // The view's WKT is sent as the request spatial reference, so the pick point must be
            // given in the document's coordinates.
            var rSpatialRef = new RestSpatialReference() { Wkt = mspDto.SpatialReferenceWkt };
            return new IdentifyMapParameters
            {
                DatumTransformationJsonString = GetDatumTransformationJsonString(mspDto),
                MapExtent = viewDto.Extent,
                RestSpatialReference = rSpatialRef,
                Dpi = viewDto.Dpi,
                Size = new int[] { viewDto.DeviceWidth, viewDto.DeviceHeight },
                PickPoint = pickPoint,
            };
        }

        /// <summary>
        /// Service ids of hidden sublayers, used as the export exclude list.
        /// </summary>
        private List<long> GetHiddenLayerList()
        {
            var result = new List<long>();
            foreach (var subLayer in SubLayers)
            {
                AppendHiddenLayers((AfcWebImageSubLayer)subLayer, result);
            }
            return result;
        }

        private async Task<GeoImage> GetMapImageAsync(DocumentViewDto viewDto, MapSpatialParametersDto mspDto)
        {
            try
            {
                if (Common.NetworkMonitor.Disconnected()) return null;
                // Without a service URI there is no REST client, and nothing is drawn.
                if (RestMapService == null) return null;
                var param = SetUpMapParameters(viewDto, mspDto);
                var response = await RestMapService.Export(param);
                // The image is tagged with the layer id, current transparency and viewport so the
                // caller can place it.
                var image = await GeoImage.CreateGeoImage(response.Content.ReadAsStreamAsync().Result, LayerId, Transparency, viewDto.ViewportId);
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private ExportMapParameters SetUpMapParameters(DocumentViewDto viewDto, MapSpatialParametersDto mspDto)
        {
            // The bounding box and the output image use the same spatial reference, so the image
            // lines up with the view extent.
            var rSpatialRef = new RestSpatialReference() { Wkt = mspDto.SpatialReferenceWkt };
            var datumTransformationJsonString = GetDatumTransformationJsonString(mspDto);
            var param = new ExportMapParameters
            {
                BoundingBox = viewDto.Extent,
                BoundingBoxSpatialReference = rSpatialRef,
                DatumTransformationsJsonString = datumTransformationJsonString,
                ResponseFormat = ExportMapResponseFormat.Image, // found in ArcGISForCad.Rest
                ImageFormat = ExportMapImageFormat.Png32,       // found in ArcGISForCad.Rest
                ImageSpatialReference = rSpatialRef,
                Dpi = viewDto.Dpi,
                Size = new int[] { viewDto.DeviceWidth, viewDto.DeviceHeight },
                Transparent = true,
            };

            // With nothing hidden, no layer filter is set on the request.
            if (viewDto.HiddenLayers != null && viewDto.HiddenLayers.Any())
            {
                param.Layers = viewDto.HiddenLayers.ToArray();
                param.LayersMode = ExportMapLayersMode.Exclude;
            }
            return param;
        }
    }
}
