using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Portal;
using ArcGISForCad.Sharing;

namespace ArcGISForAutoCAD.Sharing
{
    /// <summary>
    /// Publishes drawing feature layers as a new feature service on the options' portal.
    /// </summary>
    internal class FeatureLayersPublishingService
    {
        public static FeatureLayersPublishingService Instance { get; } = new FeatureLayersPublishingService();

        /// <summary>
        /// The service and its layers are created from the options, which carry the layers chosen
        /// for publishing; when that succeeds, the response is processed: the layers become the
        /// service's web layers and their features are sent by synchronizing.
        /// </summary>
        public async Task<AfcFeatureServicePublishResponse> ShareAsFeatureServiceAsync(AfaDocument afaDoc,
            IReadOnlyList<AfcDocumentFeatureLayer> layers, IReadOnlyList<AfcDocumentFeatureLayer> additionalLayers,
            FeatureServiceItemSharingOptions options)
        {
            var response = await AfcPortal.ShareAsFeatureServiceAsync(afaDoc, options);
            // Whether subtypes are moved is worked out before the response is processed, because
            // it depends on the layers' subtype and source type state.
            if (response.Success)
                await AfaFeatureSharingService.Instance.ProcessPublishResponse(afaDoc, layers, response,
                    layers.Any(g => g.SubtypeField != null && g.SourceTypes == null));
            return response;
        }
    }
}
