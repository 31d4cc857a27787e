/*
 * Registers the AutoCAD label commands: a prompt-driven and a dialog-driven way to generate
 * labels, plus picking and removing labels on a feature layer. The prompt path asks for a
 * non-raster layer, a field, a text size and an optional offset. It then hands these to
 * GenerateLabels, which works in one transaction: it obtains the label CAD layer, generates the
 * labels, and builds an annotation feature layer when any were created. The dialog command only
 * checks that feature layers exist before opening GenerateLabelWindow. Pick and remove prompt for
 * a layer and pass it to AfaFeatureLayerService.
 */
using System;
using ArcGISForAutoCAD.Common;
using Autodesk.AutoCAD.Runtime;
using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Services;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.ApplicationServices.Core;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.Labels
{
    public class LabelCommands
    {
        /// <summary>
        /// This hyphenated command prompts on the command line; ESRI_GenerateLabel below opens the
        /// dialog instead.
        /// </summary>
        [CommandMethod("AFA", "-ESRI_GenerateLabel", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void GenerateLabelCommand()
        {
            using (Active.AfaDoc.AcadDocument.LockDocument())
            {
                using (var helper = new CommandHelper())
                {
                    // This checks all layers, raster included; if only raster layers exist, the
                    // prompt below receives an empty list.
                    if (!Active.Map.FeatureLayers.Any())
                    {
                        helper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                        return;
                    }

                    var featureLayers = (from layer in Active.Map.FeatureLayers
                                         where layer.GeometryType != GeometryType.Raster
                                         select layer).ToList();

                    var selectedFeatureLayer = helper.PromptFeatureLayer(Strings.FeatureLayerCommands_SelectFeatureLayer, featureLayers);

                    if (selectedFeatureLayer == null || helper.Status == BufferStatus.Cancelled)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.LispError_NoFeatureLayersFound);
                        return;
                    }

                    var selectedField = GenerateLabelFactory.GetFieldSelection(Active.AfaDoc, selectedFeatureLayer);
                    if (selectedField == null)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                        return;
                    }

                    var suggestedSize = GenerateLabelFactory.SuggestTextSizeFromProjectArea(Active.AfaDoc);
                    // The size suggested from the project area is offered as the default answer; a
                    // null result means the prompt was cancelled.
                    var size = helper.PromptDouble(Strings.Command_EnterTextSize, suggestedSize, false, true);

                    if(size == null)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                        return;
                    }

                    // A zero offset is the default, kept when the offset prompt returns nothing.
                    var offset = new List<double> { 0, 0, 0 };
                    var withOffset = helper.PromptDistance(Strings.Command_EnterBasePoint, Strings.Command_EnterOffsetPoint);
                    // Unlike the dialog, the Z component of the picked distance is kept.
                    if (withOffset != null) { offset = new List<double> { withOffset.Value.X, withOffset.Value.Y, withOffset.Value.Z }; }

                    GenerateLabels(selectedFeatureLayer, selectedField, offset, size.Value);
                }
            }
        }

        /// <summary>
        /// Returns the number of labels created, and 0 both when nothing was labelled and on every
        /// failure path. The text size defaults to 5 when omitted.
        /// </summary>
        internal static int GenerateLabels(IFeatureSchema selectedFeatureLayer, IAfcField selectedField, List<double> offset, double textSize = 5)
        {
            using (var transaction = Active.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // Undo recording stays off during generation and is restored in finally.
                    Active.Database.DisableUndoRecording(true);

                    var labelLayerId = GenerateLabelFactory.GetCadLayerForLabels(Active.AfaDoc, selectedFeatureLayer.Name, selectedField.FieldName, transaction);

                    // A null id means no label CAD layer could be obtained for this layer and
                    // field.
                    if (labelLayerId == ObjectId.Null)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                        return 0;
                    }

                    //create offset
                    Vector3d? offsetVector = null;
                    // A null list passes a null vector to the factory rather than a zero vector.
                    if (offset != null)
                    {
                        offsetVector = new Vector3d(offset.ToArray());
                    }

                    var numLabelsGenerated = GenerateLabelFactory.GenerateLabels(Active.AfaDoc, selectedFeatureLayer, selectedField,
                        labelLayerId, textSize, offsetVector, transaction);

                    // The factory reports failure with -1; this method turns it into 0.
                    if (numLabelsGenerated == -1)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                        return 0;
                    }

                    DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.Command_LabelsGenerated, numLabelsGenerated));

                    // The annotation feature layer is only built when at least one label exists.
                    if (numLabelsGenerated > 0)
                    {
                        GenerateLabelFactory.GenerateAnnotationFeatureLayer(Active.AfaDoc, labelLayerId, transaction);
                    }

                    return numLabelsGenerated;
                }
                catch (Autodesk.AutoCAD.Runtime.Exception)
                {
                    // Only AutoCAD runtime exceptions are caught; any other exception propagates
                    // after the finally block has committed.
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                }
                finally
                {
                    // Committing in finally also keeps the work done before an early return.
                    transaction.Commit();

                    Active.Database.DisableUndoRecording(false);
                }
            }

            // Reached only after a caught AutoCAD exception.
            return 0;
        }

        /// <summary>
        /// The parameterless overload is the one registered as a command; passing null lets the
        /// dialog select the first non-raster layer.
        /// </summary>
        [CommandMethod("AFA", "ESRI_GenerateLabel", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void GenerateLabelWindow() => GenerateLabelWindow(null);

        public static void GenerateLabelWindow(IFeatureSchema selectedSchema = null)
        {
            if (!Active.Map.FeatureLayers.Any())
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                return;
            }

            // Blocks until the dialog closes; here the name refers to the window type, not to this
            // method.
            Application.ShowModalWindow(new GenerateLabelWindow(selectedSchema));
        }

        [CommandMethod("AFA", "ESRI_PickLabel", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void PickLabelCommand()
        {
            using (var helper = new CommandHelper())
            {
                if (!Active.Map.FeatureLayers.Any())
                {
                    helper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                    return;
                }

                // The lock covers both the layer prompt and the service call that edits the
                // drawing.
                using (Active.Document.LockDocument())
                {
                    // Unlike label generation, raster layers are offered here too.
                    var selectedFeatureLayer = helper.PromptFeatureLayer(Strings.FeatureLayerCommands_SelectFeatureLayer,
                        Active.Map.FeatureLayers);

                    // A null layer or a cancelled prompt ends the command with a cancellation
                    // message.
                    if (selectedFeatureLayer == null || helper.Status == BufferStatus.Cancelled)
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                        return;
                    }

                    AfaFeatureLayerService.Instance.PickLabel(Active.AfaDoc, selectedFeatureLayer);
                }
            }
        }

        [CommandMethod("AFA", "ESRI_RemoveLabel", CommandFlags.UsePickSet | CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void RemoveLabelCommand()
        {
            using (var helper = new CommandHelper())
            {
                if (!Active.Map.FeatureLayers.Any())
                {
                    helper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                    return;
                }

                var selectedFeatureLayer = helper.PromptFeatureLayer(Strings.FeatureLayerCommands_SelectFeatureLayer,
                    Active.Map.FeatureLayers);
                // A null layer or a cancelled prompt ends the command with a cancellation message.
                if (selectedFeatureLayer == null || helper.Status == BufferStatus.Cancelled)
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                    return;
                }

                // Unlike PickLabelCommand, no document lock is taken around this call.
                AfaFeatureLayerService.Instance.RemoveLabel(Active.AfaDoc, selectedFeatureLayer);
            }
        }

    }
}
