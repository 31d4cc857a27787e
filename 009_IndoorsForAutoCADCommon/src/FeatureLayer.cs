namespace IndoorsForAutoCAD.Common
{
    /// <summary>
    /// Properties of a drawing's feature layer as the feature-layer service reports them.
    /// </summary>
    public struct FeatureLayer
    {
        public string Name { get; set; }
        public GeometryType GeometryType { get; set; }
        public string TypeField { get; set; }
        public string FeatureLayerType { get; set; }
    }
}
