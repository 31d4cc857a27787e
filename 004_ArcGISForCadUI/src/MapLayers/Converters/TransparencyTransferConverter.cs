/*
 * Multi-value converter that packs a list of web image layers and a transparency value into one
 * Tuple. The first value may be a single layer or an observable collection of layers, from which
 * only web image layers are kept. The second value is parsed as a number and rounded to an int.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Collections.ObjectModel;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.MapLayers;
using System.Windows.Data;

namespace ArcGISForCad.UI.MapLayers.Converters
{
    class TransparencyTransferConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            AfcWebImageLayer wmsImageLayer;
            List<AfcWebImageLayer> wmsLayers;

            wmsImageLayer = values[0] as AfcWebImageLayer;
            if (wmsImageLayer == null)
            {
                // If the first value is neither a single layer nor such a collection, the list in
                // the tuple is null.
                wmsLayers = (values[0] as ObservableCollection<AfcLayer>)?.OfType<AfcWebImageLayer>().ToList();
            }
            else
            {
                wmsLayers = new List<AfcWebImageLayer>() { wmsImageLayer };
            }

            // Parsed from its text, so both a number and a numeric string work. Convert.ToInt32
            // rounds half to even: 50.5 becomes 50, and 50.6 becomes 51.
            double intensity = double.Parse(values[1].ToString());

            return new Tuple<List<AfcWebImageLayer>, int>(wmsLayers, System.Convert.ToInt32(intensity));
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
