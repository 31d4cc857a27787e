/*
 * Lists the kinds of input a mask can allow: any, integer or decimal.
 */
namespace ArcGISForCad.UI.Common.DependencyProperties
{
    public enum MaskType
    {
        Any,
        Integer,
        Decimal
    }
}
