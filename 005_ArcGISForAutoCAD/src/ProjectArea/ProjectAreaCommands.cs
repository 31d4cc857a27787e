/*
 * Registers the AutoCAD commands that set, list, show and zoom to the document's project area.
 * ESRI_ProjectArea prompts for a keyword and dispatches to a helper; when no area exists yet, it
 * skips that prompt and asks only how to set one. Setting an area reads a view extent, two picked
 * corners or the default world box, then stores it on the active map and redraws the transient
 * outline if one already exists. Cancelled prompts return null, which falls through the switches
 * and only prints a message.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Common;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;

namespace ArcGISForAutoCAD.ProjectArea
{
    public class ProjectAreaCommands
    {
        #region Fields

        private const string FromPointsKeywordName = "Area";
        private const string FromViewKeywordName = "View";
        private const string FromWorldKeywordName = "World";
        private const string ListKeywordName = "List";
        private const string SetKeywordName = "Set";
        private const string ShowKeywordName = "Visible";
        private const string ZoomKeywordName = "Zoom";

        #endregion Fields

        #region Methods

        /// <summary>
        /// The flags keep the command out of the block editor and paper space and leave no undo
        /// marker.
        /// </summary>
        [Autodesk.AutoCAD.Runtime.CommandMethod(
                "AFA", "ESRI_ProjectArea",
                Autodesk.AutoCAD.Runtime.CommandFlags.NoUndoMarker |
                Autodesk.AutoCAD.Runtime.CommandFlags.NoBlockEditor |
                Autodesk.AutoCAD.Runtime.CommandFlags.NoPaperSpace)]
        public void ProjectAreaCommand()
        {
            // With no project area yet, go straight to setting one.
            if (Active.AfaDoc.ProjectArea is null)
            {
                SetProjectArea();
                return;
            }

            // A null result from a cancelled prompt reaches the default case and does nothing
            // further.
            var command = FetchCommandString();
            switch (command)
            {
                case ZoomKeywordName:
                    ZoomToProjectArea();
                    break;

                case SetKeywordName:
                    SetProjectArea();
                    break;

                case ShowKeywordName:
                    ShowProjectArea();
                    break;

                case ListKeywordName:
                    ListProjectArea();
                    break;

                default:
                    break;
            }
        }

        [Autodesk.AutoCAD.Runtime.CommandMethod(
                "AFA", "ESRI_Zoom",
                Autodesk.AutoCAD.Runtime.CommandFlags.NoUndoMarker |
                Autodesk.AutoCAD.Runtime.CommandFlags.NoBlockEditor |
                Autodesk.AutoCAD.Runtime.CommandFlags.NoPaperSpace)]
        public void ZoomToProjectArea()
        {
            // Also reached through the Zoom keyword of ESRI_ProjectArea; with no project area it
            // returns without changing the view.
            var boundingBox = Active.AfaDoc.ProjectArea;
            if (boundingBox is null)
            {
                return;
            }

            Active.Editor.Zoom(boundingBox);

            // Recomputes the drawing extents with a best fit after the zoom.
            Active.Database.UpdateExt(true);
        }

        /// <summary>
        /// Offers the List, Set, Zoom and Visible keywords and refuses an empty reply. Returns the
        /// chosen keyword, or null after printing the cancel message.
        /// </summary>
        private static string FetchCommandString()
        {
            var commandArguments = new PromptKeywordOptions("")
            {
                Message = ""
            };
            commandArguments.Keywords.Add(ListKeywordName);
            commandArguments.Keywords.Add(SetKeywordName);
            commandArguments.Keywords.Add(ZoomKeywordName);
            commandArguments.Keywords.Add(ShowKeywordName);
            commandArguments.AllowNone = false;

            var userInput = Active.Editor.GetKeywords(commandArguments);
            if (userInput.Status != PromptStatus.OK)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return null;
            }

            return userInput.StringResult;
        }

        /// <summary>
        /// Uses the same prompt pattern as FetchCommandString to ask where the new area comes from:
        /// View, Area (picked corners) or World.
        /// </summary>
        private static string FetchSetOption()
        {
            var commandArguments = new PromptKeywordOptions("")
            {
                Message = "from "
            };
            commandArguments.Keywords.Add(FromViewKeywordName);
            commandArguments.Keywords.Add(FromPointsKeywordName);
            commandArguments.Keywords.Add(FromWorldKeywordName);
            commandArguments.AllowNone = false;

            var userInput = Active.Editor.GetKeywords(commandArguments);
            if (userInput.Status != PromptStatus.OK)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return null;
            }

            return userInput.StringResult;
        }

        private static void ListProjectArea()
        {
            // A missing or NaN box prints the generic error. Otherwise the corners print as min
            // then max, so a box from 0,0 to 100,50 prints as "0,0  100,50".
            var boundingBox = Active.AfaDoc.ProjectArea;
            if (boundingBox is null || boundingBox.IsNan())
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
            }
            else
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage($"{boundingBox.XMin},{boundingBox.YMin}  {boundingBox.XMax},{boundingBox.YMax}");
            }
        }

        private static void SetProjectArea()
        {
            var optionOutcome = FetchSetOption();
            switch (optionOutcome)
            {
                case FromViewKeywordName:
                    SetProjectAreaFromView();
                    break;

                case FromPointsKeywordName:
                    SetProjectAreaFromPickPoints();
                    break;

                case FromWorldKeywordName:
                    // World resets the area to the default bounding box instead of reading
                    // geometry from the drawing.
                    Active.Map.SetProjectArea(ArcGISForCad.Common.BoundingBox.DefaultBoundingBox);
                    if (Active.AfaDoc.DrawnProjectArea is not null)
                    {
                        Active.AfaDoc.DrawProjectAreaTransient();
                    }

                    break;

                default:
                    break;
            }

            // These messages print whatever option came back, including after a cancelled prompt.
            if (Active.Map.IsUnknownWkt)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.ProjectArea_DefaultCoordinateSystemWarning);
            }

            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Finished);
        }

        private static void SetProjectAreaFromPickPoints()
        {
            // Cancelling either corner prompt falls through to the cancel message at the end.
            var promptPoint1 = new PromptPointOptions("\n" + Strings.Extents_FirstCorner + ": ");
            var point1Result = Active.Editor.GetPoint(promptPoint1);
            if (point1Result.Status == PromptStatus.OK)
            {
                var point1 = point1Result.Value;

                // GetCorner rubber-bands a rectangle from the first point while the second is
                // picked.
                point1Result = Active.Editor.GetCorner("\n" + Strings.Extents_SecondCorner + ": ", point1);
                if (point1Result.Status == PromptStatus.OK)
                {
                    var point2 = point1Result.Value;
                    // Seeding the extents with the first point and adding both points makes corner
                    // order irrelevant. Picking 10,20 then 0,5 yields min 0,5 and max 10,20, which
                    // is then converted to a bounding box in the map's coordinate system.
                    var screenPoint = new Extents3d(point1, point1);
                    screenPoint.AddPoint(point1);
                    screenPoint.AddPoint(point2);
                    var areaBBox = screenPoint.ToBoundingBox(Active.AfaDoc.Map.Wkt);

                    Active.Map.SetProjectArea(areaBBox);

                    // The outline is redrawn only when a drawn outline already exists, so setting
                    // an area does not create one.
                    if (Active.AfaDoc.DrawnProjectArea is not null)
                    {
                        Active.AfaDoc.DrawProjectAreaTransient();
                    }

                    // Returning here skips the cancel message that closes the method.
                    return;
                }
            }

            DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
        }

        private static void SetProjectAreaFromView()
        {
            Active.Map.SetProjectArea(Active.AfaDoc.CurrentViewportDto.Extent);
            if (Active.AfaDoc.DrawnProjectArea is not null)
            {
                Active.AfaDoc.DrawProjectAreaTransient();
            }
        }

        private static void ShowProjectArea()
        {
            // Any answer other than true, including no answer, sets the area to hidden.
            var userInput = CommandHelper.PromptTrueFalse();

            // Assignment must occur _before_ drawing on the following line
            Active.AfaDoc.IsProjectAreaVisible = userInput == true;
            Active.AfaDoc.ShowProjectArea(Active.AfaDoc.IsProjectAreaVisible);
        }

        #endregion Methods
    }
}
