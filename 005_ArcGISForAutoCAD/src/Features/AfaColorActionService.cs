using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;

using Autodesk.AutoCAD.Colors;
using System.Windows.Forms;

namespace ArcGISForAutoCAD.Features
{
    /// <summary>
    /// Color action service for ArcGIS for AutoCAD
    /// </summary>
    public class AfaColorActionService : IColorActionService
    {
        /// <summary>
        /// ColorActionService instance.
        /// </summary>
        public static AfaColorActionService Instance => new Lazy<AfaColorActionService>(LazyThreadSafetyMode.ExecutionAndPublication).Value;

        /// <summary>
        /// Returns null when the dialog is cancelled, otherwise a Tuple of the display name and the
        /// ACI index as a string.
        /// </summary>
        public System.Func<object> PickColor => _pickColor;

        private object _pickColor()
        {
            var colorDlgNew = new Autodesk.AutoCAD.Windows.ColorDialog();
            if (colorDlgNew.ShowDialog() != DialogResult.OK)
            {
                return null;
            }
            var acolor = colorDlgNew.Color;

            // Only the ACI index is kept, so a true colour or colour book pick yields whatever
            // index the Color reports, not its RGB.
            var colorString = acolor.ColorIndex.ToString();
            var colorID = new Tuple<string, string>(acolor.ColorNameForDisplay, colorString);
            return colorID;
        }

        /// <summary>
        /// Returns null when no color condition exists or its value is blank, so the caller can
        /// fall back to the layer condition.
        /// </summary>
        internal static List<int> GetColorByColorCondition(AfcDocumentFeatureLayer docLayer)
        {
            var colorActionService = AfaColorActionService.Instance;
            // Source "62" is the DXF group code for colour number; only the first such condition
            // is used.
            var condition = docLayer.FilterExpression.Conditions
                .OfType<ArcGISForCad.Common.FeatureLayer.Condition.Condition>()
                .FirstOrDefault(x => (string)x.Source == "62");
            if (condition == null)
            {
                // This layer has nothing specified for color, so we get random color & it's defined by default layer properties
                return null;
            }

            var conditionValue = condition.TargetValue.ToString(CultureInfo.InvariantCulture);
            if (string.IsNullOrWhiteSpace(conditionValue))
            {
                return null;
            }
            var conditionDto = ConditionDto.Instance.RequestDto("Color");
            var converter = conditionDto.Item2;
            // A suggested value key such as a colour name is mapped to its ACI value; anything
            // else is passed through as typed.
            var convertedValue = converter.SuggestedValues.ContainsKey(conditionValue) ? converter.SuggestedValues[conditionValue] : conditionValue;
            // An unparseable or out-of-range value gives an empty list, not null, so the caller's
            // fallbacks are skipped.
            return colorActionService.GetRgbaFromAci(convertedValue);
        }
        
        /// <summary>
        /// Uses the colour of the drawing layer named by the first usable value of the "8" (layer
        /// name) condition; null when there is none or the layer does not exist.
        /// </summary>
        internal static List<int> GetColorByLayerCondition(AfaDocument afaDoc, Transaction transaction, AfcDocumentFeatureLayer docLayer)
        {
            // See if we can look up the color value from a cad layer using query definition
            var condition = docLayer.FilterExpression.Conditions
                .OfType<ArcGISForCad.Common.FeatureLayer.Condition.Condition>()
                .FirstOrDefault(x => (string)x.Source == "8");
            // Wildcard "*" and layer "0" are skipped because they name no specific layer; for
            // "*,0,Roads" the lookup uses "Roads".
            var firstPredicateParameter = condition?.TargetValue.ToString(CultureInfo.InvariantCulture).Split(',').FirstOrDefault(s => s != "*" && s != "0");
            if (!string.IsNullOrWhiteSpace(firstPredicateParameter))
            {
                var cadLayer = CadLayerUtilities.GetLayer(afaDoc.AcadDocument.Database, (InsensitiveComparisonString)firstPredicateParameter, transaction);
                if (cadLayer != null)
                {
                    var cadLayerColor = cadLayer.Color;
                    var red = cadLayerColor.ColorValue.R;
                    var green = cadLayerColor.ColorValue.G;
                    var blue = cadLayerColor.ColorValue.B;
                    var alpha = cadLayerColor.ColorValue.A;
                    return new List<int>(4) { Convert.ToInt32(red), Convert.ToInt32(green), Convert.ToInt32(blue), Convert.ToInt32(alpha) };
                }
            }
            return null;
        }

        /// <summary>
        /// Gets the color for a document feature layer.
        /// </summary>
        /// <param name="afaDoc">The AFA document.</param>
        /// <param name="docLayer">The document feature layer.</param>
        /// <returns>An RGBA coded List of ints</returns>
        internal static List<int> GetColorFromDocumentFeatureLayer(AfaDocument afaDoc, AfcDocumentFeatureLayer docLayer)
        {
            // First, check the color condition
            var colorList = GetColorByColorCondition(docLayer);
            // Order matters: an explicit colour condition wins over the layer's colour, and a
            // random colour is the last resort.
            if (colorList == null)
            {
                // An open-close transaction is enough because the layer is only read.
                using (var transaction = afaDoc.AcadDocument.TransactionManager.StartOpenCloseTransaction())
                {
                    try
                    {
                        // Cascade color condition missed. Then check layer condition.
                        colorList = GetColorByLayerCondition(afaDoc, transaction, docLayer);
                    }
                    finally
                    {
                        // Committing in finally ends the read-only transaction without an abort
                        // even if the lookup throws.
                        transaction.Commit();
                    }
                }
            }
            return colorList ?? GetRandomColor();
        }

        internal static List<int> GetRandomColor()
        {
            var trueRandomColor = AfcWebFeatureLayer.RandomColor;
            // Alpha is always fully opaque.
            return new List<int>(4) { trueRandomColor.R, trueRandomColor.G, trueRandomColor.B, 255 };
        }
        /// <summary>
        /// Get the RGBA values from an AutoCAD Color Index (ACI) value
        /// </summary>
        /// <param name="convertedValue">The ACI value.</param>
        /// <returns>An RGBA coded List of ints, empty if the value is not a valid ACI value</returns>
        public List<int> GetRgbaFromAci(IConvertible convertedValue)
        {
            // Convert.ToInt16 throws on text that is not a number or on overflow; any failure
            // returns an empty list.
            try
            {
                var color = Color.FromColorIndex(ColorMethod.ByAci, Convert.ToInt16(convertedValue)).ColorValue;
                return new List<int>(4) { color.R, color.G, color.B, color.A };
            }
            catch
            {
                return new List<int>();
            }
        }
    }
}
