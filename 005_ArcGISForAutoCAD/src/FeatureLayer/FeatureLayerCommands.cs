/*
 * Registers the plug-in's AutoCAD commands (group "AFA") that act on the feature layers of the
 * active drawing's map. They cover creating, identifying and selecting features, synchronizing or
 * discarding web layer edits, sharing, elevating from a field, branch versions, and the
 * ESRI_FeatureLayer command with its option menu. Most commands open a CommandHelper for prompts,
 * check that the map has suitable layers, lock the document, then hand the work to the
 * AfaFeatureLayerService singleton or to a modal view. ESRI_FeatureLayer first prompts for one
 * layer or all layers. FetchCommandOptions then builds a keyword menu from that selection and
 * prompts for a keyword, and a switch dispatches the answer to the private helpers below. The
 * static option lists act as templates: FetchCommandOptions copies the chosen one before removing
 * entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Services;
using ArcGISForCad.Common;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Resources.Localization;
using ArcGISForCad.UI.FeatureDataset.DTO;
using ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.App;

namespace ArcGISForAutoCAD.FeatureLayer
{
    public static class FeatureLayerCommands
    {
        #region Constants

        /// <summary>
        /// Keyword strings for the command-line menus. Every switch compares the prompt's answer
        /// with these constants using C#'s case-sensitive string matching. That lets "reMove" and
        /// "Remove", "syNchronize" and "Synchronize", and "reDraw" and "Redraw" be distinct
        /// keywords in different menus, so the mixed case must be kept exactly as written.
        /// </summary>
        private const string AttributesCommandOption = "Attributes";
        private const string BranchChangeOption = "cHange";
        private const string BranchCreateOption = "Create";
        private const string ClearCommandOption = "Clear";
        private const string CurrentLayerCommandOption = "Current";
        private const string CreateFeatureCommandOption = "createFeature";
        private const string DiscardCommandOption = "Discard";
        private const string ExtractCommandOption = "eXtract";
        private const string GenerateSublayersCommandOption = "Generate-sublayers";
        private const string IdentifyCommandOption = "Identify";
        private const string LabelCommandOption = "Label";
        private const string ListCommandOption = "List";
        private const string LockedCommandOption = "lOcked";
        private const string ManageSublayersCommandOption = "manaGe-sublayers";
        private const string PickLabelCommandOption = "Pick";
        private const string PropertiesCommandOption = "Properties";
        private const string RedrawCommandOption = "reDraw";
        private const string RemoveCommandOption = "reMove";
        /// <summary>
        /// Used only in the label submenu built by LayerLabel, where it sits beside Pick and
        /// Synchronize. It differs from the layer menu's reMove only by case.
        /// </summary>
        private const string RemoveLabelCommandOption = "Remove";
        private const string RenameCommandOption = "Rename";
        private const string SelectCommandOption = "Select";
        private const string ShareCommandOption = "sHare";
        private const string SublayerCommandOption = "sublaYers";
        /// <summary>
        /// Keyword of the symBol submenu in FeatureLayerSymbolOptions. It is distinct from reDraw,
        /// which FetchCommandOptions removes from the layer menu.
        /// </summary>
        private const string SymbolRedrawCommandOption = "Redraw";
        private const string SymbolAssignEntityTypeCommandOption = "Assign";
        private const string SymbolCommandOption = "symBol";
        private const string SynchronizeCommandOption = "syNchronize";
        private const string SynchronizeLabelCommandOption = "Synchronize";
        private const string ZoomCommandOption = "Zoom";

        private static readonly List<string> BlockCommandOptions = new List<string> { RedrawCommandOption, ListCommandOption, RemoveCommandOption };
        /// <summary>
        /// Keywords offered by ESRI_BranchVersion after the web layer is chosen. Create opens the
        /// create dialog and cHange opens the manage dialog.
        /// </summary>
        private static readonly List<string> BranchCommandOptions = new List<string> { BranchCreateOption, BranchChangeOption };
        /// <summary>
        /// ManageSublayers offers only Clear, and acts only when the layer already has a subtype
        /// field.
        /// </summary>
        private static readonly List<string> ManageSublayersCommandOptions = new List<string> { ClearCommandOption };
        /// <summary>
        /// Menu for several selected document layers. It holds only the options that can act on a
        /// whole set; attribute, rename and property options appear only in the single-layer menus.
        /// </summary>
        private static readonly List<string> MultiDocumentFeatureLayerCommandOptions = new List<string> { ShareCommandOption, ZoomCommandOption, RemoveCommandOption };
        /// <summary>
        /// Menu for several selected layers of which at least one is a web layer.
        /// FetchCommandOptions copies it and appends sHare when a document layer in the same
        /// selection passes ValidateGeometryTypeForSharing.
        /// </summary>
        private static readonly List<string> MultiWebFeatureLayerCommandOptions = new List<string> { ZoomCommandOption, RemoveCommandOption, SynchronizeCommandOption, DiscardCommandOption, ExtractCommandOption, LockedCommandOption };
        /// <summary>
        /// Menu for one non-point document layer. FetchCommandOptions appends sHare to a copy of it
        /// when the layer's geometry passes ValidateGeometryTypeForSharing. It has no symBol
        /// option; only the point variant carries that.
        /// </summary>
        private static readonly List<string> SingleDocumentFeatureLayerCommandOptions = new List<string> { AttributesCommandOption, CreateFeatureCommandOption, SelectCommandOption, IdentifyCommandOption, ZoomCommandOption, LabelCommandOption, PropertiesCommandOption, RenameCommandOption, RemoveCommandOption, SublayerCommandOption };
        /// <summary>
        /// Menu for one document point layer. It already contains sHare and symBol, so no option
        /// needs to be added for it.
        /// </summary>
        private static readonly List<string> SingleDocumentFeatureLayerPointCommandOptions = new List<string> { AttributesCommandOption, CreateFeatureCommandOption, SelectCommandOption, IdentifyCommandOption, ZoomCommandOption, LabelCommandOption, ShareCommandOption, PropertiesCommandOption, RenameCommandOption, RemoveCommandOption, SublayerCommandOption, SymbolCommandOption };
        /// <summary>
        /// Menu for one non-point web layer. Compared with the document menus it adds syNchronize,
        /// Discard, eXtract, Current, lOcked and both sublayer management options, and it has no
        /// Rename or sHare.
        /// </summary>
        private static readonly List<string> SingleWebFeatureLayerCommandOptions = new List<string> { AttributesCommandOption, CreateFeatureCommandOption, SelectCommandOption, IdentifyCommandOption, ZoomCommandOption, RemoveCommandOption, LabelCommandOption, PropertiesCommandOption, SynchronizeCommandOption, DiscardCommandOption, ExtractCommandOption, CurrentLayerCommandOption, LockedCommandOption, GenerateSublayersCommandOption, ManageSublayersCommandOption, SublayerCommandOption };
        private static readonly List<string> SingleWebFeatureLayerPointCommandOptions = new List<string> { AttributesCommandOption, CreateFeatureCommandOption, SelectCommandOption, IdentifyCommandOption, ZoomCommandOption, RemoveCommandOption, LabelCommandOption, PropertiesCommandOption, SynchronizeCommandOption, DiscardCommandOption, ExtractCommandOption, CurrentLayerCommandOption, LockedCommandOption, GenerateSublayersCommandOption, ManageSublayersCommandOption, SublayerCommandOption, SymbolCommandOption };
        /// <summary>
        /// Menus used by SubFeatureLayerAction after a subtype layer has been picked. The point
        /// variants add symBol. The Sub*PointCommandOptions variant and both WebSub* variants also
        /// carry Current, which SubFeatureLayerAction maps to ActivateSymbolLayer.
        /// </summary>
        private static readonly List<string> SubFeatureLayerCommandOptions = new List<string> { AttributesCommandOption, CreateFeatureCommandOption, SelectCommandOption, IdentifyCommandOption, ZoomCommandOption };
        private static readonly List<string> SubFeatureLayerPointCommandOptions = new List<string> { AttributesCommandOption, CreateFeatureCommandOption, SelectCommandOption, IdentifyCommandOption, ZoomCommandOption, CurrentLayerCommandOption, SymbolCommandOption };
        private static readonly List<string> WebSubFeatureLayerCommandOptions = new List<string> { AttributesCommandOption, CreateFeatureCommandOption, SelectCommandOption, IdentifyCommandOption, ZoomCommandOption, CurrentLayerCommandOption };
        private static readonly List<string> WebSubFeatureLayerPointCommandOptions = new List<string> { AttributesCommandOption, CreateFeatureCommandOption, SelectCommandOption, IdentifyCommandOption, ZoomCommandOption, CurrentLayerCommandOption, SymbolCommandOption };

        #endregion

        #region Methods

        /// <summary>
        /// Entry point for branch versions. It prompts for a layer among the map's branch-versioned
        /// web layers, then for Create or cHange, and awaits the matching handler. The cast uses
        /// "as", so a layer that is not an AfcWebFeatureLayer arrives as null, and both handlers
        /// report null with a message. A cancelled keyword prompt matches no case, and the command
        /// ends silently.
        /// </summary>
        [CommandMethod("AFA", "ESRI_BranchVersion", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static async void BranchVersionCommand()
        {
            // The method is async void, so nothing can observe its Task. The try therefore
            // encloses the awaits and reports any failure on the command line instead of letting
            // it escape.
            try
            {
                using (var commandHelper = new CommandHelper())
                {
                    var wfl = commandHelper.PromptFeatureLayer(Strings.FeatureLayerCommands_SelectWebFeatureLayer,
                        Active.Map.BranchVersionedWebFeatureLayers) as AfcWebFeatureLayer;
                    var branchOption = commandHelper.PromptStringOptions(Strings.BranchVersion_Commands_ChooseOption, BranchCommandOptions);
                    switch (branchOption)
                    {
                        case BranchCreateOption:
                            await CreateBranchVersionCommand(wfl);
                            break;
                        case BranchChangeOption:
                            await ManageBranchVersionCommand(wfl);
                            break;
                    }
                }
            }
            catch (System.Exception exc)
            {
                CommandLineMessageService.WriteExceptionMessage(exc);
            }
        }

        /// <summary>
        /// Shows the manage-branch dialog for one web layer and, only if the user closed it with
        /// its Change button, switches the layer to the branch name the dialog holds. The guards
        /// run in a fixed order: network, at least one branch-versioned layer in the map, a
        /// non-null layer, then a successful connection. The first guard that fails ends the
        /// command, and the three checks after the network check each print a message first.
        /// </summary>
        public static async Task ManageBranchVersionCommand(AfcWebFeatureLayer webFeatureLayer)
        {
            try
            {
                using (var commandHelper = new CommandHelper())
                {
                    if (!AppUtilities.CheckNetwork())
                        return;
                    if (!Active.Map.BranchVersionedWebFeatureLayers.Any())
                    {
                        commandHelper.WriteMessage(Strings.WebFeatureLayer_NoLayersSupportingBranchVersioningFound);
                        return;
                    }
                    if (webFeatureLayer == null)
                    {
                        commandHelper.WriteMessage(Strings.FeatureLayerCommand_NoFeatureLayerSpecified);
                        return;
                    }
                    // The dialog needs a live connection, so a failed ConnectAsync stops here. The
                    // generic connection text is printed with the layer's ConnectErrorMessage
                    // appended after a single space.
                    if (!await webFeatureLayer.ConnectAsync(false))
                    {
                        commandHelper.WriteMessage(Strings.WebFeatureLayer_ConnectionErrorGeneric + " " + webFeatureLayer.ConnectErrorMessage);
                        return;
                    }
                    var manageBranchVersionViewModel = new ArcGISForCad.UI.FeatureDataset.ViewModel.ManageBranchVersionViewModel(webFeatureLayer);
                    Application.ShowModalWindow(new ArcGISForCad.UI.FeatureDataset.View.ManageBranchVersionView(manageBranchVersionViewModel));
                    // Closing the dialog any other way means no branch change is wanted, so the
                    // command ends with no message.
                    if (!manageBranchVersionViewModel.ClosedByChangeButton)
                        return;
                    // ChangeBranch never throws; it returns false on failure. The command
                    // therefore prints either the success text or the error text, each formatted
                    // with the branch name.
                    bool result = await ChangeBranch(webFeatureLayer, manageBranchVersionViewModel.Name);
                    if (result)
                        commandHelper.WriteMessage(string.Format(Strings.BranchVersion_UI_Manage_ChangeBranchVersionSuccess, manageBranchVersionViewModel.Name));
                    else
                        commandHelper.WriteMessage(string.Format(Strings.BranchVersion_UI_Manage_ChangeBranchVersionError, manageBranchVersionViewModel.Name));
                }
            }
            catch (System.Exception exc)
            {
                CommandLineMessageService.WriteExceptionMessage(exc);
            }
        }

        /// <summary>
        /// Runs ChangeBranchVersionAsync while showing a progress window and holding the document
        /// lock. The lock lets the branch change alter the drawing from this asynchronous context.
        /// The two using blocks dispose in reverse order, so the lock is released before the window
        /// closes.
        /// </summary>
        private static async Task<bool> ChangeBranch(AfcWebFeatureLayer webFeatureLayer, string branchName)
        {
            using (var progWindow = new ArcGISForCad.UI.Common.Progress.ProgressWindow(Strings.BranchVersion_ChangeBranchProgressCaption, false))
            using (var docLock = Active.Document.LockDocument())
            {
                try
                {
                    progWindow.CustomMessage = Strings.BranchVersion_ChangeBranchProgressMessage;
                    // The callback receives (current, total) counts from the service and forwards
                    // them unchanged to the progress bar. For example, (3, 10) shows three of ten
                    // steps done.
                    bool result = await webFeatureLayer.BranchVersioning.ChangeBranchVersionAsync(branchName, 
                        (int current, int total) =>
                        {
                            progWindow.UpdateCurrentProgress(current, total);
                        });
                    // The catch below swallows every exception and returns false. Callers
                    // therefore only ever see a success flag and print their own error text, never
                    // the exception's message.
                    return result;
                }
                catch
                {
                    // no notification involving a change in the branch version
                    return false;
                }
            }
        }

        /// <summary>
        /// Places a new feature on a layer chosen from those that can be edited. When the chosen
        /// layer has sublayers, the user must also pick one of them. Either cancel step ends the
        /// command with the Cancelled message.
        /// </summary>
        [CommandMethod("AFA", "ESRI_CreateFeature", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void CreateFeatureCommand()
        {
            try
            {
                using (var commandHelper = new CommandHelper())
                {
                    if (!Active.Map.FeatureLayers.Any())
                    {
                        commandHelper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                        return;
                    }

                    // Only layers with a CAD layer name (the symbol's, else the one their filter
                    // names) and support for feature edits can take new features.
                    var editableLayers = Active.Map.FeatureLayers.Where(x => (!string.IsNullOrEmpty(x.Symbol.LayerName) || !string.IsNullOrEmpty(AfaFeatureLayerSymbol.GetLayerNameFromQuery(x))) && ((IFeatureSchema)x).SupportsFeatureEdits).ToList();
                    if (editableLayers.Count == 0)
                    {
                        CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoEditableFeatureLayers);
                        return;
                    }

                    // Only the filtered editable layers are offered, so the chosen layer already
                    // has a CAD layer name to place features on and supports edits.
                    var featureLayer = commandHelper.PromptFeatureLayer(Strings.FeatureLayerCommands_SelectFeatureLayer, editableLayers);

                    if (featureLayer == null || commandHelper.Status == BufferStatus.Cancelled)
                    {
                        CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                        return;
                    }

                    // The target schema starts as the layer itself. It is replaced by the subtype
                    // layer's schema below when sublayers exist, and CreateFeature receives
                    // whichever schema results.
                    IFeatureSchema featureSchema = featureLayer;
                    // A null or empty SubLayers collection skips the second prompt. A layer with
                    // one or more sublayers always asks for one, even when there is only a single
                    // sublayer.
                    if (featureLayer.SubLayers != null && featureLayer.SubLayers.Count > 0)
                    {
                        var subtypeLayer = commandHelper.PromptFeatureSubLayer(Strings.FeatureLayerCommands_SelectFeatureLayer,
                            featureLayer.SubLayers);

                        if (subtypeLayer == null || commandHelper.Status == BufferStatus.Cancelled)
                        {
                            CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                            return;
                        }

                        featureSchema = (IFeatureSchema)subtypeLayer;
                    }

                    AfaFeatureLayerService.Instance.CreateFeature(Active.AfaDoc, featureSchema);
                }
            }
            catch (System.Exception exc)
            {
                CommandLineMessageService.WriteExceptionMessage(exc);
            }
        }

        /// <summary>
        /// Shows the create-branch dialog for one web layer and reports the outcome. When the
        /// dialog's ChangeToNewVersion flag is set, it also switches the layer to the new branch
        /// through ChangeBranch. Unlike the manage handler, the network check runs before the
        /// CommandHelper is created. A failed creation returns before any branch change is
        /// attempted.
        /// </summary>
        public static async Task CreateBranchVersionCommand(AfcWebFeatureLayer webFeatureLayer)
        {
            try
            {
                if (!AppUtilities.CheckNetwork())
                    return;
                using (var commandHelper = new CommandHelper())
                {
                    if (!Active.Map.BranchVersionedWebFeatureLayers.Any())
                    {
                        commandHelper.WriteMessage(Strings.WebFeatureLayer_NoLayersSupportingBranchVersioningFound);
                        return;
                    }
                    if (webFeatureLayer == null)
                    {
                        commandHelper.WriteMessage(Strings.FeatureLayerCommand_NoFeatureLayerSpecified);
                        return;
                    }
                    // A connection is needed before the dialog can create a branch on the service.
                    // On failure the generic text plus the layer's ConnectErrorMessage is printed.
                    if (!await webFeatureLayer.ConnectAsync(false))
                    {
                        commandHelper.WriteMessage(Strings.WebFeatureLayer_ConnectionErrorGeneric + " " + webFeatureLayer.ConnectErrorMessage);
                        return;
                    }
                    var branchVersionViewModel = new ArcGISForCad.UI.FeatureDataset.ViewModel.BranchVersionViewModel(webFeatureLayer);
                    Application.ShowModalWindow(new ArcGISForCad.UI.FeatureDataset.View.BranchVersionView(branchVersionViewModel));
                    // Only a close through the Create button continues. Any other close ends the
                    // command without a message.
                    if (!branchVersionViewModel.ClosedByCreateButton)
                        return;
                    // On success the new branch name is printed followed by the "created" text. On
                    // failure the error text is printed and the method returns, so a failed
                    // creation can never trigger a branch switch.
                    if (branchVersionViewModel.CreationSuccess)
                        commandHelper.WriteMessage(branchVersionViewModel.CreatedBranchName + " " + Strings.Common_Created);
                    else
                    {
                        commandHelper.WriteMessage(Strings.BranchVersion_UI_Create_CreateBranchVersionError);
                        return;
                    }
                    if (branchVersionViewModel.ChangeToNewVersion)
                    {
                        bool result = await ChangeBranch(webFeatureLayer, branchVersionViewModel.CreatedBranchName);
                        if (result)
                            commandHelper.WriteMessage(string.Format(Strings.BranchVersion_UI_Manage_ChangeBranchVersionSuccess, branchVersionViewModel.CreatedBranchName));
                        else
                            commandHelper.WriteMessage(string.Format(Strings.BranchVersion_UI_Manage_ChangeBranchVersionError, branchVersionViewModel.CreatedBranchName));
                    }
                }
            }
            catch (System.Exception exc)
            {
                CommandLineMessageService.WriteExceptionMessage(exc);
            }
        }

        /// <summary>
        /// Discards local edits on every web layer in the map. The command has no try block of its
        /// own; exceptions raised by the discard are caught and reported by WithUndoRecordingOff.
        /// </summary>
        [CommandMethod("AFA", "ESRI_DiscardAllEdits", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static async void DiscardAllEditsCommand()
        {
            // The network is checked here, and again inside WebFeatureLayerDiscardEdits. A failure
            // here returns before any CommandHelper or document lock is taken.
            if (!AppUtilities.CheckNetwork())
                return;
            using (var commandHelper = new CommandHelper())
            {
                // Only web layers have edits to discard. When there are none, the general
                // no-feature-layers message is printed.
                if (Active.Map.WebFeatureLayers.Count == 0)
                {
                    commandHelper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                    return;
                }
                // The lock is held across the whole awaited discard. The using block encloses the
                // await, so the lock is released only after the discard finishes or fails.
                using (Active.Document.LockDocument())
                {
                    // Undo recording is off during discard because server-driven changes cannot be
                    // undone locally.
                    await WithUndoRecordingOff(() => WebFeatureLayerDiscardEdits(Active.AfaDoc, Active.Map.WebFeatureLayers));
                }
            }
        }

        /// <summary>
        /// Dialog form of elevate-to-field. After the document passes validation, the first
        /// supported layer is passed as the initial choice together with the full list of supported
        /// layers, and the service drives the rest of the interaction.
        /// </summary>
        [CommandMethod("AFA", "ESRI_ElevateToField", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void ElevateToFieldUi()
        {
            AfaDocument doc = Active.AfaDoc;
            if (doc == null)
                return;

            if (!ElevateToFieldService.ValidateDocumentForElevateToField(doc))
                return;

            var supportedLayers = Active.Map.GetElevateToFieldSupportedLayers();

            AfaFeatureLayerService.Instance.ElevateToField(doc, supportedLayers?.First(), supportedLayers);
        }

        /// <summary>
        /// Command-line form of elevate-to-field. It prompts in order for a layer, one of that
        /// layer's numeric fields, and a scale factor, then elevates the selected features or all
        /// of the layer's features. A failed layer prompt prints a message, and a non-Ok field
        /// prompt ends the command silently.
        /// </summary>
        [CommandMethod("AFA", "-ESRI_ElevateToField", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void ElevateToFieldCommandLine()
        {
            AfaDocument doc = Active.AfaDoc;
            if (doc == null)
                return;

            if (!ElevateToFieldService.ValidateDocumentForElevateToField(doc))
                return;

            // The document is locked before the CommandHelper is created. Both stay open until the
            // elevation finishes.
            using (doc.AcadDocument.LockDocument())
            using (var commandHelper = new CommandHelper())
            {
                var supportedLayers = Active.Map.GetElevateToFieldSupportedLayers();

                var selectedLayer = commandHelper.PromptFeatureLayer(Strings.FeatureLayerCommands_SelectFeatureLayer, supportedLayers);
                // Anything other than an Ok prompt status counts as failure here, not just
                // Cancelled. The not-found message is printed in every such case.
                if (selectedLayer == null || commandHelper.Status != BufferStatus.Ok)
                {
                    CommandLineMessageService.WriteMessage(Strings.LispError_FeatureLayerNotFound);
                    return;
                }
                var selField = commandHelper.PromptField(Strings.FeatureLayerCommands_FieldForElevation, selectedLayer.GetNumericFields().ToList());

                if (commandHelper.Status != BufferStatus.Ok)
                {
                    return;
                }

                // The prompt chose from GetNumericFields, so the matching field object is looked
                // up by FieldName in the layer's own Fields. When no field has that name, the
                // no-qualified-field message is printed.
                var field = selField != null ? selectedLayer.Fields.FirstOrDefault(f => Equals(f.FieldName, selField.FieldName)) : null;

                if (field == null)
                {
                    CommandLineMessageService.WriteMessage(Strings.FeatureLayerError_NoQualifiedField);
                    return;
                }

                // The scale factor prompt offers 1 as its default. A null answer is also turned
                // into 1 when the value is passed on.
                var scaleFactor = commandHelper.PromptDouble(Strings.FeatureLayerCommands_ScaleFactorForElevation, 1);

                // GetSelectedFeaturesOrAll supplies the current selection from this layer, or all
                // of the layer's features when none are selected.
                var selectedFeatures = AfaFeatureLayerService.Instance.GetSelectedFeaturesOrAll(doc, selectedLayer);
                ElevateToFieldService.ElevateToFieldCommand(Active.AfaDoc, selectedLayer, field, scaleFactor ?? 1, selectedFeatures);
            }
        }

        /// <summary>
        /// The main feature layer command. It prompts for one layer or all layers, builds a keyword
        /// menu for that selection, and dispatches the chosen keyword while the document is locked.
        /// It is async void and has no try block, so an exception from an awaited option is not
        /// caught here.
        /// </summary>
        [CommandMethod("AFA", "ESRI_FeatureLayer", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static async void FeatureLayerCommand()
        {
            using (var commandHelper = new CommandHelper())
            {
                // PromptFeatureLayerOrAll returns a list. It may hold one layer or every layer of
                // the map, and an empty list means nothing was found or the user cancelled.
                IReadOnlyList<AfcFeatureLayer> featureLayers = commandHelper.PromptFeatureLayerOrAll(Strings.FeatureLayerCommands_SelectFeatureLayer,
                    Active.Map.FeatureLayers);

                if (!featureLayers.Any() || commandHelper.Status == BufferStatus.Cancelled)
                {
                    CommandLineMessageService.WriteMessage(Strings.LispError_NoFeatureLayersFound);
                    return;
                }

                using (Active.Document.LockDocument())
                {
                    AfaDocument afaDoc = Active.AfaDoc;
                    // FetchCommandOptions both builds the menu and prompts for the keyword. The
                    // returned string is matched against the constants below, and an answer that
                    // matches none of them reaches the default branch, which does nothing.
                    var option = FetchCommandOptions(featureLayers, afaDoc);

                    switch (option)
                    {
                        case AttributesCommandOption:
                            // The attribute window is shown while this transaction is still open,
                            // so the features created inside LayerAttributes remain usable for the
                            // window's lifetime. The transaction is committed only after the
                            // window closes.
                            using (var transaction = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                            {
                                LayerAttributes(afaDoc, transaction, featureLayers);
                                transaction.Commit();
                            }
                            break;

                        case SelectCommandOption:
                            LayerSelect(featureLayers, Active.AfaDoc);
                            break;

                        case ZoomCommandOption:
                            LayerZoom(featureLayers);
                            break;

                        case SymbolCommandOption:
                            FeatureLayerSymbolOptions(afaDoc, featureLayers.ToArray());
                            break;

                        case RenameCommandOption:
                            // Options that act on a single layer take FirstOrDefault. When the
                            // user picked all layers, they act on the first layer only, and
                            // LayerRename returns when the result is null.
                            LayerRename(featureLayers.FirstOrDefault(), commandHelper);
                            break;

                        case PropertiesCommandOption:
                            using (var transaction = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                            {
                                // LayerProperties may await a connection for a web layer. The
                                // transaction and the document lock both stay open across that
                                // await.
                                await LayerProperties(featureLayers, afaDoc, transaction);
                                transaction.Commit();
                            }
                            break;

                        case SynchronizeCommandOption:
                            // Synchronize, discard, extract and locked act only on the web layers
                            // of the selection, filtered by OfType. Here the synchronize helper is
                            // called directly, without WithUndoRecordingOff.
                            await WebFeatureLayerSynchronize(afaDoc, featureLayers.OfType<AfcWebFeatureLayer>().ToArray());
                            break;

                        case DiscardCommandOption:
                            await WebFeatureLayerDiscardEdits(afaDoc, featureLayers.OfType<AfcWebFeatureLayer>().ToArray());
                            break;

                        case ExtractCommandOption:
                            AfaFeatureLayerService.Instance.Extract(afaDoc, featureLayers.OfType<AfcWebFeatureLayer>().ToArray());
                            break;

                        case RemoveCommandOption:
                            // The third argument is false here.
                            AfaFeatureLayerService.Instance.RemoveFeatureLayer(afaDoc, featureLayers, false);
                            break;

                        case IdentifyCommandOption:
                            AfaFeatureLayerService.Instance.Identify(Active.AfaDoc, featureLayers.FirstOrDefault());
                            break;

                        case LockedCommandOption:
                            WebFeatureLayerLocked(featureLayers.OfType<AfcWebFeatureLayer>(), afaDoc);
                            break;

                        case LabelCommandOption:
                            LayerLabel(featureLayers.FirstOrDefault());
                            break;

                        case CreateFeatureCommandOption:
                            LayerCreateFeature(featureLayers.FirstOrDefault());
                            break;

                        case ShareCommandOption:
                            // Only the selected document layers whose geometry passes
                            // ValidateGeometryTypeForSharing are published. The second list is
                            // built from every document layer in the map that passes the same
                            // check, not just the selected ones.
                            var featureLayersToPublish = new List<AfcDocumentFeatureLayer>(featureLayers.OfType<AfcDocumentFeatureLayer>()).Where(ValidateGeometryTypeForSharing).ToList();
                            var featureLayersToExcludeFromMap = Active.AfaDoc.Map.DocumentFeatureLayers.Where(ValidateGeometryTypeForSharing).ToList();

                            await AfaFeatureLayerService.Instance.ShareAsFeatureServiceAsync(Active.AfaDoc, featureLayersToPublish, featureLayersToExcludeFromMap);

                            break;

                        case GenerateSublayersCommandOption:
                            GenerateSublayers(featureLayers.FirstOrDefault(), commandHelper);
                            break;

                        case ManageSublayersCommandOption:
                            ManageSublayers(featureLayers.FirstOrDefault(), commandHelper);
                            break;

                        case SublayerCommandOption:
                            // The sublayer action may open the attribute window, which needs this
                            // transaction. The transaction is committed only after the action
                            // returns.
                            using (var transaction = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                            {
                                SubFeatureLayerAction(featureLayers.FirstOrDefault(), commandHelper, transaction);
                                transaction.Commit();
                            }
                            break;

                        case CurrentLayerCommandOption:
                            // Current makes the symbol layer of the first selected layer active
                            // through the service. FetchCommandOptions does not remove this
                            // keyword when symbol layer activation is unsupported; only symBol and
                            // reDraw are removed in that case.
                            var featureLayer = featureLayers.FirstOrDefault();
                            AfaFeatureLayerService.Instance.ActivateSymbolLayer(afaDoc, featureLayer);
                            break;

                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Registered under two command names. ESRI_Attributes is also flagged NoHistory. Both
        /// commands gather an entity selection and open the attribute editor for every feature
        /// layer or subtype layer the selection touches.
        /// </summary>
        [CommandMethod("AFA", "ESRI_IdentifyFeature", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "ESRI_Attributes", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void IdentifyFeatureCommand()
        {
            using (var commandHelper = new CommandHelper())
            {
                if (!Active.Map.FeatureLayers.Any())
                {
                    commandHelper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                    return;
                }

                // The transaction stays open while the modal editor runs. The AfaCadFeature
                // objects built in OpenIdentifyWindow are bound to it.
                using (Transaction transaction = Active.Database.TransactionManager.StartTransaction())
                {
                    PromptStatus status;
                    // A pickfirst selection, when present, is used without prompting. Otherwise
                    // the user is asked to select entities.
                    var impliedIds = Active.Editor.SelectImpliedIds(out status);
                    // An Ok status with a null id set yields an empty sequence, which
                    // OpenIdentifyWindow reports as "no features found".
                    var ids = status == PromptStatus.OK ? impliedIds ?? Enumerable.Empty<ObjectId>() : commandHelper.PromptSelectionSet(null);

                    // Each entity id is replaced by GetGroupId's result and duplicates are
                    // removed. For example, three selected entities that share one group id are
                    // handed over as a single id.
                    OpenIdentifyWindow(ids.Select(id => id.GetGroupId(transaction)).Distinct().ToArray(),
                        Active.AfaDoc, transaction);

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Internal command that repeatedly inserts the block held in
        /// FeaturePlacer.CurrentBlockObjectId. Each point the user picks gets one block reference.
        /// The loop ends at the first prompt that does not return Ok, such as Esc or an empty
        /// answer.
        /// </summary>
        [CommandMethod("AFA", "Esri_InternalPlaceBlock", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void PlaceBlockCommand()
        {
            var database = Active.AfaDoc.AcadDocument.Database;
            var document = Active.AfaDoc.AcadDocument;
            using (document.LockDocument())
            {
                // AllowArbitraryInput is set on the point prompt so it accepts arbitrary input as
                // well as a picked point.
                var options = new PromptPointOptions(Strings.PlaceFeature_SpecifyInsertPoint)
                { AllowArbitraryInput = true };
                var result = document.Editor.GetPoint(options);

                if (result.Status != PromptStatus.OK) { return; }

                // CurrentUserCoordinateSystem is for the CAD UCS to WCS. 
                // CoordinateSystem3d is for the block reference to the drawing and works off WCS .
                Point3d currentCursor = result.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);

                    // Each insertion runs in its own transaction. A failure on one point does not
                    // undo the blocks already placed at earlier points.
                    do
                    {
                        using (var transaction = database.TransactionManager.StartTransaction())
                        {
                            try
                            {
                                // The block table record is opened for read from the shared
                                // FeaturePlacer id. CreateBlockReference then adds a reference to
                                // that block at the point, which has already been converted to
                                // world coordinates.
                                var blockTableRecord = transaction.GetObjectAs<BlockTableRecord>(FeaturePlacer.CurrentBlockObjectId, OpenMode.ForRead, false);
                                EntityUtilities.CreateBlockReference(database, currentCursor, blockTableRecord, null, null, transaction);
                            }
                            catch (System.Exception exc)
                            {
                                exc.LogDebug();
                            }
                            finally
                            {
                                // The commit sits in finally, so the transaction is committed even
                                // when CreateBlockReference throws. The exception itself is only
                                // written to the debug log.
                                transaction.Commit();
                            }
                        }
                        // The next point is converted from UCS to WCS the same way as the first.
                        // Only an Ok result updates the cursor, and any other status leaves the
                        // loop.
                        result = document.Editor.GetPoint(options);
                        if (result.Status == PromptStatus.OK)
                            currentCursor = result.Value.TransformBy(document.Editor.CurrentUserCoordinateSystem);
                    } while (result.Status == PromptStatus.OK);
            }
        }

        /// <summary>
        /// Opens select-by-attributes for a chosen layer. When the layer has sublayers, it opens
        /// for a chosen subtype layer instead. The prompting and cancel handling mirror
        /// ESRI_CreateFeature, but every layer is offered, not just editable ones.
        /// </summary>
        [CommandMethod("AFA", "ESRI_SelectByAttribute", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void SelectByAttributeCommand()
        {
            using (var commandHelper = new CommandHelper())
            {
                if (!Active.Map.FeatureLayers.Any())
                {
                    commandHelper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                    return;
                }

                var featureLayer = commandHelper.PromptFeatureLayer(Strings.FeatureLayerCommands_SelectFeatureLayer, Active.Map.FeatureLayers);

                if (featureLayer == null || commandHelper.Status == BufferStatus.Cancelled)
                {
                    CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                    return;
                }

                IFeatureSchema featureSchema = featureLayer;
                if (featureLayer.SubLayers != null && featureLayer.SubLayers.Count > 0)
                {
                    var subtypeLayer = commandHelper.PromptFeatureSubLayer(Strings.FeatureLayerCommands_SelectFeatureLayer,
                        featureLayer.SubLayers);

                    if (subtypeLayer == null || commandHelper.Status == BufferStatus.Cancelled)
                    {
                        CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                        return;
                    }
                    featureSchema = (IFeatureSchema)subtypeLayer;
                }

                // The third argument is passed as null.
                AfaFeatureLayerService.Instance.SelectByAttributes(Active.AfaDoc, featureSchema, null);
            }

        }

        /// <summary>
        /// Shares every document layer that passes ValidateForSharing as a feature service. The
        /// network is checked before anything else, and undo recording is off while the share runs.
        /// </summary>
        [CommandMethod("AFA", "ESRI_Share", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static async void ShareCommand()
        {
            if (!AppUtilities.CheckNetwork())
                return;

            var featureLayersToPublish = Active.Map.DocumentFeatureLayers.Where(g => g.ValidateForSharing(Active.AfaDoc)).ToList();

            using (Active.Document.LockDocument())
            {
                // The same filtered list is passed for both list parameters. Exceptions from the
                // share are reported by WithUndoRecordingOff, because this async void method has
                // no try block.
                await WithUndoRecordingOff(() => AfaFeatureLayerService.Instance.ShareAsFeatureServiceAsync(Active.AfaDoc, featureLayersToPublish, featureLayersToPublish));
            }
        }

        [CommandMethod("AFA", "ESRI_SynchronizeAll", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static async void SynchronizeAllCommand()
        {
            if (!AppUtilities.CheckNetwork())
                return;

            using (var commandHelper = new CommandHelper())
            {
                // Only web layers take part in synchronizing. With none, the general
                // no-feature-layers message is printed and nothing is locked.
                if (Active.Map.WebFeatureLayers.Count == 0)
                {
                    commandHelper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                    return;
                }

                using (Active.Document.LockDocument())
                {
                    // Undo recording is suspended for the synchronize, as for discard.
                    await WithUndoRecordingOff(() => WebFeatureLayerSynchronize(Active.AfaDoc, Active.Map.WebFeatureLayers));
                }
            }
        }

        /// <summary>
        /// Rewrites the stored attributes of every feature of every feature layer in one
        /// transaction, which is committed once after all layers are done. With no layers, the loop
        /// does nothing and an empty transaction is committed.
        /// </summary>
        [CommandMethod("AFA", "ESRI_SynchronizeLabel", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void SynchronizeLabelCommand()
        {
            using (var commandHelper = new CommandHelper())
            using (var transaction = Active.Database.TransactionManager.StartTransaction())
            {
                foreach (AfcFeatureLayer featureLayer in Active.Map.FeatureLayers)
                {
                    SynchronizeLabel(featureLayer, Active.AfaDoc, transaction);
                }
                transaction.Commit();
            }
        }

        /// <summary>
        /// Sets the field that drives generated sublayers on a web layer. The choice is limited to
        /// fields that FieldIsValidForSubtype accepts. The helper's Status still reflects the last
        /// prompt made through it in FeatureLayerCommand, so a cancelled state there is reported as
        /// "no web feature layers".
        /// </summary>
        private static void GenerateSublayers(IFeatureSchema featurelayer, CommandHelper commandHelper)
        {
            try
            {
                var wfl = featurelayer as AfcWebFeatureLayer;
                if (wfl == null || commandHelper.Status == BufferStatus.Cancelled)
                {
                    CommandLineMessageService.WriteMessage(Strings.LispError_NoWebFeatureLayers);
                    return;
                }
                using (Active.Document.LockDocument())
                {
                    // The field list is filtered against this layer. A null answer from the field
                    // prompt ends the method without a message.
                    var availablefields = wfl.Fields.Where((IAfcField f) => AfaSublayerUtility.FieldIsValidForSubtype(f, wfl)).ToList();
                    IAfcField result = commandHelper.PromptField(Strings.SublayerField_SetSublayerField, availablefields);
                    if (result == null)
                        return;
                    using (new ArcGISForCad.UI.Common.WaitCursor())
                    {
                        // SetTypeField runs under a wait cursor while the document lock is held.
                        AfaSublayerUtility.SetTypeField(wfl, result, Active.AfaDoc);
                    }
                }
            }
            catch (System.Exception exc)
            {
                // Only the exception's Message is printed here, not the full exception output that
                // other commands write.
                CommandLineMessageService.WriteMessage(exc.Message);
            }
        }

        /// <summary>
        /// Clears the sublayer field of a web layer that supports custom sublayers. A layer without
        /// custom sublayer support gets an error message. Choosing Clear on a layer with no subtype
        /// field does nothing.
        /// </summary>
        private static void ManageSublayers(IFeatureSchema featurelayer, CommandHelper commandHelper)
        {
            try
            {
                var wfl = featurelayer as AfcWebFeatureLayer;
                if (wfl == null || commandHelper.Status == BufferStatus.Cancelled)
                {
                    CommandLineMessageService.WriteMessage(Strings.LispError_NoWebFeatureLayers);
                    return;
                }
                using (Active.Document.LockDocument())
                {
                    if (!wfl.SupportsCustomSublayers)
                    {
                        CommandLineMessageService.WriteMessage(Strings.Sublayers_Error_LayerDoesNotSupportCustomSublayers);
                        return;
                    }
                    // The menu holds only Clear. Any other answer, including a cancel, falls
                    // through without action.
                    var result = commandHelper.PromptStringOptions(Strings.BranchVersion_Commands_ChooseOption, ManageSublayersCommandOptions);
                    if (result == ClearCommandOption && wfl.SubtypeField != null)
                    {
                        using (new ArcGISForCad.UI.Common.WaitCursor())
                        {
                            AfaSublayerUtility.ClearTypeField(wfl, Active.AfaDoc);
                        }
                    }
                }
            }
            catch (System.Exception exc)
            {
                CommandLineMessageService.WriteMessage(exc.Message);
            }
        }

        /// <summary>
        /// Opens the attachment viewer for one web layer. The prompt offers only the map's web
        /// layers, and IsWebFeatureLayer is checked again on the result. A null answer, a cancel,
        /// or a non-web layer prints the not-found message.
        /// </summary>
        [CommandMethod("AFA", "ESRI_ViewAttachments", CommandFlags.Redraw | CommandFlags.Modal | CommandFlags.UsePickSet | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static void ViewAttachment()
        {
            // This command locks the AcadDocument reached through Active.AfaDoc before creating
            // the CommandHelper.
            using (Active.AfaDoc.AcadDocument.LockDocument())
            using (var commandHelper = new CommandHelper())
            {
                if (!Active.Map.FeatureLayers.Any())
                {
                    commandHelper.WriteMessage(Strings.FeatureLayerCommands_DrawingDoesNotHaveFeatureLayers);
                    return;
                }

                var featureLayer = commandHelper.PromptFeatureLayer(Strings.FeatureLayerCommands_SelectFeatureLayer, Active.Map.WebFeatureLayers);
                if (featureLayer == null || commandHelper.Status == BufferStatus.Cancelled || !featureLayer.IsWebFeatureLayer)
                {
                    CommandLineMessageService.WriteMessage(Strings.LispError_NoFeatureLayersFound);
                    return;
                }
                AfaFeatureLayerService.Instance.ViewAttachment(Active.AfaDoc, featureLayer);
            }
        }

        /// <summary>
        /// Synchronizes Web Feature Layers with the server.
        /// </summary>
        internal static async Task<bool> WebFeatureLayerSynchronize(AfaDocument afaDoc, IReadOnlyList<AfcWebFeatureLayer> webFeatureLayers, bool verify = true)
        {
            // The result is false when the list is null, the network check fails, or the drawing
            // is read-only; only the read-only case prints a message. In every other case the
            // result is true once the service call returns, whatever the per-layer outcome.
            if (webFeatureLayers == null)
                return false;

            if (!AppUtilities.CheckNetwork())
                return false;

            if (afaDoc.AcadDocument.IsReadOnly)
            {
                CommandLineMessageService.WriteMessage(Strings.Command_DrawingReadOnly);
                return false;
            }

            // The completion message is written and the named drawing saved once the service call
            // returns, whether or not each layer succeeded.
            await AfaFeatureLayerService.Instance.Synchronize(afaDoc, webFeatureLayers, verify);
            CommandLineMessageService.WriteMessage(Strings.WebFeatureLayer_SynchronizingComplete);
            afaDoc.SaveCurrentNamedDrawing();

            return true;
        }

        /// <summary>
        /// Opens the attribute table for the currently selected features of one layer, or of one
        /// subtype layer when subLayer is given. It returns without action for a null list or for
        /// more than one layer. The parent layer comes from the subtype layer's Parent when it is a
        /// web or document subtype layer, and is featureLayers[0] otherwise.
        /// </summary>
        internal static void LayerAttributes(AfaDocument afaDoc, Transaction transaction, IReadOnlyList<AfcFeatureLayer> featureLayers, AfcSubLayer subLayer = null)
        {
            if (featureLayers == null || featureLayers.Count > 1)
                return;

            AfcFeatureLayer afcSubLayerParentForSubtypeLayer = null;
            if (subLayer != null)
            {
                if (subLayer is AfcWebSubtypeLayer wSubLayer)
                    afcSubLayerParentForSubtypeLayer = wSubLayer.Parent as AfcFeatureLayer;
                if (subLayer is AfcDocumentSubtypeLayer dSubLayer)
                    afcSubLayerParentForSubtypeLayer = dSubLayer.Parent as AfcFeatureLayer;
            }
            // When subLayer is given, the parent is taken from the subtype layer itself, not from
            // featureLayers. SubFeatureLayerAction passes that same parent in a one-item list.
            var parent = subLayer != null ? afcSubLayerParentForSubtypeLayer : featureLayers[0];
            // The selection is filtered by this schema, so with a subtype layer only entities
            // belonging to that subtype are listed. Each feature is still constructed against the
            // parent layer.
            IFeatureSchema featureSchema = subLayer == null ? parent : (IFeatureSchema)subLayer;
            var selectedFeatures = new List<ArcGISForCad.Features.CadFeature>(
                afaDoc.AcadDocument.Editor.GetSelectionIds(featureSchema)
                         .Select(x => new AfaCadFeature(x, afaDoc, parent, transaction))
                    );

            // The map holds exactly one entry, linking the chosen schema to its selected features.
            // All map layers are passed to the view model beside it.
            var layerFeaturesDct = new FeatureSchemaCadFeatureMapDto
            {
                SchemaFeaturesMap = new Dictionary<IFeatureSchema, IReadOnlyList<ArcGISForCad.Features.CadFeature>>
                    { { featureSchema, selectedFeatures } }
            };

            Application.ShowModalWindow(new ArcGISForCad.UI.FeatureDataset.View.AttributeTableView(
                new ArcGISForCad.UI.FeatureDataset.ViewModel.AttributeTableViewModel(Active.Map.FeatureLayers, afaDoc, layerFeaturesDct)));
        }

        /// <summary>
        /// Replaces the pickfirst selection with every entity of the given layers or subtype
        /// layers, then reports the counts. When no entity is found, it prints a message and leaves
        /// the current selection unchanged.
        /// </summary>
        internal static void LayerSelect(IReadOnlyList<IFeatureSchema> featureLayers, AfcDocument currentDoc)
        {
            if (featureLayers == null)
                return;

            var afaDoc = currentDoc as AfaDocument;
            if (afaDoc == null)
                return;
            // Entity ids are gathered from Active.AfaDoc, the same document that the cast
            // currentDoc must be for the selection to make sense.
            var selectedIds = featureLayers.SelectMany(layer => layer.GetEntityIds(Active.AfaDoc)).ToArray();
            if (selectedIds.Length == 0)
            {
                CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
                return;
            }

            int numFoundFeatures;
            using (var openCloseTransaction = afaDoc.AcadDocument.TransactionManager.StartOpenCloseTransaction())
            {
                // GetParentIds maps entity ids to their parent ids through a short open-close
                // transaction, which is committed at once. Its count is reported as the number of
                // features, separate from the number of entities.
                numFoundFeatures = selectedIds.GetParentIds(openCloseTransaction).Count();
                openCloseTransaction.Commit();
            }
            Active.Editor.SetImpliedSelection(selectedIds);

            Utils.RedrawGrips();
            // The message receives the feature count first and the entity count second. For
            // example, 5 selected entities whose GetParentIds yield 2 ids are reported as 2 and 5.
            CommandLineMessageService.WriteMessage(string.Format(Strings.FeatureLayer_FeaturesSelected, numFoundFeatures, selectedIds.Length));
        }

        /// <summary>
        /// Works out which feature layers and subtype layers the selected ids belong to, and opens
        /// the attribute editor for them. Parent layers with hits become schema entries holding
        /// their features. Subtype layers with hits are grouped under their parent.
        /// TotalUniqueCount is the number of ids passed in, including ids that belong to no layer.
        /// </summary>
        internal static void OpenIdentifyWindow(ObjectId[] selectedIds, AfaDocument afaDoc, Transaction transaction)
        {
            // Each map layer is listed first, followed by its subtype layers. This sequence is
            // lazy and is only enumerated when the dictionary is built.
            var extractedFeatureLayers = afaDoc.Map.FeatureLayers.SelectMany(fl =>
            {
                var featureSchemas = fl.Subtypes.Values.Cast<IFeatureSchema>().ToList();
                return Enumerable.Repeat(fl, 1).Concat(featureSchemas);
            });

            if (!selectedIds.Any())
            {
                CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
                return;
            }

            // The values are deferred Intersect sequences. GetFeatureObjectIds is called once per
            // schema here, but each later Any or Select enumerates the intersection again.
            var layerFeaturesDct = extractedFeatureLayers.ToDictionary(x => x, featureLayer =>
                    selectedIds.Intersect(FeatureSelectionUtilities.GetFeatureObjectIds(featureLayer, afaDoc, transaction)));

            // A selection with ids that belong to no layer at all ends with the same not-found
            // message as an empty selection.
            if (!layerFeaturesDct.Values.Any(x => x.Any()))
            {
                CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
                return;
            }

            // Worked example: selected ids {A, B, C}, layer L has A and B, and its subtype S has
            // B. The result maps L to features A and B, groups S under L, and sets
            // TotalUniqueCount to 3 even though C belongs to no layer.
            var schemaFeatureDictFinal = layerFeaturesDct.Where(kvp => kvp.Value.Any() && kvp.Key is AfcFeatureLayer).Select(kvp =>
            {
                var cadFeatures = kvp.Value.Select(id => new AfaCadFeature(id, afaDoc, kvp.Key, transaction)).ToList();
                return new Tuple<IFeatureSchema, IReadOnlyList<ArcGISForCad.Features.CadFeature>>(kvp.Key, cadFeatures);

            }).ToDictionary(tuple => tuple.Item1, tuple => tuple.Item2);

            // A subtype layer whose Parent is not an AfcFeatureLayer is skipped. Several subtype
            // layers with hits under the same parent are collected into one list.
            var subtypesDictionary = new Dictionary<AfcFeatureLayer, List<AfcSubtypeLayer>>();
            foreach (var subtypeLayer in layerFeaturesDct.Where(kvp => kvp.Value.Any() && kvp.Key is AfcSubtypeLayer).Select(kvp => kvp.Key).OfType<AfcSubtypeLayer>())
            {
                var parentLayer = subtypeLayer?.Parent as AfcFeatureLayer;
                if (parentLayer == null) continue;
                if (subtypesDictionary.ContainsKey(parentLayer))
                    subtypesDictionary[parentLayer].Add(subtypeLayer);
                else
                    subtypesDictionary.Add(parentLayer, new List<AfcSubtypeLayer> { subtypeLayer });
            }

            var schemaFeatureMap = new FeatureSchemaCadFeatureMapDto
            {
                TotalUniqueCount = selectedIds.Length,
                SchemaFeaturesMap = schemaFeatureDictFinal,
                SubtypesDictionary = subtypesDictionary
            };

            Application.ShowModalWindow(new ArcGISForCad.UI.FeatureDataset.View.AttributeEditorView(
                new ArcGISForCad.UI.FeatureDataset.ViewModel.AttributeEditorViewModel(afaDoc, schemaFeatureMap)));
        }

        /// <summary>
        /// Runs the work with undo recording off; an exception is reported on the command line, and recording is
        /// turned back on in every case.
        /// </summary>
        private static async Task WithUndoRecordingOff(Func<Task> work)
        {
            // Undo recording is switched off before the work starts. The finally block switches it
            // back on whether the work completes or throws.
            Active.AfaDoc.AcadDocument.Database.DisableUndoRecording(true);
            try
            {
                await work();
            }
            catch (System.Exception exc)
            {
                // The exception is reported and not rethrown. The async void commands that use
                // this helper therefore never see it.
                CommandLineMessageService.WriteExceptionMessage(exc);
            }
            finally
            {
                Active.AfaDoc.AcadDocument.Database.DisableUndoRecording(false);
            }
        }

        /// <summary>
        /// Uses the same guards as WebFeatureLayerSynchronize: null list, network, read-only
        /// drawing. After them it returns the service's own result, without a completion message or
        /// a save.
        /// </summary>
        private static async Task<bool> WebFeatureLayerDiscardEdits(AfaDocument afaDoc, IEnumerable<AfcWebFeatureLayer> webFeatureLayers)
        {
            if (webFeatureLayers == null)
                return false;

            if (!AppUtilities.CheckNetwork())
                return false;

            if (afaDoc.AcadDocument.IsReadOnly)
            {
                CommandLineMessageService.WriteMessage(Strings.Command_DrawingReadOnly);
                return false;
            }

            // The service call runs inside a fresh CommandHelper scope, which is disposed when the
            // awaited result returns.
            using (new CommandHelper())
            {
                return await AfaFeatureLayerService.Instance.DiscardEdits(afaDoc, webFeatureLayers.ToList());
            }
        }

        /// <summary>
        /// Prompts for one subtype layer of featureLayer, then for an action from a menu chosen by
        /// geometry type and by whether the layer is a web layer. The chosen action runs against
        /// that subtype layer. A non-subtype or cancelled pick returns at once.
        /// </summary>
        private static void SubFeatureLayerAction(AfcFeatureLayer featureLayer, CommandHelper commandHelper, Transaction transaction)
        {
            var subtypeLayer = commandHelper.PromptFeatureSubLayer(Strings.FeatureLayerCommands_SelectFeatureLayer, featureLayer.SubLayers) as AfcSubtypeLayer;
            if (subtypeLayer == null)
                return;

            // Point layers get the menu with symBol. Document point layers also get Current here,
            // and web layers then swap in the WebSub* lists, both of which also carry Current.
            var commandOptions = featureLayer.GeometryType == GeometryType.Point
                ? SubFeatureLayerPointCommandOptions
                : SubFeatureLayerCommandOptions;

            if (featureLayer is AfcWebFeatureLayer)
            {
                commandOptions = featureLayer.GeometryType == GeometryType.Point
                   ? WebSubFeatureLayerPointCommandOptions
                   : WebSubFeatureLayerCommandOptions;
            }

            // A null answer prints the Cancelled message. The switch below then matches no case,
            // so nothing further runs.
            var option = commandHelper.PromptSortedStringOptions(string.Empty, commandOptions);

            if (option == null)
                CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);

            var doc = Active.AfaDoc;
            // Select, Zoom and Symbol reuse the layer-level helpers by handing them a one-item
            // list that holds only the subtype layer.
            var featureLayerList = new List<IFeatureSchema> { subtypeLayer };
            var parentLayer = subtypeLayer.Parent as AfcFeatureLayer;
            switch (option)
            {
                // The attribute table is built from the parent layer with the subtype layer passed
                // separately, so the parent must exist. A subtype layer without an AfcFeatureLayer
                // parent gets the no-layer message.
                case AttributesCommandOption:
                    if (parentLayer == null)
                    {
                        CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeatureLayerSpecified);
                        return;
                    }
                    LayerAttributes(doc, transaction, new List<AfcFeatureLayer> { parentLayer }, subtypeLayer);
                    break;
                case SelectCommandOption:
                    LayerSelect(featureLayerList, Active.AfaDoc);
                    break;
                case ZoomCommandOption:
                    LayerZoom(featureLayerList);
                    break;
                case SymbolCommandOption:
                    FeatureLayerSymbolOptions(Active.AfaDoc, featureLayerList);
                    break;
                case CreateFeatureCommandOption:
                    LayerCreateFeature(subtypeLayer);
                    break;
                case IdentifyCommandOption:
                    AfaFeatureLayerService.Instance.Identify(Active.AfaDoc, subtypeLayer);
                    break;
                case CurrentLayerCommandOption:
                    AfaFeatureLayerService.Instance.ActivateSymbolLayer(doc, subtypeLayer);
                    break;
            }
        }

        /// <summary>
        /// Decides whether a document layer's geometry can be shared. Multipatch and polygon layers
        /// are refused and every other geometry type passes; for example, a point layer passes.
        /// </summary>
        private static bool ValidateGeometryTypeForSharing(AfcDocumentFeatureLayer docFeatureLayer)
        {
            return docFeatureLayer.GeometryType != GeometryType.MultiPatch && docFeatureLayer.GeometryType != GeometryType.Polygon;
        }

        #region Create Feature Layers

        /// <summary>
        /// Builds the keyword menu for the selected layers and prompts for a keyword. First it
        /// picks a base list from the selection: one or several layers, web or document, point or
        /// not. Then it removes createFeature, the sublayer options, or the symbol options where
        /// the selection cannot use them. The base list is copied before any removal, so the static
        /// lists are never changed. The caller guarantees the list is not empty, because First is
        /// used on it.
        /// </summary>
        private static string FetchCommandOptions(IReadOnlyCollection<AfcFeatureLayer> featureLayers, AfaDocument doc)
        {
            // Worked example: one web point layer with a symbol layer name, no subtype field, and
            // symbol activation support. It starts from the 17 point-menu keywords, loses
            // sublaYers and manaGe-sublayers, and offers the remaining 15, including
            // Generate-sublayers and symBol.
            bool isMultiFeatureLayers = featureLayers.Count > 1;
            bool hasWebLayers = featureLayers.Any(x => x.IsWebLayer);
            // isPoint is only true for a single-layer selection. A multi-layer menu never takes a
            // point-specific list, even when all the chosen layers are point layers.
            bool isPoint = !isMultiFeatureLayers && featureLayers.First().GeometryType == GeometryType.Point;
            bool hasPolygons = featureLayers.Any(l => l.GeometryType == GeometryType.Polygon);
            bool hasMultipatches = featureLayers.Any(l => l.GeometryType == GeometryType.MultiPatch);
            bool hasSubtypes = featureLayers.Any(l => l.SubtypeField != null);
            // One layer without symbol layer activation support is enough to remove the symbol
            // options for the whole selection.
            bool hasNotSupportsSymbolLayerActivation = featureLayers.Any(l => !AfaFeatureLayerService.Instance.SupportsSymbolLayerActivation(doc, l));
            var commandOptions = new List<string>(new Func<List<string>>(() =>
            {
                if (isMultiFeatureLayers)
                {
                    // A multi-layer selection made only of document layers gets the fixed
                    // three-keyword menu, which already contains sHare.
                    if (!hasWebLayers)
                        return MultiDocumentFeatureLayerCommandOptions;

                    // if shareable, add the share command option for layers that are sharable
                    List<string> result = new List<string>(MultiWebFeatureLayerCommandOptions);

                    // In a mixed selection, sHare is offered when at least one selected document
                    // layer has shareable geometry.
                    if (featureLayers.OfType<AfcDocumentFeatureLayer>().Any(ValidateGeometryTypeForSharing))
                        result.Add(ShareCommandOption);

                    return result;
                }

                // With a single layer, having a web layer means the selected layer is a web layer.
                // The choice between the two web menus then depends only on point geometry.
                if (hasWebLayers)
                {
                    if (!isPoint)
                        return SingleWebFeatureLayerCommandOptions;

                    return SingleWebFeatureLayerPointCommandOptions;
                }

                if (isPoint)
                    return SingleDocumentFeatureLayerPointCommandOptions;

                // A single non-point document layer gets sHare appended to a copy of its menu when
                // its geometry is shareable. A polygon or multipatch layer gets the plain menu.
                if (!ValidateGeometryTypeForSharing(featureLayers.First() as AfcDocumentFeatureLayer))
                    return SingleDocumentFeatureLayerCommandOptions;
                else
                {
                    var documentFeatureCommandOptions = new List<string>(SingleDocumentFeatureLayerCommandOptions);
                    documentFeatureCommandOptions.Add(ShareCommandOption);
                    return documentFeatureCommandOptions;
                }
            })());

            // CreateFeature is withheld when any selected layer is polygon or multipatch, or when
            // the first layer has neither a symbol layer name nor a filter naming one CAD layer,
            // because new features need a CAD layer to be placed on.
            if (hasPolygons || hasMultipatches || (string.IsNullOrWhiteSpace((string)featureLayers.First().Symbol.LayerName) && string.IsNullOrWhiteSpace(AfaFeatureLayerSymbol.GetLayerNameFromQuery(featureLayers.First()))))
            {
                if (commandOptions.Contains(CreateFeatureCommandOption))
                    commandOptions.Remove(CreateFeatureCommandOption);
            }

            // Without a subtype field, the sublayer action and the clear-sublayers option are
            // removed. With one, Generate-sublayers is removed instead, so a layer never offers
            // both generating and managing sublayers.
            if (!hasSubtypes)
            {
                if (commandOptions.Contains(SublayerCommandOption))
                    commandOptions.Remove(SublayerCommandOption);
                if (commandOptions.Contains(ManageSublayersCommandOption))
                    commandOptions.Remove(ManageSublayersCommandOption);
            }
            else
            {
                if (commandOptions.Contains(GenerateSublayersCommandOption))
                    commandOptions.Remove(GenerateSublayersCommandOption);
            }

            // The symBol and reDraw keywords are removed when any layer cannot activate symbol
            // layers. Contains guards each removal, because not every base list holds these
            // keywords.
            if (hasNotSupportsSymbolLayerActivation)
            {
                if (commandOptions.Contains(SymbolCommandOption))
                    commandOptions.Remove(SymbolCommandOption);
                if (commandOptions.Contains(RedrawCommandOption))
                    commandOptions.Remove(RedrawCommandOption);
            }
            // The prompt gets a separate CommandHelper, which is disposed as soon as the answer is
            // returned.
            using (var commandHelper = new CommandHelper())
            {
                return commandHelper.PromptSortedStringOptions(string.Empty, commandOptions);
            }
        }

        /// <summary>
        /// Edits a web layer's definition expression in a dialog seeded with the current
        /// expression. The new query is stored only when the dialog was closed with its Set button.
        /// </summary>
        internal static void FeatureLayerDefinitionQuerySet(AfcWebFeatureLayer featureSchema)
        {
            var vm = new ArcGISForCad.UI.FeatureDataset.ViewModel.DefinitionQueryViewModel(featureSchema.DefinitionExpression);
            Application.ShowModalWindow(new ArcGISForCad.UI.FeatureDataset.View.DefinitionQueryView(vm));
            if (vm.ClosedBySetButton)
                featureSchema.DefinitionExpression = vm.DefinitionQuery;
        }

        /// <summary>
        /// Prompts for a point symbol type and, where the type needs one, a descriptor. It then
        /// assigns the result to the point layers among the given schemas. Point and Automatic need
        /// no descriptor. CogoPoint takes a prefix string and Insert takes a block name, and
        /// cancelling either of those prompts returns silently.
        /// </summary>
        private static void FeatureLayerSymbolAssign(AfaDocument afaDoc, IReadOnlyList<IFeatureSchema> featureSchemas)
        {
            // This filter is deferred. Non-point schemas are skipped when the loop at the end
            // runs, and they never receive a symbol.
            IEnumerable<IFeatureSchema> pointFeatureLayersSchemas = featureSchemas.Where(t => t.GeometryType == GeometryType.Point);
            AfaSymbolTypeEnum selectedSymbolType = CommandHelper.PromptPointSymbolTypes(string.Empty);
            string symbolType = string.Empty;
            string symbolDescriptor = string.Empty;

            // Each branch sets symbolType to the chosen type's DisplayName. A type that matches
            // none of the branches leaves it empty, and that empty value is reported as Cancelled
            // below.
            if (Equals(selectedSymbolType, AfaPointSymbolTypeEnum.Point) || Equals(selectedSymbolType, AfaSymbolTypeEnum.Automatic))
                symbolType = selectedSymbolType.DisplayName;
            if (Equals(selectedSymbolType, AfaPointSymbolTypeEnum.CogoPoint))
            {
                // Prompt for CoGO prefix
                PromptResult result = Active.Editor.GetString(Strings.SymbolSelector_PromptCogoPrefix);
                // Only an Ok answer is used. The entered prefix becomes the descriptor, and for
                // example an Insert choice with block "B1" passes the Insert display name and
                // "B1".
                if (result.Status == PromptStatus.OK)
                {
                    symbolType = selectedSymbolType.DisplayName;
                    symbolDescriptor = result.StringResult;
                }
                else
                    return;
            }

            if (Equals(selectedSymbolType, AfaPointSymbolTypeEnum.Insert))
            {
                string blockName = CommandHelper.PromptBlockNames(Strings.FeatureLayerCommand_SelectBlockName);
                if (string.IsNullOrWhiteSpace(blockName))
                    return;

                symbolType = selectedSymbolType.DisplayName;
                symbolDescriptor = blockName;
            }

            // An empty symbolType here means the chosen type matched none of the branches above,
            // so the command is reported as cancelled.
            if (string.IsNullOrWhiteSpace(symbolType))
            {
                CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return;
            }

            foreach (IFeatureSchema featureLayer in pointFeatureLayersSchemas)
            {
                AfaFeatureLayerService.Instance.AssignSymbol(afaDoc, featureLayer, symbolType, symbolDescriptor);
            }
        }

        /// <summary>
        /// Lists the drawing's CAD layers that the document's tracking layer manager does not
        /// track, and opens the symbol layer picker for the given schema with that list. The
        /// initial capacity of 10 only sizes the list; it is not a limit.
        /// </summary>
        internal static void FeatureLayerSymbolLayerAssign(AfaDocument afaDoc, IFeatureSchema featureSchema)
        {
            var availableLayers = new List<string>(10);
            Database database = afaDoc.AcadDocument.Database;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                // The transaction is used only to read layer records, and it is disposed without a
                // Commit.
                foreach (LayerTableRecord layer in database.Layers(transaction, OpenMode.ForRead))
                {
                    if (!afaDoc.AfaTrackingLayerManager.CadLayerIsTracked(layer.ObjectId))
                        availableLayers.Add(layer.Name);
                }
            }
            // The window is opened after the transaction has closed, so the view model receives
            // plain layer names, not open records.
            Application.ShowModalWindow(new ArcGISForCad.UI.FeatureDataset.SelectSymbol.SelectSymbolLayerView(new ArcGISForCad.UI.FeatureDataset.SelectSymbol.SelectSymbolLayerViewModel(afaDoc, featureSchema, availableLayers)));
        }

        /// <summary>
        /// Submenu for the symBol option. Assign prompts for and applies a new point symbol, while
        /// Redraw redraws features with each layer's current symbol. AllowNone is false, so an
        /// empty answer is not accepted as a choice.
        /// </summary>
        private static void FeatureLayerSymbolOptions(AfaDocument afaDoc, IReadOnlyList<IFeatureSchema> featureSchemas)
        {
            var pko = new PromptKeywordOptions(string.Empty)
            { AllowNone = false };
            pko.Keywords.Add(SymbolAssignEntityTypeCommandOption);
            pko.Keywords.Add(SymbolRedrawCommandOption);
            PromptResult pr = Active.Editor.GetKeywords(pko);

            // Any status other than Ok, including a cancel, prints the Cancelled message and
            // returns.
            if (pr.Status != PromptStatus.OK)
            {
                CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);
                return;
            }

            switch (pr.StringResult)
            {
                case SymbolAssignEntityTypeCommandOption:
                    FeatureLayerSymbolAssign(afaDoc, featureSchemas);
                    break;

                case SymbolRedrawCommandOption:
                    FeatureLayerSymbolRedraw(afaDoc, featureSchemas);
                    break;
            }
        }

        /// <summary>
        /// Redraws the point layers among the given schemas, each with its own stored symbol type
        /// and descriptor. A layer with a null Symbol passes null for both.
        /// </summary>
        private static void FeatureLayerSymbolRedraw(AfcDocument afaDoc, IEnumerable<IFeatureSchema> featureSchemas)
        {
            IEnumerable<IFeatureSchema> pointFeatureLayersSchemas = featureSchemas.Where(t => t.GeometryType == GeometryType.Point);
            foreach (IFeatureSchema featureLayer in pointFeatureLayersSchemas)
            {
                AfaFeatureLayerService.Instance.RedrawFeatures(afaDoc, featureLayer, (string)featureLayer.Symbol?.SymbolType, (string)featureLayer.Symbol?.SymbolDescriptor);
            }
        }

        /// <summary>
        /// Shared by the layer menu and the sublayer menu. A null schema, which can come from
        /// FirstOrDefault, does nothing.
        /// </summary>
        private static void LayerCreateFeature(IFeatureSchema featureSchema)
        {
            if (featureSchema == null)
                return;

            AfaFeatureLayerService.Instance.CreateFeature(Active.AfaDoc, featureSchema);
        }

        /// <summary>
        /// Label submenu for one layer. Pick and Remove go to the service, and Synchronize rewrites
        /// stored attributes for every feature of the layer in its own transaction. A layer that
        /// does not support labeling only gets a message.
        /// </summary>
        private static void LayerLabel(AfcFeatureLayer featureLayer)
        {
            if (featureLayer == null)
                return;

            if (!featureLayer.SupportsLabeling)
            {
                CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommands_NoFieldsSupportingLabeling);
                return;
            }

            // This menu uses the capitalised "Synchronize" and "Remove" constants. They are not
            // the layer menu's syNchronize and reMove, so the answers cannot be confused across
            // the two menus.
            var labelCommandOptions = new List<string> { PickLabelCommandOption, SynchronizeLabelCommandOption, RemoveLabelCommandOption };

            using (var commandHelper = new CommandHelper())
            {
                var option = commandHelper.PromptStringOptions(string.Empty, labelCommandOptions);

                // A null answer prints Cancelled and then matches no case in the switch.
                if (option == null)
                    CommandLineMessageService.WriteMessage(Strings.Command_Cancelled);

                switch (option)
                {
                    case PickLabelCommandOption:
                        AfaFeatureLayerService.Instance.PickLabel(Active.AfaDoc, featureLayer);
                        break;

                    case RemoveLabelCommandOption:
                        AfaFeatureLayerService.Instance.RemoveLabel(Active.AfaDoc, featureLayer);
                        break;

                    case SynchronizeLabelCommandOption:
                        using (var transaction = Active.Database.TransactionManager.StartTransaction())
                        {
                            SynchronizeLabel(featureLayer, Active.AfaDoc, transaction);
                            transaction.Commit();
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Displays the properties (Layer properties) UI.
        /// </summary>
        private static async Task LayerProperties(IReadOnlyList<AfcFeatureLayer> featureLayers, AfaDocument afaDoc, Transaction transaction)
        {
            // Only a single layer is handled. A null list, or a selection of all layers with more
            // than one entry, returns without showing anything.
            if (featureLayers == null || featureLayers.Count > 1)
                return;

            var featureLayer = featureLayers[0];
            // ConditionDto.Instance is a static value. It is replaced on every call with composite
            // condition settings built inside the caller's transaction.
            ArcGISForCad.Features.ConditionDto.Instance = afaDoc.CreateCompositeConditionSettings(transaction);

            var propertiesViewModel = new ArcGISForCad.UI.FeatureDataset.ViewModel.FeatureLayerViewModel(afaDoc, featureLayer, null);
            // Web layers are connected before their own properties view opens. The connection
            // result is not checked, so the view opens even when the connection failed.
            if (featureLayer is AfcWebFeatureLayer webLayer)
            {
                await webLayer.ConnectAsync(true);
                Application.ShowModalWindow(new ArcGISForCad.UI.FeatureDataset.View.WebFeatureLayerPropertiesView(propertiesViewModel));
            }
            else
            {
                Application.ShowModalWindow(new ArcGISForCad.UI.FeatureDataset.View.FeatureLayerView(propertiesViewModel));
            }
        }

        /// <summary>
        /// Renames one layer to a name entered at the prompt. When the entered name equals the
        /// current name under Equals, it is assigned as entered. Otherwise the map's
        /// GenerateUniqueFeatureLayerName result is used. The equality check keeps the layer's own
        /// current name out of that uniqueness step.
        /// </summary>
        private static void LayerRename(AfcFeatureLayer featureLayer, CommandHelper commandHelper)
        {
            if (featureLayer == null)
                return;

            var layerName = new InsensitiveComparisonString(commandHelper.PromptString(string.Empty, false));
            featureLayer.Name = Equals(featureLayer.Name, layerName) ? layerName : Active.Map.GenerateUniqueFeatureLayerName(layerName);
        }

        private static void LayerZoom(IReadOnlyList<IFeatureSchema> featureLayers)
        {
            if (featureLayers == null)
                return;

            // Entity ids of all the given layers or subtype layers are collected. With none, a
            // message is printed and the view does not change.
            var layerIds = featureLayers.SelectMany(layer => layer.GetEntityIds(Active.AfaDoc)).ToArray();
            if (!layerIds.Any())
            {
                CommandLineMessageService.WriteMessage(Strings.FeatureLayerCommand_NoFeaturesFound);
                return;
            }

            //Save the selection
            PromptSelectionResult res = Active.Editor.SelectImplied();

            //Zoom to layer 
            SelectionSet sset = null;
            // Only an Ok status keeps the prior selection. Otherwise sset stays null, and no
            // earlier selection is restored after the zoom.
            if (res.Status == PromptStatus.OK)
                sset = res.Value;

            // The layers' entities are set as the pickfirst selection only for the zoom.
            // ZoomObjects(false) is called while that selection is in place.
            Active.Editor.SetImpliedSelection(layerIds);
            Utils.ZoomObjects(false);

            //Reset original selection
            Active.Editor.SetImpliedSelection(sset);
            // After the zoom, the user's earlier selection is put back, and grips are redrawn for
            // it.
            Utils.RedrawGrips();
        }

        /// <summary>
        /// Rewrites the stored attributes of every feature of one layer, within the caller's
        /// transaction. Feature ids come from Active.AfaDoc, while each AfaCadFeature is bound to
        /// afaDoc.
        /// </summary>
        private static void SynchronizeLabel(AfcFeatureLayer featureLayer, AfaDocument afaDoc, Transaction transaction)
        {
            var validCadFeatures = FeatureSelectionUtilities.GetFeatureObjectIds(featureLayer, Active.AfaDoc, transaction).Select(id => new AfaCadFeature(id, afaDoc, featureLayer, transaction));
            foreach (var cadFeature in validCadFeatures)
            {
                // SaveAttributes is called for each feature with this layer, the caller's
                // transaction, and null as its third argument. The caller commits afterwards.
                cadFeature.SaveAttributes(featureLayer, transaction, null);
            }
        }

        /// <summary>
        /// Asks once whether the given web layers should be locked, then applies the answer to all
        /// of them in one service call.
        /// </summary>
        private static void WebFeatureLayerLocked(IEnumerable<AfcWebFeatureLayer> webFeatureLayers, AfaDocument afaDoc)
        {
            using (var commandHelper = new CommandHelper())
            {
                // The prompt returns true, false, or null for cancel. A null answer returns with
                // no message and no change.
                var option = commandHelper.PromptTrueFalseCancel(Strings.FeatureLayerCommand_PromptWebFeatureLayerLocked);
                if (option == null)
                    return;

                AfaFeatureLayerService.Instance.SetLocked(afaDoc, webFeatureLayers.ToArray(), option == true);
            }
        }

        #endregion Create Feature Layers

        #endregion Methods
    }
}
