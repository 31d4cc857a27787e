/*
 * Maps a layer name to a symbol type and a symbol descriptor, all held as case-insensitive
 * comparison strings, with "Automatic" as the default symbol type.
 */
using ArcGISForCad.Common;

namespace ArcGISForCad.Layers.FeatureLayers
{
    public class AfcFeatureLayerSymbol : Interface.IFeatureLayerSymbol
    {
        public AfcFeatureLayerSymbol()
        {
            LayerName = "";
            SymbolType = DefaultSymbolTypeValue;
            SymbolDescriptor = "";
        }

        /// <summary>
        /// The base name serves as both the layer name and the symbol descriptor.
        /// </summary>
        public AfcFeatureLayerSymbol(string baseName)
        {
            LayerName = baseName;
            SymbolDescriptor = baseName;
            SymbolType = DefaultSymbolTypeValue;
        }

        public AfcFeatureLayerSymbol(string layerName, string assignedSymbolType, string assignedSymbolDescriptor)
        {
            LayerName = layerName;
            // A null symbol type becomes empty here, not the "Automatic" default.
            SymbolType = assignedSymbolType ?? string.Empty;
            SymbolDescriptor = assignedSymbolDescriptor ?? string.Empty;
        }

        public InsensitiveComparisonString SymbolType { get; set; }
        public InsensitiveComparisonString SymbolDescriptor { get; set; }
        public InsensitiveComparisonString LayerName { get; set; } 

        internal static readonly string DefaultSymbolTypeValue = "Automatic";
    }
}
