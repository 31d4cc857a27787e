/*
 * Supplies one data-grid cell's value from a row's object array. The multi-binding passes the row
 * array first and the cell second, and the cell's column header selects the field that
 * FieldExtractor.FromItemArray reads.
 */
using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Data;

namespace ArcGISForCad.UI.FeatureDataset.Converters
{
    
    internal class ItemArrayConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values[0] is not object[] rwItemArray) return null;
            if (values[1] is not DataGridCell dataGridCell) return null;
            // A header that is not an InsensitiveComparisonString becomes null at the "as" cast
            // below.
            object columnName = dataGridCell.Column.Header;
            return FieldExtractor.FromItemArray(rwItemArray, columnName as ArcGISForCad.Common.InsensitiveComparisonString);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }  
}
