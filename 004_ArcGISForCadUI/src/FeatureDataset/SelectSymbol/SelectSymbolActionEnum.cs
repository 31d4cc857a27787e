/*
 * Enumeration-style action values. Only Cancel, with value 0, is defined here, and the public
 * constructor allows other values to be created.
 */
using ArcGISForCad.Common;

namespace ArcGISForCad.UI.FeatureDataset.SelectSymbol
{
    public class SelectSymbolActionEnum : Enumeration
    {
        public static readonly SelectSymbolActionEnum Cancel = new SelectSymbolActionEnum(0, "Cancel");

        public SelectSymbolActionEnum(int value, InsensitiveComparisonString displayName)
            : base(value, displayName)
        {
        }
    }
}
