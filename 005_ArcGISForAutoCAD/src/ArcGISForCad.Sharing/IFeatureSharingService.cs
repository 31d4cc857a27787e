using System.Collections.Generic;
using System.Threading.Tasks;
using ArcGISForCad.Document;
using ArcGISForCad.Layers.FeatureLayers;

namespace ArcGISForCad.Sharing
{
    /// <summary>
    /// Publishes a document's feature layers as a feature service.
    /// </summary>
    public interface IFeatureSharingService
    {
        Task<AfcFeatureServicePublishResponse> ShareAsFeatureServiceAsync(AfcDocument doc,
            IReadOnlyList<AfcDocumentFeatureLayer> featureLayers, IReadOnlyList<AfcDocumentFeatureLayer> additionalLayers);
    }
}
