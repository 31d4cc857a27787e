/*
 * Tells a feature layer apart from a table, with FeatureLayer as the default value 0.
 */
namespace ArcGISForCad.Rest.FeatureService
{
    public enum FeatureLayerType
    {
        FeatureLayer,
        Table
    }
}
