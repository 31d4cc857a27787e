/*
 * Empty type that holds no data and has only a parameterless constructor.
 */
namespace ArcGISForCad.Templates
{
    public class AfcSymbol
    {
        public AfcSymbol()
        {
        }
    }
}
