using ArcGISForCad.Common;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using System.Linq;

namespace ArcGISForCad.Layers.FeatureLayers.Subtype
{
    /// <summary>
    /// An AFC cad drawing subtype layer
    /// </summary>
    /// <seealso cref="AfcSubLayer" />
    public class AfcDocumentSubtypeLayer : AfcSubtypeLayer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AfcDocumentSubtypeLayer" /> class for an Autocad drawing.
        /// </summary>
        /// <param name="template">A data transfer object containing the properties of the sub layer</param>
        /// <param name="baseFeatureLayer">The Feature Layer</param>
        internal AfcDocumentSubtypeLayer(AfcDocumentSubtypeLayerDto template, AfcFeatureLayer baseFeatureLayer) : base(
            template.Handle, baseFeatureLayer)
        {
            SubLayerId = template.LayerId;

            Name = template.Description;

            var domains = template.DomainCollection;

            // The template filter is cloned so later edits to the template don't change this
            // layer; without one the empty AndCondition is kept.
            FilterExpression = template.FilterExpression?.DeepClone() ?? FilterExpression;
            // Reading base.Symbol creates the lazy default symbol first, so these three
            // assignments overwrite its properties.
            base.Symbol.LayerName = template.AssignedSymbolLayerName;
            base.Symbol.SymbolDescriptor = template.AssignedSymbolDescriptor;
            base.Symbol.SymbolType = template.AssignedSymbolType ?? AfcFeatureLayerSymbol.DefaultSymbolTypeValue;

            foreach (var item in baseFeatureLayer.Fields)
            {
                var field = SubtypeFields[item.FieldName];
                if (field == null)
                    continue;

                field.ReadOnly = item.ReadOnly;
                field.FieldLength = item.FieldLength;
                // Unlike UpdateFieldsFromParent, a parent domain here always replaces the
                // subtype's domain.
                if (item.Domain != null) field.Domain = item.Domain;
                if (item.DefaultValue != null && field.DefaultValue == null) field.DefaultValue = item.DefaultValue;
            }

            //Update with user fields from the template
            foreach (var item in template.Fields)
            {
                var field = SubtypeFields[item.FieldName];
                if (field == null)
                    continue;

                // Template fields run after parent fields so user values win; an empty DomainName
                // clears the domain, and a missing domain collection also leaves it null.
                field.Domain = string.IsNullOrEmpty(item.DomainName) ? null : domains?.Domains[item.DomainName];

                if (item.DefaultValue != null && !Equals(field.DefaultValue, item.DefaultValue))
                    field.DefaultValue = item.DefaultValue;
            }
        }
    }
}
