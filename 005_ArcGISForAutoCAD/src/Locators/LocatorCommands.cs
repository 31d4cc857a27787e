/*
 * Registers AutoCAD commands for locators: one opens a palette that hosts the location view, one
 * maintains the locator list through keyword prompts, and one geocodes text typed at the command
 * line and highlights the chosen result. The palette view is built lazily, only once, and kept in
 * a static field that ClearLocationResult later reads, so clearing does nothing until the palette
 * has been opened. Locator data lives in AfcSession.LocatorManager, which every command reads from
 * and the add and remove paths change. Adding a locator passes through a URL check that accepts
 * only absolute http or https addresses.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Contents;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Services;
using ArcGISForCad.Document;
using ArcGISForCad.Locators;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.Services;
using ArcGISForCad.UI.Location.ViewModels;
using ArcGISForCad.UI.Location.Views;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using System;
using System.Collections.Generic;
using System.Linq;
using Exception = System.Exception;

namespace ArcGISForAutoCAD.Locators
{
    /// <summary>
    /// Class to handle commands for Locators, i.e ESRI_Locate
    /// </summary>
    internal class LocatorCommands
    {
        /// <summary>
        /// One localized name is used both when the view is added to the palette set and when it is
        /// activated, so both calls refer to the same palette.
        /// </summary>
        private static readonly string LocatePaletteName = Strings.Locate;

        // Reusable keyword variables, used for key presses in commands
        private const string LocatorDescriptionKeywordName = "Description";
        /// <summary>
        /// These constants serve both as prompt keywords and as case labels, which keeps the two in
        /// step; "Add" and "List" are written as literals in both places instead.
        /// </summary>
        private const string LocatorRemoveKeywordName = "Remove";

        /// <summary>
        /// Shared by all calls and documents; it stays null until LocateCommand runs while a
        /// palette set exists.
        /// </summary>
        private static LocationView _locatorContentsControl;

        /// <summary>
        /// zoom to a particular location on the map
        /// </summary>
        [CommandMethod(CommandIdentifiers.BasicCommandGroupName,
            CommandIdentifiers.LocateCommand,
            CommandFlags.NoBlockEditor | 
            CommandFlags.NoUndoMarker | 
            CommandFlags.NoPaperSpace | 
            CommandFlags.Redraw | 
            CommandFlags.UsePickSet)]
        public static void LocateCommand()
        {
            // Any exception is swallowed, so a failure leaves the palette hidden without a
            // message.
            try
            {
                // The palette set must exist first, because CreateLocatorPalette returns early
                // when it is null.
                AfaPaletteCollection.CreatePaletteSet();
                CreateLocatorPalette();

                // Creation of the palette set can still leave it null, in which case nothing is
                // shown.
                if (AfaPaletteCollection.PaletteSet == null)
                    return;

                // The palette set is told not to keep focus before it is made visible.
                AfaPaletteCollection.PaletteSet.KeepFocus = false;
                AfaPaletteCollection.PaletteSet.Visible = true;
                AfaPaletteCollection.ActivatePalette(LocatePaletteName);
            }
            catch
            {
            }
        }

        /// <summary>
        /// managed the locators when the user has selected the CLOCATOR option
        /// </summary>
        [CommandMethod(CommandIdentifiers.BasicCommandGroupName,
            CommandIdentifiers.LocateManage,
            CommandFlags.NoBlockEditor | 
            CommandFlags.NoUndoMarker | 
            CommandFlags.NoPaperSpace)]
        public static async void ManageLocatorCommand()
        {
            // The Command helper manages capture of the keyboard options, souch as PromptStringOptions
            using var commandHelper = new CommandHelper();

            #region Locator CLI

            //Asks user to add or remove Locators or list the current ones
            //This group of methods will do any maintenance needed on the locator such as:
            //AddLocator
            //RemoveLocator
            //ListLocator
            var keyWord = commandHelper.PromptStringOptions(string.Empty, new List<string> { "Add", LocatorRemoveKeywordName, "List", LocatorDescriptionKeywordName });
            // A response that matches none of the four keywords falls to the default branch and is
            // reported as cancelled.
            switch (keyWord)
            {
                case "Add":
                    AddLocatorOption();
                    break;
                case "List":
                    // Each branch except Add checks for an empty list first and reports that no
                    // locators were found.
                    if (!AfcSession.LocatorManager.Locators.Any())
                    {
                        CommandLineMessageService.WriteMessage(Strings.Locate_NoLocatorsFound);
                        break;
                    }
                    foreach (var locator in AfcSession.LocatorManager.Locators)
                    {
                        CommandLineMessageService.WriteMessage(locator.Name ?? "");
                    }
                    // A missing current locator is formatted as an empty name.
                    CommandLineMessageService.WriteMessage(String.Format(Strings.Locate_CurrentLocatorIs, AfcSession.LocatorManager.CurrentLocator?.Name));
                    break;
                case LocatorRemoveKeywordName:
                    if (!AfcSession.LocatorManager.Locators.Any())
                    {
                        CommandLineMessageService.WriteMessage(Strings.Locate_NoLocatorsFound);
                        break;
                    }
                    var removeLocator = commandHelper.PromptLocator(Strings.Locate_SelectLocator, AfcSession.LocatorManager.Locators);
                    // Cancelling or choosing nothing ends the command without writing a message.
                    if (removeLocator == null || commandHelper.Status == BufferStatus.Cancelled) return;
                    AfcSession.LocatorManager.RemoveLocator(removeLocator);
                    CommandLineMessageService.WriteMessage(String.Format(Strings.Locate_LocatorRemoved, removeLocator.Name));
                    break;
                case LocatorDescriptionKeywordName:
                    if (!AfcSession.LocatorManager.Locators.Any())
                    {
                        CommandLineMessageService.WriteMessage(Strings.Locate_NoLocatorsFound);
                        break;
                    }
                    var descLocator = commandHelper.PromptLocator(Strings.Locate_SelectLocator, AfcSession.LocatorManager.Locators);
                    if (descLocator == null || commandHelper.Status == BufferStatus.Cancelled) return;
                    CommandLineMessageService.WriteMessage(descLocator.Name);
                    CommandLineMessageService.WriteMessage(descLocator.LocatorUrl.ToString());
                    // The method is async void, so control goes back to AutoCAD at this await and
                    // the description is written later by the continuation.
                    var description = await descLocator.GetDescription();
                    CommandLineMessageService.WriteMessage(description);
                    break;
                default:
                    CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                    break;
            }

            #endregion
        }

        /// <summary>
        /// Locate on the CLI
        /// User is prompted for location input and then a label is placed on the map 
        /// where the location has been found
        /// </summary>
        [CommandMethod(CommandIdentifiers.BasicCommandGroupName, 
            CommandIdentifiers.Locate, 
            CommandFlags.NoBlockEditor | 
            CommandFlags.NoUndoMarker | 
            CommandFlags.NoPaperSpace)]
        public async void LocatorCommandLineCommand()
        {
            // A missing coordinate system only produces a warning; the prompts still go on.
            if (string.IsNullOrWhiteSpace(Common.Active.AfaDoc.Map.Wkt))
            {
                CommandLineMessageService.WriteMessageWithStatusBar(Strings.CoordinateSystemSelectorFactory_No_coordinate_system_set);
            }

            // The Command helper manages capture of the keyboard options, souch as PromptStringOptions
            using var commandHelper = new CommandHelper();

            #region Locator CLI

            // The user picks from every registered locator, not only the current one.
            var selectedLocator = commandHelper.PromptLocator(Strings.Locate_SelectLocator, AfcSession.LocatorManager.Locators);
            if (selectedLocator == null || commandHelper.Status == BufferStatus.Cancelled)
            {
                CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return;
            }

            var searchText = commandHelper.PromptString(Strings.Locate_SearchPrompt, true);
            // Blank search text is handled the same way as a cancel.
            if (string.IsNullOrWhiteSpace(searchText) || commandHelper.Status == BufferStatus.Cancelled)
            {
                CommandLineMessageService.WriteMessage(Strings.Command_ErrorGeneric);
                return;
            }

            var results = await selectedLocator.Geocode(searchText, Common.Active.AfaDoc, 0);
            // A null result set is reported as a count of zero, for example "Results: 0" after the
            // localized label.
            if (results is null)
            {
                CommandLineMessageService.WriteMessage(Strings.Location_Results + ": " + 0);
                return;
            }

            // Null here ends the command without a message.
            var resultLocation = commandHelper.PromptLocatorResults(Strings.Locate_SelectResult, results);
            if (resultLocation is null) return;

            // HighlightResult is a delegate on the shared service; it receives the active document
            // and the chosen result.
            AfaLocatorService.Instance.HighlightResult.Invoke(Common.Active.AfaDoc, resultLocation);
            CommandLineMessageService.WriteMessage(string.Format(Strings.Locate_ResultReport, 
                resultLocation.DisplayName,
                resultLocation.DisplayPoint.X,
                resultLocation.DisplayPoint.Y,
                resultLocation.DisplayPoint.Z));

            // The datum transformation warning comes after the coordinate report, so it follows
            // the printed X, Y and Z.
            if (Common.Active.Map.DatumTransformationCollection.HasDatumTransformations)
            {
                CommandLineMessageService.WriteMessage(Strings.DatumTransformation_SupportWarning);
            }
            #endregion
        }

        /// <summary>
        /// If the palette was never created, this returns before
        /// AfaLocatorService.Instance.ClearResult, so the document's result is not cleared either.
        /// </summary>
        public static void ClearLocationResult(AfaDocument afaDoc)
        {
            if (_locatorContentsControl == null)
            {
                return;
            }
            // The view model is reached through the view's DataContext, which CreateLocatorPalette
            // set.
            if (_locatorContentsControl.DataContext is LocationViewModel locationViewModel)
            {
                locationViewModel.ClearResults();
            }
            AfaLocatorService.Instance.ClearResult(afaDoc);
        }

        #region Helper methods 

        /// <summary>
        /// Add a custom locator provided by the user
        /// will be required to enter the URL and potentially some other parameters
        /// </summary>
        private static async void AddLocatorOption()
        {
            // The outer status bar message covers the whole add; the inner one is shown only while
            // the URL is being requested.
            using (new AfaStatusBarMessage(Strings.AddData_AddingByURL))
            {
                string url;
                using (new AfaStatusBarMessage(Strings.AddData_RequestingURL))
                {
                    // With AllowSpaces set to false, a space ends the input the same way Enter
                    // does, so a URL cannot contain spaces.
                    var strPo = new PromptStringOptions(System.Environment.NewLine + Strings.AddData_Url + ": ")
                    { AllowSpaces = false };

                    var promptResult = Common.Active.Editor.GetString(strPo);
                    // A cancelled prompt or blank input ends the add silently.
                    if (promptResult.Status != PromptStatus.OK) return;
                    if (string.IsNullOrWhiteSpace(promptResult.StringResult)) return;

                    url = promptResult.StringResult;
                }

                // An invalid URL is rejected before any request is made to the locator manager.
                if (!CheckUrlValid(url))
                {
                    CommandLineMessageService.WriteMessage(Strings.Error_InvalidUrl);
                    return;
                }

                // A null result is reported as unable to create.
                var locator = await AfcSession.LocatorManager.AddLocator(url);
                if (locator == null)
                {
                    CommandLineMessageService.WriteMessage(Strings.Locate_UnableToCreate);
                }
                AfcSession.LocatorManager.CurrentLocator = locator;
            }
        }

        /// <summary>
        /// Basic checking of an Url - i.e is it likely to be a correct url
        /// </summary>
        private static bool CheckUrlValid(string url)
        {
            url = url.Replace("\\", "/");

            // RelativeOrAbsolute lets a plain path parse here; the next check rejects it.
            if (!Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var webAddress))
            {
                return false;
            }

            // Need to specify a scheme, otherwise just a file is also valid
            // if there is no scheme the check will fail
            // which is what is required
            if (!webAddress.IsAbsoluteUri)
            {
                // For example, "host/path" parses only as a relative URI and fails here.
                return false;
            }
            webAddress = new Uri(url);
            // An absolute URI with another scheme is still rejected; "C:/data/file" parses as a
            // file URI and returns false.
            return webAddress.Scheme == Uri.UriSchemeHttps || webAddress.Scheme == Uri.UriSchemeHttp;
        }

        /// <summary>
        /// Adds the location view at most once, and only after a palette set exists.
        /// </summary>
        private static void CreateLocatorPalette()
        {
            if (AfaPaletteCollection.PaletteSet is null)
            {
                return;
            }

            if (_locatorContentsControl is not null)
            {
                return;
            }
            try
            {
                // The view model gets its own new AfaLocatorService instance rather than
                // AfaLocatorService.Instance.
                var locationViewModel = new LocationViewModel(new AfaLocatorService());
                _locatorContentsControl = new LocationView { DataContext = locationViewModel };

                // The view is registered under LocatePaletteName, the name that ActivatePalette
                // later uses.
                AfaPaletteCollection.PaletteSet.AddVisual(LocatePaletteName, _locatorContentsControl);
            }
            catch (Exception) { /* ignored */ }
        }

        #endregion
    }
}
