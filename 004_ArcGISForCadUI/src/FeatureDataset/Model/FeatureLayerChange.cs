/*
 * Value type summarizing one feature layer: its name, Z, M and curve support, and the counts of
 * added, deleted and updated features. All setters are internal.
 */
namespace ArcGISForCad.UI.FeatureDataset.Model
{
    public struct FeatureLayerChange
    {
        public string LayerName { get; internal set; }
        public bool SupportsZ { get; internal set; }
        public bool SupportsM { get; internal set; }
        public bool SupportsCurves { get; internal set; }
       
        public int Additions { get; internal set; }
        public int Deletions { get; internal set; }
        public int Updates { get; internal set; }
    }
}
