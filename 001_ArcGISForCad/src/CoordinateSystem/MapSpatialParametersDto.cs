/*
 * Carries a map's spatial reference WKT together with its datum transformation collection, both
 * stored as given without validation or copying.
 */
namespace ArcGISForCad.CoordinateSystem
{
    public sealed class MapSpatialParametersDto
    {
        public string SpatialReferenceWkt { get; private set; }
        public DatumTransformationCollection DatumTransformationCollection { get; private set; }

        public MapSpatialParametersDto(string spatialReferenceWkt, DatumTransformationCollection collection)
        {
            SpatialReferenceWkt = spatialReferenceWkt;
            DatumTransformationCollection = collection;
        }
    }
}
