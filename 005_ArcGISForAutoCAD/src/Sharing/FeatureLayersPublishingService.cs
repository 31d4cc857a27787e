using System.Collections.Generic;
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
        /// for publishing; the features themselves are sent later by synchronizing.
        /// </summary>
        public Task<AfcFeatureServicePublishResponse> ShareAsFeatureServiceAsync(AfaDocument afaDoc,
            IReadOnlyList<AfcDocumentFeatureLayer> layers, IReadOnlyList<AfcDocumentFeatureLayer> additionalLayers,
            FeatureServiceItemSharingOptions options) =>
            AfcPortal.ShareAsFeatureServiceAsync(afaDoc, options);
    }
}
