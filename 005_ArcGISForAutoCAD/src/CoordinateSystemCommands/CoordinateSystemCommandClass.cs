/*
 * Lets the user change the drawing map's coordinate system, either through a modal selector dialog
 * or through command-line keywords. CoordinateSystemCommand is the entry point for both registered
 * command names. It reads CMDNAMES and sends the hyphen-prefixed form to ExecuteCommandLine;
 * otherwise it shows the dialog and applies the chosen WKT. The command-line Set and Import
 * keywords both go through AssignCoordinateSystem, which treats integer text as a WKID and
 * anything else as a file to import. After a successful change the document is marked modified,
 * and the drawn project area is redrawn as a transient if one exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Locators;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.Common;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using ArcGISForCad.UI.CoordinateSystem.ViewModels;

namespace ArcGISForAutoCAD.CoordinateSystemCommands
{
    /// <summary>
    /// Holds no instance state. The keyword constants below are both the options offered at the
    /// prompt and the switch labels, so renaming one changes what the user must type.
    /// </summary>
    public class CoordinateSystemCommandClass
    {
        /// <summary>
        /// The list keyword name
        /// </summary>
        const string ListKeywordName = "List";

        /// <summary>
        /// The remove keyword name
        /// </summary>
        const string RemoveKeywordName = "Remove";

        /// <summary>
        /// The set action keyword name
        /// </summary>
        const string SetKeywordName = "Set";

        /// <summary>
        /// The import keyword name
        /// </summary>
        const string ImportKeywordName = "Import";

		/// <summary>
		/// The coordinate system selector command
		/// </summary>
		[CommandMethod("AFA", "-ESRI_CoordinateSystem", CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "ESRI_CoordinateSystem", CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public void CoordinateSystemCommand()
        {
            // Clear the Locator result if you are using a AEC Native Locator
            LocatorCommands.ClearLocationResult(Common.Active.AfaDoc);

            // First verify if we are in a command line call vs a menu/toolbar call.
            if (Application.GetSystemVariable("CMDNAMES").ToString().StartsWith("-", StringComparison.Ordinal))
            {
                // CMDNAMES holds the running command's name, so a leading hyphen means
                // -ESRI_CoordinateSystem was entered; that form is handled only by the keyword
                // prompt and the dialog is never shown.
                ExecuteCommandLine();
                return;
            }

            // Checked before the dialog is built, so a map that cannot take a new WKT never shows
            // the selector.
            if (Active.Map.CanChangeWkt == false)
            {
                CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_ChangeRemoveNotSupported_WebFeatureLayers);
                return;
            }

            // Grab GEODATA if it exists
            var activeEpsgCode = AutoCadCoordinateSystem.GetEPSGCodeFromGeoDataObject(Active.AfaDoc);

            var selectorView = new CoordinateSystemSelectorView();
            // The view model receives the view's Close method, which lets it end the modal dialog
            // it is bound to.
            var context = new CoordinateSystemPileViewModel(selectorView.Close, activeEpsgCode);

            selectorView.DataContext = context;
            // ShowModalWindow blocks until the window closes, so the view model's result
            // properties are final when read below.
            Application.ShowModalWindow(selectorView);

            // An empty or whitespace-only WKT is the only sign of cancelling; nothing tells apart
            // a cancel from a dialog that produced no WKT.
            if (string.IsNullOrWhiteSpace(context.ResultantWkt))
            {
                // User hit 'Cancel'
                CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return;
            }

            // Only when SetSpatialReference reports success is anything else changed; on failure
            // just the generic error is printed.
            if (Active.Map.SetSpatialReference(context.ResultantWkt))
            {
                Active.AfaDoc.MarkAsModified();
                // The project area is replaced by the dialog's bounding box after the new spatial
                // reference is in place.
                Active.Map.SetProjectArea(context.ResultantBoundingBox);

                if (Active.AfaDoc.DrawnProjectArea != null)
                {
                    // If the drawn PA is not "visible" nothing happens
                    Active.AfaDoc.DrawProjectAreaTransient();
                }

                CommandLineMessageService.WriteMessage(Strings.Command_Finished);

                if (Active.Map.HasWebImageLayers)
                {
                    // The redraw runs on a thread-pool task that is not awaited, so the command
                    // returns, with Command_Finished already printed, before drawing ends.
                    Task.Run(() => Active.AfaDoc.DrawAll(true));
                }
            }
            else
            {
                CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
            }
        }

        /// <summary>
        /// Handles the hyphen-prefixed command: prompts for one keyword, runs the matching branch
        /// and reports each outcome on the command line.
        /// </summary>
        public void ExecuteCommandLine()
        {
            // The helper is disposed once the prompt and the chosen branch have finished.
            using (var commandHelper = new CommandHelper())
            {
                // When the map cannot change its WKT this list stays empty, so no keyword, not
                // even List, is offered.
                var optionList = new List<string>();

                // Only add remove, set or import if the current project supports reassigning WKT
                if (Active.Map.CanChangeWkt)
                {
                    optionList.Add(RemoveKeywordName);
                    optionList.Add(SetKeywordName);
                    optionList.Add(ImportKeywordName);
                    optionList.Add(ListKeywordName);
                }

                // A null result is how the helper reports a cancelled prompt.
                var promptResult = commandHelper.PromptSortedStringOptions("", optionList);

                if (promptResult == null)
                {
                    // User cancelled
                    CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                }

                // A null result matches no case, so after the cancel message the switch does
                // nothing.
                switch (promptResult)
                {
                    case SetKeywordName:
                        {
                            // First off check if we even allow maps to mass-change WKT
                            if (Active.Map.CanChangeWkt == false)
                            {
                                CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_ChangeRemoveNotSupported_WebFeatureLayers);
                                return;
                            }

                            var getWkidOrFilePromptOptions = new PromptStringOptions(Strings.CoordinateSystemCommands_EnterFileNameOrWKID);

                            // Any text is accepted here; AssignCoordinateSystem decides whether it
                            // is a WKID or a file name.
                            var gettedWkidOrFile = Active.Editor.GetString(getWkidOrFilePromptOptions);
                            if (gettedWkidOrFile.Status != PromptStatus.OK)
                            {
                                return;
                            }

                            if (AssignCoordinateSystem(gettedWkidOrFile.StringResult, out string errorMsg))
                            {
                                Active.AfaDoc.MarkAsModified();
                                CommandLineMessageService.WriteMessage(Strings.Command_Finished);
                                // The redraw is requested by queuing the ESRI_RedrawMapLayers
                                // command on the document instead of drawing here.
                                Active.AfaDoc.AcadDocument.SendCommand("ESRI_RedrawMapLayers", silent: true);
                                return;
                            }
                            else
                            {
                                CommandLineMessageService.WriteMessage(errorMsg);
                            }

                            break;
                        }
                    case ListKeywordName:
                        ListCurrent();
                        break;
                    case RemoveKeywordName:
                        {
                            // The checks run in order: map not editable, no current WKT, web
                            // layers present, then RemoveWkt itself; the first one that fails
                            // picks the message.
                            if (!Active.Map.CanChangeWkt)
                            {
                                CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_ChangeRemoveNotSupported_WebFeatureLayers);
                            }
                            else
                            {
                                if (string.IsNullOrEmpty(Active.Wkt))
                                {
                                    CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_No_WKT_found);
                                }
                                else if (Active.Map.HasWebLayers)
                                {
                                    CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_OnlyChangeSupported);
                                }
                                else if (Active.Map.RemoveWkt())
                                {
                                    Active.AfaDoc.MarkAsModified();

                                    if (Active.AfaDoc.DrawnProjectArea != null)
                                    {
                                        // If the drawn PA is not "visible" nothing happens
                                        Active.AfaDoc.DrawProjectAreaTransient();
                                    }

                                    CommandLineMessageService.WriteMessage(Strings.CoordinateSystemCommands_RemoveSuccess);
                                }
                                else
                                {
                                    CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_RemoveNotSupported);
                                }
                            }
                            break;
                        }
                    case ImportKeywordName:
                        {
                            // First grab GEODATA if val found then convert WKT
                            int epsgCode = AutoCadCoordinateSystem.GetEPSGCodeFromGeoDataObject(Active.AfaDoc);
                            // A zero or negative code means GEODATA gave no usable coordinate
                            // system.
                            if (epsgCode > 0)
                            {
                                // The code is passed as text so it takes AssignCoordinateSystem's
                                // WKID branch; for example 2263 becomes "2263" and is then checked
                                // with IsSupportedWkid.
                                if (AssignCoordinateSystem(Convert.ToString(epsgCode), out string errorMsg))
                                {
                                    Active.AfaDoc.MarkAsModified();
                                    CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_ImportSuccessfully);
                                    Active.AfaDoc.AcadDocument.SendCommand("ESRI_RedrawMapLayers", silent: true);
                                }
                                else
                                {
                                    CommandLineMessageService.WriteMessage(errorMsg);
                                }
                            }
                            else
                            {
                                CommandLineMessageService.WriteMessage(Strings.CoordinateSystem_NoSupportGEODATACoordinateSystemFound);
                            }
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Returns true when the map took the new coordinate system, otherwise false with
        /// errorString holding a localized message. Text that int.TryParse accepts, such as "4326"
        /// or "-1", takes the WKID route; anything else, including "4326.0" or null, is treated as
        /// a file path. Only the file branch sits inside the try.
        /// </summary>
        internal static bool AssignCoordinateSystem(string newValue, out string errorString)
        {
            // Stays empty on every success path.
            errorString = "";
            if (int.TryParse(newValue, out int outputWkid))
            {
                // The user typed a WKID.
                if (!Active.Map.IsSupportedWkid(outputWkid))
                {
                    errorString = Strings.CoordinateSystem_InvalidWKID;
                    return false;
                }

                if (Active.Map.SetSpatialReference(outputWkid))
                {
                    if (Active.AfaDoc.DrawnProjectArea != null)
                    {
                        // If the drawn PA is not "visible" nothing happens
                        Active.AfaDoc.DrawProjectAreaTransient();
                    }

                    return true;
                }
                else
                {
                    errorString = Strings.CoordinateSystem_UnableToCreate;
                    return false;
                }
            }

            // Treat it as a fileName
            try
            {
                string fileName = newValue;
                // File.Exists returns false for null or malformed paths as well as missing files,
                // so all of those end here as FileNotFound.
                if (!File.Exists(fileName))
                {
                    errorString = Strings.CoordinateSystem_FileNotFound;
                    return false;
                }

                if (Active.AfaDoc.ImportWkt(fileName))
                {
                    return true;
                }
                else
                {
                    errorString = Strings.CoordinateSystem_ImportFailed;
                    return false;
                }
            }
            catch (System.Exception e)
            {
                // The exception is only logged; the caller gets the same ImportFailed message as
                // when ImportWkt returns false.
                e.LogDebug();
                errorString = Strings.CoordinateSystem_ImportFailed;
                return false;
            }
        }
        /// <summary>
        /// Prints the active WKT, or the no-WKT message when it is empty or whitespace. An
        /// exception while reading it is written as a debug message instead of propagating.
        /// </summary>
        private static void ListCurrent()
        {
            IDisplayMessageService msgSvc = new CommandLineMessageService();
            try
            {
                var wkt = Active.Wkt;

                msgSvc.DisplayInformation(string.IsNullOrWhiteSpace(wkt) ?
                    Strings.CoordinateSystem_No_WKT_found : wkt);
            }
            catch (System.Exception ex)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(ex);
            }
        }
    }
}
