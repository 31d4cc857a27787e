/*
 * Defines two AutoCAD commands that add or remove text relates for chosen entities. Each takes the
 * pickfirst selection or prompts for one through a shared helper, then passes the ids to
 * RelatedText. The returned selection set becomes the new implied selection, the view is
 * regenerated and the count is written to the command line.
 */
using System.Linq;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.FeatureLayer.RelateText
{
    public static class RelateTextCommands
    {
        /// <summary>
        /// Uses the implied selection when its status is OK and otherwise prompts the user. It
        /// returns null if the prompt does not end OK or anything throws, so callers read null as
        /// no usable selection.
        /// </summary>
        private static ObjectId[] PromptUserSelectionEntity(PromptSelectionResult res, bool rejectLocked = false)
        {
            ObjectId[] selectArray = null;

            try
            {
                if (res.Status == PromptStatus.OK)
                {
                    selectArray = res.Value.GetObjectIds();
                }
                else
                {
                    // Duplicates are not allowed, and objects outside the current space and
                    // paper-space viewports are refused. Locked-layer objects are refused only
                    // when rejectLocked is set, and only in this prompt path, not for implied ids.
                    var selectOptions =
                        new PromptSelectionOptions
                        {
                            AllowDuplicates = false,
                            MessageForAdding = Strings.RelatedText_SelectEntities,
                            MessageForRemoval = Strings.RelatedText_SkippedEntities,
                            RejectObjectsOnLockedLayers = rejectLocked,
                            RejectObjectsFromNonCurrentSpace = true,
                            RejectPaperspaceViewport = true
                        };

                    var selectIds = Active.Editor.GetSelectionIds(selectOptions, null, out var status);
                    if (status == PromptStatus.OK)
                    {
                        selectArray = selectIds.ToArray();
                    }
                }
            }
            catch
            {
                selectArray = null;
            }

            return selectArray;
        }

        /// <summary>
        /// NoPaperSpace keeps the command from running in paper space.
        /// </summary>
        [CommandMethod("AFA", "ESRI_RelateText", CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker)]
        public static void RelateText()
        {
            var ed = Active.Document.Editor;
            long outputCount = 0L;

            // use implied selection
            var objectIds = PromptUserSelectionEntity(ed.SelectImplied(), true);
            if (objectIds != null)
            {
                // use selection
                if (objectIds.Length > 0)
                {
                    // The returned set is disposed when this block ends, after its ids have been
                    // set as the implied selection, so the output stays selected when the command
                    // finishes.
                    using (var outputSS = RelatedText.AddRelates(objectIds))
                    {
                        if (outputSS != null)
                        {
                            outputCount = outputSS.Count;
                            ed.SetImpliedSelection(outputSS);

                            ed.Regen();
                        }
                    }
                }

                // outputCount stays 0 when RelatedText returns null.
                DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.RelatedText_StatusMessage, outputCount));
            }
            else
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.RelatedText_NoEntities);
            }
        }

        [CommandMethod("AFA", "ESRI_RemoveTextRelate", CommandFlags.Redraw | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker)]
        public static void RemoveTextRelate()
        {
            var ed = Active.Document.Editor;
            long outputCount = 0L;

            // use implied selection
            var objectIds = PromptUserSelectionEntity(ed.SelectImplied(), true);
            if (objectIds != null)
            {
                // use selection
                if (objectIds.Length > 0)
                {
                    using (var outputSS = RelatedText.RemoveRelates(objectIds))
                    {
                        if (outputSS != null)
                        {
                            outputCount = outputSS.Count;
                            ed.SetImpliedSelection(outputSS);

                            ed.Regen();
                        }
                    }
                }

                DisplayMessageService.CommandLineMessageService.WriteMessage(string.Format(Strings.RelatedText_RemoveStatusMessage, outputCount));
            }
            else
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.RelatedText_NoEntities);
            }
        }
    }
}
