/*
 * The kinds of edit operation: add, update or delete.
 */
namespace ArcGISForCad.Rest.FeatureService
{
    internal enum OperationType
    {
        Add,
        Update,
        Delete
    }
}
