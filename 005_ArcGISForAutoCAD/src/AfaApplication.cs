/*
 * Serves as the plug-in's AutoCAD entry point: Initialize builds one static AfaSession, hooks
 * document activation, attaches the feature context menu, registers ribbon setup and sets the
 * session culture from the product LCID. Terminate ends the session and unhooks the handler and
 * menu.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.App;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Ribbon;
using ArcGISForCad.App;
using ArcGISForCad.Document;
using ArcGISForCad.UI;
using System;
using System.Globalization;
using Autodesk.Windows;
using System.Windows.Controls.Primitives;

namespace ArcGISForAutoCAD
{
    internal class AfaApplication : IExtensionApplication
    {
        public static AfaSession CurrentSession;
        public void Initialize()
        {
            try
            {
                CurrentSession = new AfaSession();
            }
            catch (AfcInitializationException ex)
            {
                CommandLineMessageService.WriteMessage(ex.Message);
                // Rethrowing after echoing the message lets the load fail with CurrentSession left
                // unassigned.
                throw new System.Exception(ex.Message);
            }

            // Subscribing only after the session exists matters because the handler writes to
            // CurrentSession.
            Application.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;
            FeatureEntityContextMenu.Attach();

            // Ribbon setup is handed over as a callback instead of being run here.
            RibbonHelper.OnRibbonFound(AfaRibbon.SetupRibbon);

            var displayCultureName = SystemObjects.DynamicLinker.ProductLcid;
            CurrentSession.SetCulture(new CultureInfo(displayCultureName));
        }

        public void Terminate()
        {
            CurrentSession.Terminate();
            Application.DocumentManager.DocumentActivated -= DocumentManager_DocumentActivated;
            FeatureEntityContextMenu.Detach();
        }

        private static void DocumentManager_DocumentActivated(object sender,
                                                              DocumentCollectionEventArgs e)
        {
            // A null document is ignored, so the current document stays unchanged.
            if (e.Document == null)
            {
                return;
            }
            // A drawing activated for the first time gets its document, which registers itself.
            CurrentSession.CurrentDocument = (AfcDocument)DocumentManager.GetData(e.Document) ?? new AfaDocument(e.Document);
        }
    }
}
