using System;
using System.Collections.Generic;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.MapLayers;

namespace ArcGISForCad.Services
{
    /// <summary>
    /// The host's actions on the map and image layers of a document.
    /// </summary>
    public interface IMapLayerService
    {
        Action<AfcDocument, string> AddAsWebFeatureLayer { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>, int> AdjustTransparency { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>> ExtractLayer { get; }
        Action<AfcDocument, AfcWebImageLayer> IdentifyLayer { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>> RedrawLayers { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>> RemoveLayers { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>, bool> SetDynamic { get; }
        Action<AfcDocument, AfcRasterServiceLayer, string> SetProcessingTemplateName { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebImageSubLayer>, bool> SetSubLayerVisibility { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>, bool> SetVisibility { get; }
        Action<AfcDocument, IReadOnlyList<AfcWebImageLayer>> ZoomToLayers { get; }
    }
}
