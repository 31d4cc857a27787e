/*
 * Carries the outcome of publishing a feature service: a success flag, error texts, the service
 * and layer creation responses, and the resulting portal item.
 */
using System.Collections.Generic;
using ArcGISForCad.Portal;
using ArcGISForCad.Rest.FeatureService;

namespace ArcGISForCad.Sharing
{
    public class AfcFeatureServicePublishResponse
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public string PortalItemSharingOptionsError { get; set; }
        public FeatureServiceCreateResponse FeatureServiceCreateResponse { get; set; }
        public List<LayerDefinitionCreateResponse> LayerDefinitionCreateResponses { get; set; }
        public AfcPortalItem PortalItem { get; set; }
    }
}
