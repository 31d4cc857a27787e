/*
 * Shows an image service as a layer whose pictures come from the service's REST export endpoint
 * rather than from the runtime renderer. A runtime raster layer is still built, from the portal
 * item or the service URL, and is used for loading status and rendering rule information. After
 * the base connection succeeds, ConnectAsync reads the processing template from the portal item
 * and the raster function permission from the service properties. DrawAsync then builds export
 * parameters from the view and spatial parameters, requests a base64 PNG32 image and passes it to
 * the draw callback. The layer can be rebuilt from a saved DTO, which restores its portal link,
 * transparency and template name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.CommonData;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Document;
using ArcGISForCad.Map;
using ArcGISForCad.Rest.Maps;
using Esri.ArcGISRuntime.Mapping;
using Esri.ArcGISRuntime.Rasters;
using Layer = Esri.ArcGISRuntime.Mapping.Layer;

namespace ArcGISForCad.Layers.MapLayers
{
    public class AfcRasterServiceLayer : AfcWebImageLayer
    {
        public override AfcLayerTypeEnum LayerType { get; } = AfcLayerTypeEnum.RasterService;

        private ImageService _restImageService;
        private string _processingTemplateName;

        /// <summary>
        /// Built from a runtime layer, it gets the default transparency and takes its portal
        /// identity from the layer's portal item.
        /// </summary>
        internal AfcRasterServiceLayer(Layer layer) : base(layer)
        {
            PortalItemId = PortalItem?.ItemId;
            PortalUri = PortalItem?.Portal.Uri;
            ServiceUri = layer.GetSourceUri();
            Transparency = DefaultTransparency;
        }

        /// <summary>
        /// A template name restored here is overwritten in ConnectAsync when the layer has a portal
        /// item.
        /// </summary>
        internal AfcRasterServiceLayer(AfcWebImageLayerDto dto) : base(dto)
        {
            PortalItemId = dto.PortalItemId;
            PortalUri = dto.PortalUri;
            ServiceUri = dto.SourceUri;
            Transparency = dto.Transparency;
            ProcessingTemplateName = dto.ProcessingTemplateName;
        }

        public IReadOnlyList<RenderingRuleInfo> RenderingRuleInfos => LayerRasterService?.ServiceInfo?.RenderingRuleInfos;
        /// <summary>
        /// Null when the runtime raster or its service info isn't available.
        /// </summary>
        public IEnumerable<AfcRasterFunctionInfos> RasterFunctionInfos => RenderingRuleInfos?.Select(r => new AfcRasterFunctionInfos(r));

        public bool AllowRasterFunction { get; set; }

        public string ProcessingTemplateName
        {
            get { return _processingTemplateName; }
            set { Set(nameof(ProcessingTemplateName), ref _processingTemplateName, value); }
        }

        protected override bool IsQuerySupported => false;

        /// <summary>
        /// The direct cast expects a RasterLayer; the result is null when there is no runtime layer
        /// or its raster isn't an ImageServiceRaster.
        /// </summary>
        private ImageServiceRaster LayerRasterService => ((RasterLayer)RuntimeLayer)?.Raster as ImageServiceRaster;

        /// <summary>
        /// Created once, on the first read with a non-null ServiceUri, and cached; stays null while
        /// ServiceUri is null.
        /// </summary>
        private ImageService RestImageService
        {
            get
            {
                if (_restImageService != null)
                    return _restImageService;
                if (ServiceUri != null)
                    _restImageService = new ImageService() { Uri = ServiceUri };
                return _restImageService;
            }
        }

        public override async Task<bool> ConnectAsync()
        {
            try
            {
                if (!await base.ConnectAsync())
                    return false;

                // A layer that hasn't finished loading returns its current connection state
                // without reading portal data or service properties.
                if (RuntimeLayer.LoadStatus != Esri.ArcGISRuntime.LoadStatus.Loaded)
                    return IsConnected;

                if (PortalItem != null)
                {
                    var portalItemData = new Portal.AfcPortalItemData(PortalItem);
                    await portalItemData.ReadAsync();
                    ProcessingTemplateName = portalItemData.ProcessingTemplateName;
                }

                // Missing properties leave AllowRasterFunction at its current value.
                var properties = await RestImageService.GetImageServicePropertiesAsync();

                if (properties != null)
                    AllowRasterFunction = properties.AllowRasterFunction;

                Notify("IsConnected");
                return IsConnected;
            }
            catch (Exception ex)
            {
                ConnectionMessage = ex.Message;
                return false;
            }
        }

        public override async Task<bool> DrawAsync(DocumentViewDto viewDto, MapSpatialParametersDto mspDto, Action<GeoImage> drawAction)
        {
            if (!IsConnected)
                return false;
            if (!IsVisible)
                return false;
            var image = await GetMapImageAsync(viewDto, mspDto);
            // IsRemoved is checked after the await, so an image that arrives after the layer was
            // removed is dropped.
            if (image == null || IsRemoved)
                return false;
            drawAction(image);
            return true;
        }

        protected override async Task<Layer> CreateRuntimeLayer()
        {
            // Returns null while offline, so no runtime layer is created.
            if (NetworkMonitor.Disconnected())
                return null;

            // Without a portal the raster is built straight from the service URL.
            if (PortalUri == null)
            {
                var imageServiceRaster = new ImageServiceRaster(ServiceUri);
                RuntimeLayer = new RasterLayer(imageServiceRaster);
                return RuntimeLayer;
            }

            var portal = await AfcSession.PortalManager.GetRuntimePortalAsync(PortalUri);
            // When the portal can't be resolved, the existing RuntimeLayer is returned, which may
            // be null.
            if (portal == null)
                return RuntimeLayer;

            // The stored portal URI is replaced with the one the resolved portal reports.
            PortalUri = portal.Uri;
            var portalItem = await Esri.ArcGISRuntime.Portal.PortalItem.CreateAsync(portal, PortalItemId);
            RuntimeLayer = new RasterLayer(portalItem);
            return RuntimeLayer;
        }

        private async Task<GeoImage> GetMapImageAsync(DocumentViewDto viewDto, MapSpatialParametersDto mspDto)
        {
            try
            {
                if (NetworkMonitor.Disconnected() || RestImageService == null)
                    return null;
                var request = RestImageService.Export(SetUpImageParameters(viewDto, mspDto));
                var responseResult = await request;
                var result = responseResult.Content.ReadAsStreamAsync().Result;
                return await GeoImage.CreateGeoImage(result, LayerId, Transparency, viewDto.ViewportId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override Dictionary<string, object> GetProperties(AfcDocument doc)
        {
            var dict = base.GetProperties(doc);
            // The raster function flag is only reported once connected, since it is read from the
            // service during connection.
            if (IsConnected)
                AddProperty(dict, "Allow_Raster_Function", AllowRasterFunction);

            AddProperty(dict, "ProcessingTemplate", ProcessingTemplateName);
            AddProperty(dict, "ProcessingTemplateNames", RasterFunctionInfos?.Select(rfInfo => rfInfo.Name));

            return dict;
        }

        protected ExportMapParameters SetUpImageParameters(DocumentViewDto viewDto, MapSpatialParametersDto mspDto)
        {
            // The same spatial reference is used for the bounding box and the output image, so the
            // image comes back in the map's coordinate system.
            RestSpatialReference restSpatialReference = new RestSpatialReference { Wkt = mspDto.SpatialReferenceWkt };
            var parameters = new ExportMapParameters();
            parameters.BoundingBox = viewDto.Extent;
            parameters.BoundingBoxSpatialReference = restSpatialReference;
            parameters.ResponseFormat = ExportMapResponseFormat.Base64;
            parameters.ImageFormat = ExportMapImageFormat.Png32;
            parameters.ImageSpatialReference = restSpatialReference;
            // The image size is the viewport size in device pixels, width first.
            parameters.Size = new[] { viewDto.DeviceWidth, viewDto.DeviceHeight };
            // The processing template is only sent when the service allows raster functions;
            // otherwise an empty function is requested.
            parameters.RasterFunction = AllowRasterFunction ? ProcessingTemplateName: string.Empty;
            return parameters;
        }
    }
}
