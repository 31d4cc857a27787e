/*
 * Holds the data a feature layer is described by. AfcFeatureLayerPropertyTemplate carries a
 * layer's name, symbol and filter settings. DocumentFeatureLayerDto carries its fields, subtypes,
 * filter and domain collection. WebFeatureLayerDto adds service, portal, edit-capability and
 * branch-version data. New DocumentFeatureLayerDto instances take their starting values from the
 * shared DefaultDto, and assigning DomainCollection pushes that collection down to each subtype in
 * the list at that moment.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.FeatureService;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Layers.FeatureLayers
{
    public class AfcFeatureLayerPropertyTemplate
    {
        public InsensitiveComparisonString CadLayerName { get; set; } = "";
        public string DefinitionExpression { get; set; } = "";
        public GeometryType GeometryType { get; set; }
        public string Name { get; set; } = "";
        public string SymbolDescriptor { get; set; } = "";
        public string SymbolType { get; set; } = AfcFeatureLayerSymbol.DefaultSymbolTypeValue;
    }

    public class DocumentFeatureLayerDto
    {
        private DomainCollection _domainCollection;

        public string AssignedSymbolType { get; set; } = AfcFeatureLayerSymbol.DefaultSymbolTypeValue;
        
        /// <summary>
        /// Each instance starts from DefaultDto. The Select(...).ToList() calls build new lists, so
        /// adding to or removing from this instance's Fields or Subtypes leaves DefaultDto's lists
        /// unchanged. SubtypeField is not set here.
        /// </summary>
        public DocumentFeatureLayerDto()
        {
            Handle = string.Copy(DefaultDto.Handle);
            GeometryType = DefaultDto.GeometryType;
            FilterExpression = DefaultDto.FilterExpression.DeepClone();
            Fields = DefaultDto.Fields.Select(f => f.DeepClone()).ToList();
            Subtypes = DefaultDto.Subtypes.Select(f => f.DeepClone()).ToList();
        }

        /// <summary>
        /// Builds the shared default directly instead of copying DefaultDto, because DefaultDto is
        /// itself being created by this call. The bool parameter only gives it a signature
        /// different from the public constructor.
        /// </summary>
        private DocumentFeatureLayerDto(bool ignoreMe)
        {
            Handle = string.Empty;
            SubtypeField = string.Empty;
            GeometryType = GeometryType.Point;
            FilterExpression = new Common.FeatureLayer.Condition.AndCondition();
            Fields = new List<AfcFieldDto>();
            Subtypes = new List<AfcDocumentSubtypeLayerDto>();
        }
        public static DocumentFeatureLayerDto DefaultDto { get; } = new DocumentFeatureLayerDto(true);

        public List<AfcFieldDto> Fields { get; set; }
        public Common.FeatureLayer.Condition.CompositeCondition FilterExpression { get; set; }
        public GeometryType GeometryType { get; set; }
        public string Handle { get; set; }
        public string SymbolLayerName { get; set; }
        public string SourceDrawingInfo { get; set; }
        public string SourceTypes { get; set; }
        public string SubtypeField { get; set; }
        public string AssignedSymbolDescriptor { get; set; }
        public List<AfcDocumentSubtypeLayerDto> Subtypes { get; set; }

        internal DomainCollection DomainCollection
        {
            get => _domainCollection;
            // Subtypes must be non-null when this is set. Subtypes added to the list afterwards do
            // not receive the collection until it is assigned again.
            set
            {
                _domainCollection = value;
                foreach (var st in Subtypes)
                {
                    st.DomainCollection = value;
                }
            }
        }
    }

    public class WebFeatureLayerDto : DocumentFeatureLayerDto
    {
        public EditCapabilities Capabilities { get; set; }
        public Common.EditTimeInfo EditTrackingInfo { get; set; }
        public bool HasZ { get; set; }
        public bool HasM { get; set; }
        public bool HasCurves { get; set; }
        public bool SupportsBranchVersions { get; set; }

        // web layer metadata
        public string Name { get; set; }
        public string PortalItemId { get; set; }
        public Uri PortalUri { get; set; }
        public EditCapabilities ServiceCapabilities { get; set; }
        public Uri ServiceUri { get; set; }
        public string ObjectIdFieldName { get; set; }
        /// <summary>
        /// Hides the base Subtypes with a list of a different element type. Code working through a
        /// DocumentFeatureLayerDto reference, including the DomainCollection setter, reads the base
        /// list, not this one.
        /// </summary>
        public new List<AfcWebSubtypeLayerDto> Subtypes { get; set; }
        public bool SupportsCustomSublayers { get; set; }

        // web portal
        public string DefinitionExpression { get; set; }
        public InsensitiveComparisonString BranchName { get; set;  }
    }

}
