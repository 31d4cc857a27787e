/*
 * Extends the base sharing options with settings for publishing CAD feature layers as a feature
 * service. Name, portal and layers are set at construction, and the remaining settings start with
 * publishing defaults.
 */
using System.Collections.Generic;
using ArcGISForCad.CommonData.Rest;
using ArcGISForCad.Portal;
using ArcGISForCad.Layers.FeatureLayers;

namespace ArcGISForCad.Sharing
{
    public class FeatureServiceItemSharingOptions : PortalItemSharingOptions
    {
        public string SupportedQueryFormats { get; set; } = "HTML,JSON";
        public bool AddEditFields { get; set; } = true;
        public bool EnableZDefaults { get; set; } = true;
        public double DefaultZ { get; set; }
        public bool ViewOnWeb { get; set; }
        /// <summary>
        /// Recomputed on each read from PublishingExtensions rather than stored.
        /// </summary>
        public string EditCapabilities => PublishingExtensions.CreateCapabilitiesString(true);
        public IReadOnlyList<AfcDocumentFeatureLayer> Layers { get; }
        public bool OpenAsWebMap { get; set; } = true;

        public FeatureServiceItemSharingOptions(string name, AfcPortal portal,
            IReadOnlyList<AfcDocumentFeatureLayer> layers)
        {
            Name = name;
            Portal = portal;
            Layers = layers;
        }
    }
}
