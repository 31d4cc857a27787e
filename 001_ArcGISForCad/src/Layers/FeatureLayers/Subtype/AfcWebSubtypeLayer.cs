using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System.Windows.Media;

namespace ArcGISForCad.Layers.FeatureLayers.Subtype
{
    /// <summary>
    /// A Sub Layer of an Agol Web Feature Layer
    /// </summary>
    public class AfcWebSubtypeLayer : AfcDocumentSubtypeLayer
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AfcWebSubtypeLayer"/> class for an Agol Feature Drawing.
        /// </summary>
        /// <param name="template">A data transfer object containing the properties of the sub layer</param>
        /// <param name="baseFeatureLayer">The Feature Layer</param>
        /// <param name="propertyTemplateCollection">A collection of layer templates.</param>
        internal AfcWebSubtypeLayer(AfcWebSubtypeLayerDto template, AfcWebFeatureLayer baseFeatureLayer,
            AfcFeatureLayerPropertyTemplateCollection? propertyTemplateCollection = null) : base(template, baseFeatureLayer)
        {
            Color = template.Color;
            SubLayerId = template.LayerId;

            // A property template matched by description and geometry type takes priority over the
            // symbol stored in the DTO.
            var featureLayerPropertyTemplate = propertyTemplateCollection?.GetFeatureLayerPropertyTemplate(template.Description, GeometryType);


            if (featureLayerPropertyTemplate != null)
            {
                _symbol = new AfcFeatureLayerSymbol(featureLayerPropertyTemplate.CadLayerName, featureLayerPropertyTemplate.SymbolType, featureLayerPropertyTemplate.SymbolDescriptor);
            }
            else
            {
                _symbol = new AfcFeatureLayerSymbol(template.AssignedSymbolLayerName,
                                                    template.AssignedSymbolType,
                                                    template.AssignedSymbolDescriptor);
            }

            // A missing layer name falls back to "ESRI_<parent name>_<subtype name>", e.g.
            // "ESRI_Pipes_Main".
            if (_symbol.LayerName == null)
            {
                _symbol.LayerName = DefaultSymbolName;
            }
        }

        /// <summary>
        /// Gets the color.
        /// </summary>
        /// <value>The color.</value>
        public Color Color { get; }

        /// <summary>
        /// Unlocked when the parent is not a web feature layer.
        /// </summary>
        public bool IsLocked => (Parent as AfcWebFeatureLayer)?.IsLocked ?? false;

        public override IFeatureLayerSymbol Symbol
        {
            get => _symbol ??= new AfcFeatureLayerSymbol(DefaultSymbolName); set
            {
                if (!string.IsNullOrWhiteSpace(value.LayerName))
                    _symbol = value;
            }
        }

        /// <summary>
        /// Hides the base DefaultSymbolName; the base getter and IsDefaultSymbolName still use the
        /// name without the "ESRI" prefix.
        /// </summary>
        private string DefaultSymbolName => string.Join("_", "ESRI", Parent.Name, Name);
    }
}
