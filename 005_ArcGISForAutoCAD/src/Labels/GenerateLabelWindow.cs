/*
 * Collects a feature layer, one of its persisted fields, a text height and an X/Y offset in a
 * dialog, then creates labels for that layer's features in the drawing. The constructor fills the
 * layer list with non-raster layers and selects one. Changing the selected layer refills the field
 * list, and each handler recomputes through IsValidInput whether the generate button is enabled.
 * On click, the inputs are parsed with the session culture. GenerateLabelFactory is then called
 * inside one document lock and one transaction to obtain the label CAD layer, draw the labels and
 * build an annotation feature layer from them.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using System.Windows;
using System.Windows.Input;
using ArcGISForAutoCAD.Common;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.Labels
{
    public partial class GenerateLabelWindow
    {
        /// <summary>
        /// Computed once in the constructor from the project area; it is both the text box default
        /// and the fallback when the size text does not parse.
        /// </summary>
        private readonly double _suggestedSize;

        public GenerateLabelWindow(IFeatureSchema selectedSchema = null)
        {
            InitializeComponent();

            // Enter only closes the dialog; it does not generate labels.
            KeyDown += (sender, args) =>
            {
                if (args.Key == Key.Enter)
                {
                    Close();
                }
            };

            //suggest text size
            _suggestedSize = GenerateLabelFactory.SuggestTextSizeFromProjectArea(Active.AfaDoc);
            // Must follow the assignment above, otherwise the size box would show 0.
            SetDefaultHeightSize();

            var displayableLayers = Active.Map.FeatureLayers.Where(layer => layer.GeometryType != GeometryType.Raster);
            foreach (var layer in displayableLayers)
            {
                FeatureLayerComboBox.Items.Add(layer);
            }

            if (!FeatureLayerComboBox.Items.IsEmpty)
            {
                // A schema passed by the caller takes precedence over the first listed layer.
                FeatureLayerComboBox.SelectedItem = selectedSchema ?? FeatureLayerComboBox.Items[0];
            }

            // Stays disabled until a layer and one of its fields are selected.
            GenerateLabelButton.IsEnabled = IsValidInput();
        }

        private bool IsValidInput()
        {
            // All four must hold; the field box is disabled when the chosen layer has no persisted
            // fields, which keeps the button off.
            return FeatureLayerComboBox.SelectedItem != null
                   && FieldNameComboBox.SelectedItem != null
                   && !string.IsNullOrWhiteSpace(SizeTextBox.Text)
                   && FieldNameComboBox.IsEnabled;
        }

        private void AutoCheckButton_OnClick(object sender, RoutedEventArgs e)
        {
            SetDefaultHeightSize();
        }

        private void FeatureLayerComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Cleared first so fields of the previously selected layer do not linger; the layer is
            // then looked up again by its display name.
            FieldNameComboBox.Items.Clear();
            var layerName = FeatureLayerComboBox.SelectedItem.ToString();
            // Only fields with ShouldPersist are offered as label sources.
            foreach (var field in Active.Map.GetFeatureLayer(layerName).Fields.Where(f => f.ShouldPersist))
            {
                FieldNameComboBox.Items.Add(field);
            }

            if (!FieldNameComboBox.Items.IsEmpty)
            {
                FieldNameComboBox.IsEnabled = true;
                FieldNameComboBox.SelectedIndex = 0;
                FieldNameComboBox.ToolTip = null;
            }
            else
            {
                FieldNameComboBox.IsEnabled = false;
                // The tooltip tells the user why the field box is disabled.
                FieldNameComboBox.ToolTip = Strings.GenerateLabel_NoSupportedFieldsFound;
            }

            GenerateLabelButton.IsEnabled = IsValidInput();
        }

        private void FieldNameComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            GenerateLabelButton.IsEnabled = IsValidInput();
        }

        private void GenerateLabelButton_Click(object sender, RoutedEventArgs e)
        {
            // TryParse leaves 0 on failure, so empty or invalid X/Y text means no shift on that
            // axis; Z is always 0 here.
            double x = 0, y = 0;
            double.TryParse(XPointTextBox.Text, System.Globalization.NumberStyles.Any, AfcSession.CurrentSession.CurrentCulture, out x);
            double.TryParse(YPointTextBox.Text, System.Globalization.NumberStyles.Any, AfcSession.CurrentSession.CurrentCulture, out y);

            var offset = new Vector3d(x, y, 0);

            //get size
            double size = 0;
            // A negative height such as -2.5 becomes 2.5; text such as "abc" resets the box to the
            // suggested size and uses that value.
            if (double.TryParse(SizeTextBox.Text, System.Globalization.NumberStyles.Any, AfcSession.CurrentSession.CurrentCulture, out size))
            {
                size = Math.Abs(size);
            }
            else
            {
                //reset to default if we can't parse our current value
                SetDefaultHeightSize();
                size = _suggestedSize;
            }

            //get feature layer name
            var selectedFeatureLayerName = FeatureLayerComboBox.SelectedItem.ToString();

            //get field name
            var selectedFieldName = new InsensitiveComparisonString(FieldNameComboBox.SelectedItem.ToString());

            //obtain currently selected feature layer from document
            var selectedFeatureLayer = Active.AfaDoc.Map.GetFeatureLayer(selectedFeatureLayerName);

            //obtain field from selected feature layer
            var selectedField = selectedFeatureLayer.Fields.FirstOrDefault(f => f.FieldName.Equals((string)selectedFieldName));

            // If no field name matches, selectedField stays null and a null field name is passed
            // on. The lock is needed because the database is edited from a dialog event rather
            // than from the command itself.
            using (Active.AfaDoc.AcadDocument.LockDocument())
            {
                using (var transaction = Active.Database.TransactionManager.StartTransaction())
                {
                    try
                    {
                        // Undo recording stays off for the whole generation; the finally block
                        // turns it back on.
                        Active.Database.DisableUndoRecording(true);

                        //first let's get our selected label layer
                        var labelLayerId = GenerateLabelFactory.GetCadLayerForLabels(Active.AfaDoc,
                                                   selectedFeatureLayerName, selectedField?.FieldName, transaction);

                        // A null id means no label layer could be obtained; the early return still
                        // runs the finally block, which commits and restores undo.
                        if (labelLayerId == ObjectId.Null)
                        {
                            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                            return;
                        }

                        var numLabelsGenerated = GenerateLabelFactory.GenerateLabels(Active.AfaDoc, selectedFeatureLayer, selectedField,
                            labelLayerId, size, offset, transaction);

                        // The factory reports failure with -1 rather than a count.
                        if (numLabelsGenerated == -1)
                        {
                            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                            return;
                        }

                        DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.GenerateLabel_Command_LabelsSuccessfullyGenerated, numLabelsGenerated));

                        // Runs even when zero labels were created, unlike
                        // LabelCommands.GenerateLabels, which checks for a positive count.
                        GenerateLabelFactory.GenerateAnnotationFeatureLayer(Active.AfaDoc, labelLayerId, transaction);
                    }
                    catch (Exception)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                    }
                    finally
                    {
                        // Committing in finally keeps whatever was written before an exception or
                        // an early return.
                        transaction.Commit();

                        Active.Database.DisableUndoRecording(false);

                        // Both refreshes make the new labels visible while the modal dialog is
                        // still open.
                        Autodesk.AutoCAD.ApplicationServices.Core.Application.UpdateScreen();
                        Active.AfaDoc.AcadDocument.Editor.UpdateScreen();
                    }
                }
            }
        }

        private void PickPoint_OnClick(object sender, RoutedEventArgs e)
        {
            using (var helper = new CommandHelper())
            {
                // If the prompt yields no value, GetValueOrDefault gives 0 for X and Y.
                var offsetPoint = helper.PromptDistance(Strings.Common_SelectBasePoint, Strings.Common_SelectOffsetPoint);
                // The "R" format round-trips the double, so parsing it back with the same culture
                // on click recovers the same value.
                XPointTextBox.Text = offsetPoint.GetValueOrDefault().X.ToString("R", AfcSession.CurrentSession.CurrentCulture);
                YPointTextBox.Text = offsetPoint.GetValueOrDefault().Y.ToString("R", AfcSession.CurrentSession.CurrentCulture);
            }
        }

        private void SetDefaultHeightSize()
        {
            // Uses the same culture as the parsing in GenerateLabelButton_Click, so the decimal
            // separator matches.
            SizeTextBox.Text = _suggestedSize.ToString(AfcSession.CurrentSession.CurrentCulture);
        }
    }
}
