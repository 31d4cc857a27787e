/*
 * Column data types: float, integer, small integer and nvarchar text.
 */
namespace ArcGISForCad.Rest.FeatureService
{
    public enum ActualType
    {
        Float,
        Int,
        SmallInt,
        Nvarchar
    }
}
