/*
 * Represents one node in a web image layer's sublayer tree, built recursively either from runtime
 * layer contents or from a saved DTO. Both constructors number the nodes in depth-first order
 * through a counter passed by reference, so a parent is numbered before its children. Visibility
 * is observable and can be restored from a DTO by matching names level by level, and property
 * export walks the same tree.
 */
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.CoordinateSystem;
using static ArcGISForCad.Layers.AfcLayer;

namespace ArcGISForCad.Layers.MapLayers
{
    public sealed class AfcWebImageSubLayer : AfcSubLayer
    {
        private readonly List<AfcWebImageSubLayer> _webImageSubLayers;
        private bool _visible;

        internal AfcWebImageSubLayer(Esri.ArcGISRuntime.Mapping.ILayerContent layerContent, ref int index, AfcLayer parent)
        {
            Name = layerContent.Name;
            CanChangeVisible = layerContent.CanChangeVisibility;
            _visible = layerContent.IsVisible;
            // The counter is shared across the whole tree: a first sublayer with children B and C,
            // followed by D, gives ids 0, 1, 2 and 3.
            SubLayerId = index;
            // Content that is not an ArcGIS sublayer keeps ServiceId at 0.
            if (layerContent is Esri.ArcGISRuntime.Mapping.ArcGISSublayer arcGISSublayer) ServiceId = arcGISSublayer.Id;
            Parent = parent;
            _webImageSubLayers = new List<AfcWebImageSubLayer>();
            index += 1;
            foreach (var content in layerContent.SublayerContents)
            {
                // Children receive the top-level layer as their parent, not this sublayer.
                var webImageSubLayer = new AfcWebImageSubLayer(content, ref index, parent);
                _webImageSubLayers.Add(webImageSubLayer);
            }
        }

        internal AfcWebImageSubLayer(SubLayerDto dto, ref int index, AfcLayer parent)
        {
            Name = dto.Name;
            // A sublayer restored from a DTO is never marked as able to change visibility.
            CanChangeVisible = false;
            _visible = dto.Visible;
            SubLayerId = index;
            ServiceId = dto.ServiceId;
            Parent = parent;
            _webImageSubLayers = new List<AfcWebImageSubLayer>();
            index += 1;
            foreach (var content in dto.SubLayers)
            {
                var webImageSubLayer = new AfcWebImageSubLayer(content, ref index, parent);
                _webImageSubLayers.Add(webImageSubLayer);
            }
        }

        public bool CanChangeVisible { get; }
        public bool IsFeatureLayer { get; set; }
        public bool IsVisible { get => _visible; set { Set("IsVisible", ref _visible, value); } }
        public long ServiceId { get; }
        public override Esri.ArcGISRuntime.Geometry.SpatialReference SourceSpatialReference { get; set; }
        public override IReadOnlyList<AfcSubLayer> SubLayers => _webImageSubLayers;
        public IReadOnlyList<AfcWebImageSubLayer> WebImageSubLayers { get => _webImageSubLayers; }

        internal override void AddProperties(IDictionary<string, object> properties)
        {
            // Keys embed SubLayerId, so sublayer 2 adds "Sublayer_2_Name", "Sublayer_2_Visible"
            // and "Sublayer_2_SourceSpRef"; children then add their own keys.
            AddProperty(properties, "Sublayer_" + SubLayerId.ToString() + "_Name", Name);
            AddProperty(properties, "Sublayer_" + SubLayerId.ToString() + "_Visible", IsVisible);
            AddProperty(properties, "Sublayer_" + SubLayerId.ToString() + "_SourceSpRef", SourceSpatialReference?.ToDisplayString());
            foreach (var subLayer in SubLayers)
            {
                subLayer.AddProperties(properties);
            }
        }

        internal void UpdateVisibilityFromDto(List<SubLayerDto> dto)
        {
            // The DTO entry is matched by name, and if several share a name the first one is used.
            var subLayerDto = dto?.FirstOrDefault(s => object.Equals(s.Name, Name));
            // With no matching entry, this sublayer and all its children keep their current
            // visibility.
            if (subLayerDto == null) return;
            IsVisible = subLayerDto.Visible;

            foreach (var subLayer in SubLayers.OfType<AfcWebImageSubLayer>())
            {
                // Children are matched only against the matched entry's own sublayer list, so
                // names are compared level by level.
                subLayer.UpdateVisibilityFromDto(subLayerDto.SubLayers);
            }
        }
    }
}
