namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    /// <summary>
    /// The feature layer last selected in either feature layer list (document or web).
    /// </summary>
    internal static class FeatureDatasetViewModel
    {
        public static FeatureLayerViewModel SelectedBaseFeatureLayer { get; set; }
    }
}
