using System.Linq;
using ArcGISForCad.Common;
using ArcGISForCad.UI.FeatureDataset.ViewModel;

namespace ArcGISForCad.UI.FeatureDataset.Converters
{
    internal static class FieldExtractor
    {
        /// <summary>
        /// The field cell of a row's item array whose field is named by the column; null when none is.
        /// </summary>
        public static FieldsViewModel FromItemArray(object[] itemArray, InsensitiveComparisonString columnName) =>
            itemArray.OfType<FieldsViewModel>().FirstOrDefault(x => Equals(x.Field.FieldName, columnName));
    }
}
