/*
 * Serializable snapshots of a web image layer and its nested sub layers, used to save a layer and
 * rebuild it later, for example through the raster service layer's DTO constructor. The public
 * constructors copy state from live layers. The private JSON constructors let Newtonsoft create
 * empty instances and fill the properties during deserialization.
 */
using System;
using System.Collections.Generic;
using ArcGISForCad.Common;
using ArcGISForCad.CommonData;
using ArcGISForCad.Document;
using ArcGISForCad.Map;
using Newtonsoft.Json;
using Esri.ArcGISRuntime.Mapping;
using Newtonsoft.Json.Linq;

namespace ArcGISForCad.Layers.MapLayers
{
    public sealed class SubLayerDto
    {
        public InsensitiveComparisonString Name { get; set; }
        public long ServiceId { get; set; }
        public bool Visible { get; set; }
        public List<SubLayerDto> SubLayers { get; set; } = new List<SubLayerDto>();

        /// <summary>
        /// Sub layers are copied recursively, so the whole tree under this sub layer is captured.
        /// </summary>
        public SubLayerDto(AfcWebImageSubLayer subLayer)
        {
            Name = subLayer.Name;
            Visible = subLayer.IsVisible;
            ServiceId = subLayer.ServiceId;
            foreach (var subSubLayer in subLayer.WebImageSubLayers)
                SubLayers.Add(new SubLayerDto(subSubLayer));
        }

        /// <summary>
        /// Private so that only deserialization creates a SubLayerDto without a source sub layer.
        /// </summary>
        [JsonConstructor]
        private SubLayerDto()
        {

        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }


    public sealed class AfcWebImageLayerDto
    {
        public bool Dynamic { get; set; }
        public int LayerId { get; set; }
        public AfcLayerTypeEnum LayerType { get; set; }
        public string Name { get; set; }
        public string PortalItemId { get; set; }
        public Uri PortalUri { get; set; }
        public string ProcessingTemplateName { get; set; }
        public Uri SourceUri { get; set; }
        public int Transparency { get; set; }
        public int Version { get; set; }
        public bool Visible { get; set; }
        public List<SubLayerDto> SubLayers { get; set; } = new List<SubLayerDto>();

        public AfcWebImageLayerDto(AfcWebImageLayer layer)
        {
            Transparency = layer.Transparency;
            Dynamic = layer.Dynamic;
            // Snapshot format version, set to 1 for every DTO built from a layer.
            Version = 1;
            Visible = layer.IsVisible;
            SourceUri = layer.ServiceUri;
            Name = layer.Name;
            LayerType = layer.LayerType;
            LayerId = layer.LayerId;
            PortalUri = layer.PortalUri;
            PortalItemId = layer.PortalItemId;

            // Layers other than raster service layers, and raster layers without a template, store
            // an empty string instead of null.
            ProcessingTemplateName = (layer as AfcRasterServiceLayer)?.ProcessingTemplateName ?? string.Empty;

            foreach (var subLayer in layer.SubLayers)
                SubLayers.Add(new SubLayerDto((AfcWebImageSubLayer)subLayer));
        }

        [JsonConstructor]
        private AfcWebImageLayerDto()
        {

        }
    }
}
