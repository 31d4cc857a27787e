/*
 * Defines the transfer objects that carry a subtype sublayer's description, fields, filter, symbol
 * settings and handle, with a web variant that adds a color and a name. Both expose DeepClone,
 * which copies the fields and the filter expression one by one and falls back to the default
 * symbol type when none is set.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Layers.FeatureLayers.Subtype
{
    public class AfcWebSubtypeLayerDto : AfcDocumentSubtypeLayerDto, IDeepCloneable<AfcWebSubtypeLayerDto>
    {
        public System.Windows.Media.Color Color { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// This hides the base DeepClone rather than overriding it, so a call through an
        /// AfcDocumentSubtypeLayerDto reference returns a base copy without Color and Name.
        /// </summary>
        public new AfcWebSubtypeLayerDto DeepClone() => new AfcWebSubtypeLayerDto
        {
            Handle = Handle,
            Description = string.Copy(Description),
            Fields = Fields.Select(f => f.DeepClone()).ToList(),
            FilterExpression = FilterExpression?.DeepClone(),
            Color = Color,
            Name = Name != null ? string.Copy(Name) : null,
            AssignedSymbolDescriptor = AssignedSymbolDescriptor != null ? string.Copy(AssignedSymbolDescriptor) : null,
            AssignedSymbolLayerName = AssignedSymbolLayerName != null ? string.Copy(AssignedSymbolLayerName) : null,
            AssignedSymbolType = AssignedSymbolType != null ? string.Copy(AssignedSymbolType) : AfcFeatureLayerSymbol.DefaultSymbolTypeValue,
        };
    }

    public class AfcDocumentSubtypeLayerDto : IDeepCloneable<AfcDocumentSubtypeLayerDto>
    {
        public CompositeCondition? FilterExpression { get; set; }

        public int LayerId { get; set; }

        public string? AssignedSymbolDescriptor { get; set; }
        public string? AssignedSymbolLayerName { get; set; }

        /// <summary>
        /// Internal, so only code in this assembly sets it. AfcDocumentSubtypeLayer looks up field
        /// domains in it by name.
        /// </summary>
        internal DomainCollection? DomainCollection { get; set; }

        /// <summary>
        /// DomainCollection is shared by reference, not copied, and a null Description becomes an
        /// empty string.
        /// </summary>
        public AfcDocumentSubtypeLayerDto DeepClone() => new AfcDocumentSubtypeLayerDto
        {
            Handle = Handle,
            Description = Description != null ? string.Copy(Description) : "",
            DomainCollection = DomainCollection,
            Fields = Fields.Select(f => f.DeepClone()).ToList(),
            FilterExpression = FilterExpression?.DeepClone(),
            AssignedSymbolDescriptor = AssignedSymbolDescriptor != null ? string.Copy(AssignedSymbolDescriptor) : null,
            AssignedSymbolLayerName = AssignedSymbolLayerName != null ? string.Copy(AssignedSymbolLayerName) : null,
            AssignedSymbolType = AssignedSymbolType != null ? string.Copy(AssignedSymbolType) : AfcFeatureLayerSymbol.DefaultSymbolTypeValue

        };

        public string Description { get; set; } = string.Empty;

        public List<AfcFieldDto> Fields { get; set; } = new List<AfcFieldDto>();

        /// <summary>
        /// Defaults to the integer 1 when no handle is assigned.
        /// </summary>
        public IConvertible Handle { get; set; } = 1;

        public string AssignedSymbolType { get; set; } = AfcFeatureLayerSymbol.DefaultSymbolTypeValue;
    }
}
