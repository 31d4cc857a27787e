/*
 * Walks a user through attaching text labels to a field of features. PickLabel prompts for
 * features of a schema, then calls PickTextLabel once per feature. PickTextLabel zooms to and
 * highlights that feature and asks for a single TEXT or MTEXT entity. Each pick's outcome lands in
 * the shared static LabelStatus, set either from the prompt status or by the keyword handler.
 * PickLabel's loop reads it after every call to decide whether to label, remove, skip, go back or
 * stop.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using System;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.Highlighter;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Labels
{
    internal static class LabelPicker
    {
        private const string BackKeyword = "Back";

        private const string ExitKeyword = "eXit";

        private const string RemoveKeyword = "Remove";

        private const string SkipKeyword = "Skip";

        /// <summary>
        /// Built once in the static constructor as a single-entity selection carrying the four
        /// keywords, and shared by every pick.
        /// </summary>
        private static readonly PromptSelectionOptions SelectionOptions;

        /// <summary>
        /// Limits picks to entities whose DXF type is TEXT or MTEXT; the comma-separated value
        /// matches either type.
        /// </summary>
        private static readonly SelectionFilter SelectionSet;

        static LabelPicker()
        {
            SelectionOptions = new PromptSelectionOptions { SingleOnly = true };
            foreach (var keyword in new[] { BackKeyword, ExitKeyword, RemoveKeyword, SkipKeyword })
                SelectionOptions.Keywords.Add(keyword);
            // A keyword ends the pick with its status; PickTextLabel swallows the exception and keeps the status.
            SelectionOptions.KeywordInput += (sender, e) =>
            {
                // Keyword text is matched to an enum member ignoring case, so "eXit" becomes
                // LabelStatus.Exit; each keyword name must also exist as a LabelStatus member or
                // Enum.Parse throws.
                LabelStatus = (LabelStatus)Enum.Parse(typeof(LabelStatus), e.Input, true);
                throw new OperationCanceledException(e.Input);
            };
            SelectionSet = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "TEXT,MTEXT") });
        }

        /// <summary>
        /// Holds the last pick's outcome; it is written by the keyword handler and by
        /// PickTextLabel, and read by PickLabel right after each call.
        /// </summary>
        public static LabelStatus LabelStatus { get; private set; }

        public static void PickLabel(IFeatureSchema featureSchema, IAfcField field, bool readOnlyLayer,
            AfaDocument afaDoc, Transaction transaction)
        {
            using (var commandHelper = new CommandHelper())
            {
                // Features whose text-value field names already include this field are dropped, so
                // the loop only walks features not yet tied to a text value for it.
                var features = commandHelper
                    .PromptFeatures(featureSchema, transaction, out var promptStatus)
                    .Select(id => new AfaCadFeature(id, afaDoc, featureSchema, transaction))
                    .Where(t => !t.TextValuePropertyFieldNames.Contains(field.FieldName))
                    .ToArray();
                if (promptStatus != PromptStatus.OK)
                {
                    CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                    return;
                }

                if (features.Length == 0)
                {
                    CommandLineMessageService.WriteMessage(string.Format(Strings.PickLabel_NoFeaturesFound,
                        field.FieldName));
                    return;
                }

                // num is the index of the current feature and only moves through the cases below,
                // so a status without a case, such as BadSelection, prompts the same feature
                // again.
                var num = 0;
                while (num < features.Length)
                {
                    var afaCadFeature = features[num];
                    var value = PickTextLabel(afaCadFeature, field.FieldName, afaDoc);
                    switch (LabelStatus)
                    {
                        case LabelStatus.Selected:
                        {
                            num++;
                            // The label text is the feature's attribute for this field when
                            // present, else the field's default value.
                            var text = afaCadFeature.Attributes.ContainsKey(field.FieldName)
                                ? afaCadFeature.Attributes[field.FieldName]
                                : field.DefaultValue;
                            afaCadFeature.CreateLabel(field, value, text,
                                featureSchema.SupportsFeatureEdits, transaction);
                            // A read-only layer or field keeps only the label; otherwise the
                            // feature's attribute values are saved.
                            if (readOnlyLayer || field.ReadOnly)
                            {
                                afaCadFeature.SaveLabels(featureSchema, transaction);
                            }
                            else
                            {
                                afaCadFeature.SaveAttributes(featureSchema, transaction);
                            }
                        }
                            break;
                        case LabelStatus.Back:
                            // At the first feature Back stays at index 0 and prompts it again;
                            // with three features, Back at index 2 returns to index 1.
                            if (num > 0)
                            {
                                num--;
                            }
                            break;
                        case LabelStatus.Skip:
                            num++;
                            break;
                        case LabelStatus.Exit:
                            return;
                        case LabelStatus.Remove:
                            afaCadFeature.RemoveFieldLabel(field.FieldName, featureSchema, transaction);
                            num++;
                            break;
                    }
                }
            }
        }

        private static ObjectId PickTextLabel(AfaCadFeature feature, string fieldName, AfaDocument afaDoc)
        {
            // This transaction is committed in the finally block on every path, including when a
            // keyword throws out of the prompt.
            using (var transaction = afaDoc.AcadDocument.TransactionManager.StartTransaction())
            {
                try
                {
                    using (var labelPickingHighlighter = new LabelPickingHighlighter(feature, fieldName, transaction))
                    {
                        var extents3d = feature.GetExtents(transaction);
                        // Points, or features without extents, zoom on the highlighter's anchor
                        // point; other features zoom to their extents with a factor of 1.5.
                        if (!extents3d.HasValue || feature.IsPoint())
                        {
                            afaDoc.AcadDocument.Editor.Zoom(labelPickingHighlighter.AnchorPoint, 1.0);
                        }
                        else
                        {
                            afaDoc.AcadDocument.Editor.Zoom(extents3d.Value, 1.5);
                        }

                        var selectionId = Active.Editor.GetSelectionId(SelectionOptions, SelectionSet, out var status);
                        switch (status)
                        {
                            // A cancelled prompt ends the whole labelling loop as Exit.
                            case PromptStatus.Cancel:
                                LabelStatus = LabelStatus.Exit;
                                break;
                            case PromptStatus.OK:
                                LabelStatus = LabelStatus.Selected;
                                break;
                            default:
                                LabelStatus = LabelStatus.BadSelection;
                                break;
                        }

                        // Only a successful pick yields an entity id; Exit and BadSelection return
                        // ObjectId.Null.
                        return LabelStatus == LabelStatus.Selected ? selectionId : ObjectId.Null;
                    }
                }
                catch
                {
                    // ignored
                }
                finally
                {
                    transaction.Commit();
                }
            }

            // Reached when the catch swallowed an exception, including the
            // OperationCanceledException thrown for a keyword, in which case LabelStatus keeps the
            // value the handler set.
            return ObjectId.Null;
        }
    }
}
