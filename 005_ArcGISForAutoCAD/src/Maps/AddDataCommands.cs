/*
 * Implements AutoCAD commands that add web map image and feature layers to the active drawing,
 * taking a URL typed at the command line, a URL entered in a dialog, or an item picked in a portal
 * browsing window. AddData reads which of its three registered names started it and branches to
 * one of those three routes. The URL routes converge on AddLayerAction and then AddLayer, which
 * builds the layers, splits them by kind, adds each kind to the document and refreshes portal
 * credentials. A static reference to the open browsing window is shared by the members: it is set
 * when the window opens, cleared by its Closed handler, used to refuse a second launch, and used
 * to hide the window while a feature service is added.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Controls;

using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;

using ArcGISForAutoCAD.App;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;

using ArcGISForCad.App;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Map;
using ArcGISForCad.Portal;
using ArcGISForCad.UI.MapLayers.ViewModels;
using ArcGISForCad.UI.MapLayers.Views;
using ArcGISForCad.UI.PortalBrowsing.AddData.ViewModel;
using DisplayMessageService = ArcGISForAutoCAD.Common.DisplayMessageService;
using Exception = System.Exception;

namespace ArcGISForAutoCAD.Maps
{
    /// <summary>
    /// Static fields persist across every invocation of these commands, so the window reference
    /// outlives the command that set it.
    /// </summary>
    public static class AddDataCommands
    {
        /// <summary>
        /// This is to prevent multiple calls to the AddData command
        /// in the case that user launch two commands before first one finishes.
        /// </summary>
        private static AddDataWindow _currentAddDataWindow;
        /// <summary>
        /// When true, AddData returns at once without any message; the two non-dialog branches
        /// reset it to false at their end.
        /// </summary>
        private static bool _initializingAddData = false;

        /// <summary>
        /// One handler serves all three command names; there is no parameter to tell them apart, so
        /// AddData inspects CMDNAMES instead.
        /// </summary>
        [CommandMethod("AFA", "ESRI_AddDataUrl", CommandFlags.Modal | CommandFlags.NoPaperSpace | CommandFlags.NoHistory | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "-ESRI_AddData", CommandFlags.Modal | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        [CommandMethod("AFA", "ESRI_AddData", CommandFlags.Modal | CommandFlags.NoPaperSpace | CommandFlags.NoUndoMarker | CommandFlags.NoBlockEditor)]
        public static async void AddData()
        {
            // CMDNAMES holds the names of the currently active commands, and the comparisons below
            // test this whole string.
            string currentCommand = Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CMDNAMES").ToString();

            if (_initializingAddData)
            {
                return;
            }

            // The reference is non-null only while the browsing window is open, since only
            // SelectorWindow_Closed clears it; all three variants are refused while it is open.
            if (_currentAddDataWindow != null)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(ArcGISForCad.Resources.Localization.Strings.AddData_InProcess);
                return;
            }

            // Get a TemplateCollection for AFCs that have pop-ups.
            AfcFeatureLayerPropertyTemplateCollection templateCollection = Active.AfaDoc.FeatureLayerPropertyTemplateCollection;
            // Get a DomainCollection for AFCs that have editiable attributes that require a combobox.
            DomainCollection domainCollection = Active.AfaDoc.DomainCollection;

            // The comparison ignores case, so a name typed in any casing still selects the URL
            // dialog.
            if (currentCommand.Equals("ESRI_AddDataUrl", StringComparison.InvariantCultureIgnoreCase))
            {
                // This makes no sense wihtout a network connection.
                if (!AppUtilities.CheckNetwork())
                {
                    return;
                }

                // Add Data by Url with Dialog.
                AddDataByUrlView view = new AddDataByUrlView();
                // The dialog's view model receives AddLayerAction as a delegate, so adding from
                // the dialog goes through the same network check, messages and failure handling as
                // the command-line route.
                AddDataByUrlViewModel viewmodel = new AddDataByUrlViewModel(AddLayerAction, domainCollection, templateCollection);
                view.DataContext = viewmodel;

                // ShowModalWindow blocks until the dialog closes; this dialog is not stored in
                // _currentAddDataWindow, so the check above does not cover it.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(view);
            }
            else if (currentCommand.StartsWith("-", StringComparison.Ordinal))
            {
                // This makes no sense wihtout a network connection.
                if (!AppUtilities.CheckNetwork())
                {
                    return;
                }

                // Add Data by Url from command line.
                AddByUrl(domainCollection, templateCollection);

                _initializingAddData = false;
            }
            else
            {
                // Connect to the Portal.
                if (Active.Session.NetworkAvailable)
                {
                    // Connecting happens only when the session reports a network; otherwise the
                    // current portal is used as it is.
                    await AfcSession.PortalManager.CurrentPortal.ConnectAsync();
                }

                // Check to see if the current Portal is has a WebAGOL valid GeocodeServers URL...
                // Focus on the Runtime or only portal with a valid GeocodeServers.
                if (AfcSession.PortalManager.CurrentPortal.HasRuntimePortal == false)
                {
                    AfcPortal validPortal = AfcSession.PortalManager.Portals.FirstOrDefault(p => p.HasRuntimePortal);

                    // If none are found, just find one that we can get it from.
                    if (validPortal == null)
                    {
                        validPortal = AfcSession.PortalManager.Portals.FirstOrDefault(p => p.IsArcGISOnline);
                    }

                    if (validPortal != null)
                    {
                        await validPortal.ConnectAsync();
                        AfcSession.PortalManager.CurrentPortal = validPortal.HasRuntimePortal
                            ? validPortal
                            : AfcSession.PortalManager.CurrentPortal;
                    }
                }

                _currentAddDataWindow = null;
                // A fresh window is built on each launch, with the Closed handler that later
                // clears this field.
                _currentAddDataWindow = CreateAddDataWindow(domainCollection, templateCollection);

                // While this modal window is open, AddLayerActionByItem uses the stored reference
                // to hide and restore it.
                Autodesk.AutoCAD.ApplicationServices.Core.Application.ShowModalWindow(_currentAddDataWindow);

                _initializingAddData = false;
            }
        }

        /// <summary>
        /// Prompts for a URL, validates it, then hands it to AddLayerAction. Cancel, Esc or blank
        /// input returns without a message. The outer status bar message lasts for the whole
        /// operation, and the inner one lasts only during the prompt.
        /// </summary>
        private static async void AddByUrl(
            DomainCollection domainCollection,
            AfcFeatureLayerPropertyTemplateCollection templateCollection)
        {
            using (new CommandHelper())
            {
                using (new DisplayMessageService.AfaStatusBarMessage(ArcGISForCad.Resources.Localization.Strings.AddData_AddingByURL))
                {
                    string url;

                    using (new DisplayMessageService.AfaStatusBarMessage(ArcGISForCad.Resources.Localization.Strings.AddData_RequestingURL))
                    {
                        var pStrOpts = new Autodesk.AutoCAD.EditorInput.PromptStringOptions(
                            System.Environment.NewLine + ArcGISForCad.Resources.Localization.Strings.AddData_Url + ": ")
                        { AllowSpaces = false };

                        var result = Active.Editor.GetString(pStrOpts);

                        if (result.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                        {
                            return;
                        }
                        else
                        {
                            if (string.IsNullOrWhiteSpace(result.StringResult))
                            {
                                return;
                            }
                        }

                        url = result.StringResult;
                    }

                    // Validation runs before any layer is created, so an invalid URL reports its
                    // specific ErrorMessage rather than the generic AddData_Fail.
                    var validationInfo = await RuntimeLayerFactory.ValidateRuntimeLayer(url);

                    if (validationInfo.IsValid)
                    {
                        await AddLayerAction(url, domainCollection, templateCollection);
                    }
                    else
                    {
                        DisplayMessageService.CommandLineMessageService.WriteMessage(validationInfo.ErrorMessage);
                    }
                }
            }
        }

        /// <summary>
        /// Creates layers from the URL and adds the image layers and the feature layers separately.
        /// It returns true if either group was added. For example, a URL yielding two feature
        /// layers and no image layers leaves genericMapSuccess false, so the result equals
        /// featureLayerSuccess.
        /// </summary>
        private static async Task<bool> AddLayer(
            string url,
            DomainCollection domainCollection,
            AfcFeatureLayerPropertyTemplateCollection templateCollection,
            string definitionQuery = null,
            string branchName = null)
        {
            using (new DisplayMessageService.AfaStatusBarMessage(string.Format(ArcGISForCad.Resources.Localization.Strings.AddData_AddingByURLFrom, url)))
            {
                AfcLayerCollection layers = await AfcLayer.CreateAfcLayers(url, domainCollection, templateCollection);

                // A null or empty result returns false without touching the document, and
                // AddLayerAction then prints AddData_Fail.
                if (layers == null || !layers.Any())
                {
                    return false;
                }

                // Only these two layer types are kept; layers of any other type are not added.
                var webFeatureLayers = new AfcLayerCollection(layers.OfType<AfcWebFeatureLayer>());
                var webImageLayers = new AfcLayerCollection(layers.OfType<AfcWebImageLayer>());

                bool genericMapSuccess = false;
                if (webImageLayers.Any())
                {
                    genericMapSuccess = await Active.AfaDoc.AddWebImageLayers(webImageLayers);
                }

                bool featureLayerSuccess = false;
                if (webFeatureLayers.Any())
                {
                    // The definition query and branch name are set on every feature layer before
                    // it is added, and image layers never receive them; blank values leave each
                    // layer's own settings untouched.
                    if (!string.IsNullOrWhiteSpace(definitionQuery))
                    {
                        foreach (AfcLayer layer in webFeatureLayers)
                        {
                            ((AfcWebFeatureLayer)layer).DefinitionExpression = definitionQuery;
                        }
                    }

                    if (!string.IsNullOrWhiteSpace(branchName))
                    {
                        foreach (AfcLayer layer in webFeatureLayers)
                        {
                            ((AfcWebFeatureLayer)layer).BranchName = (ArcGISForCad.Common.InsensitiveComparisonString)branchName;
                        }
                    }

                    featureLayerSuccess = await Active.AfaDoc.AddWebFeatureLayers(webFeatureLayers).ConfigureAwait(true);
                }

                // Credentials are refreshed whether or not either add succeeded; after
                // ConfigureAwait(false), the return may resume off the UI thread.
                await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);

                return genericMapSuccess || featureLayerSuccess;
            }
        }

        /// <summary>
        /// Shared entry point for the command line and the URL dialog. It returns true only on
        /// success, and every failure path writes a message to the command line.
        /// </summary>
        internal static async Task<bool> AddLayerAction(
            string url,
            DomainCollection domainCollection,
            AfcFeatureLayerPropertyTemplateCollection templateCollection,
            string definitionQuery = null,
            string branchName = null)
        {
            // This makes no sense wihtout a network connection.
            if (!AppUtilities.CheckNetwork())
            {
                return false;
            }

            // The URL is echoed, or the no-item text if it is blank; a blank URL then stops before
            // any layer work.
            DisplayMessageService.CommandLineMessageService.WriteMessage(string.IsNullOrWhiteSpace(url) ? ArcGISForCad.Resources.Localization.Strings.MapLayerCommands_NoItemSelected : url);

            if (string.IsNullOrWhiteSpace(url))
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(ArcGISForCad.Resources.Localization.Strings.MapLayerCommands_NoItemSelected);
                return false;
            }

            // Any exception from creating or adding the layers becomes AddData_Fail. A false
            // result from AddLayer falls through to the same message below.
            try
            {
                if (await AddLayer(url, domainCollection, templateCollection, definitionQuery, branchName))
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(ArcGISForCad.Resources.Localization.Strings.AddData_Success);

                    return true;
                }
            }
            catch (Exception)
            {
                DisplayMessageService.CommandLineMessageService.WriteMessage(ArcGISForCad.Resources.Localization.Strings.AddData_Fail);

                return false;
            }

            DisplayMessageService.CommandLineMessageService.WriteMessage(ArcGISForCad.Resources.Localization.Strings.AddData_Fail);

            return false;
        }

        /// <summary>
        /// Adds an item picked in the browsing window. For a feature service, the window is hidden
        /// during the add and restored in finally, even when the add throws or returns false. The
        /// network check returns inside the using block, so the status message ends there as well.
        /// </summary>
        internal static async Task<bool> AddLayerActionByItem(AfcPortalItem portalItem)
        {
            using (new DisplayMessageService.AfaStatusBarMessage(string.Format(ArcGISForCad.Resources.Localization.Strings.AddData_AddingPortalItem, portalItem.Title)))
            {
                if (!AppUtilities.CheckNetwork())
                {
                    return false;
                }

                // A null item Url only changes the displayed text; the add still proceeds, because
                // AddLayersByItem takes the item itself.
                string url = portalItem.Url?.AbsoluteUri;

                var cl = new DisplayMessageService.CommandLineMessageService();
                cl.DisplayInformation(string.IsNullOrWhiteSpace(url) ? ArcGISForCad.Resources.Localization.Strings.MapLayerCommands_NoItemSelected : url);

                try
                {
                    if (portalItem.IsFeatureService)
                    {
                        _currentAddDataWindow?.HideWindow();
                    }

                    // NOTE: View model already created the layers...it's just adding right now.
                    bool success = await Active.AfaDoc.AddLayersByItem(portalItem);

                    if (success)
                    {
                        // Unlike AddLayer, credentials are refreshed here only after a successful
                        // add.
                        await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(true);
                    }

                    return success;
                }
                catch (Exception ex)
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(ex.Message);

                    return false;
                }
                finally
                {
                    if (portalItem.IsFeatureService)
                    {
                        _currentAddDataWindow?.UnHideWindow();
                    }
                }
            }
        }

        /// <summary>
        /// The view model gets the AFA portal item and template service instances plus the active
        /// document's domain and template collections.
        /// </summary>
        private static AddDataWindow CreateAddDataWindow(
            DomainCollection domainCollection,
            AfcFeatureLayerPropertyTemplateCollection templateCollection)
        {
            // Use AFA Instances...
            var viewModel = new AddDataViewModel(
                Portals.AfaPortalItemService.Instance,
                Templates.AfaTemplateService.Instance,
                domainCollection,
                templateCollection);

            var window = new AddDataWindow
            {
                DataContext = viewModel
            };

            // This handler is what clears the static reference; without it, the in-process check
            // in AddData would refuse every later launch.
            window.Closed += SelectorWindow_Closed;

            return window;
        }

        /// <summary>
        /// Follows the same pattern as AddLayerActionByItem but calls ImportSchema instead. It
        /// rejects items that are not feature services with no message, and it does not hide the
        /// browsing window.
        /// </summary>
        private static async Task<bool> ImportSchemaActionByItem(AfcPortalItem portalItem)
        {
            using (new DisplayMessageService.AfaStatusBarMessage(string.Format(ArcGISForCad.Resources.Localization.Strings.AddData_AddingPortalItem, portalItem.Title)))
            {
                if (!AppUtilities.CheckNetwork())
                {
                    return false;
                }

                // We only supports Feature Services (Feature Layer) at this time.
                if (!portalItem.IsFeatureService)
                {
                    return false;
                }

                string url = portalItem.Url?.AbsoluteUri;

                var cl = new DisplayMessageService.CommandLineMessageService();
                cl.DisplayInformation(string.IsNullOrWhiteSpace(url) ? ArcGISForCad.Resources.Localization.Strings.MapLayerCommands_NoItemSelected : url);

                try
                {
                    bool success = await Active.AfaDoc.ImportSchema(portalItem);

                    if (success)
                    {
                        await AfcSession.PortalManager.UpdatePortalCredentialsFromCacheAsync().ConfigureAwait(false);
                    }

                    return success;
                }
                catch (Exception ex)
                {
                    DisplayMessageService.CommandLineMessageService.WriteMessage(ex.Message);

                    return false;
                }
            }
        }

        private static void SelectorWindow_Closed(object sender, EventArgs e)
        {
            // The reference is cleared regardless of which window raised the event.
            _currentAddDataWindow = null;
        }
    }
}
