/*
 * Hooks the plug-in into AutoCAD's load and unload: loading passes ribbon setup to RibbonHelper,
 * subscribes to three document events and sets the culture, and unloading removes those handlers.
 * The handlers keep shared validation state and the results palette in step with document changes.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;
using IndoorsForAutoCAD.Common;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using RibbonControl = Autodesk.Windows.RibbonControl;

namespace IndoorsForAutoCAD
{
    class IFAApplication : IExtensionApplication
    {
        public void Initialize()
        {
            RibbonHelper.OnRibbonFound(IfaRibbon.SetupRibbon);
	        Application.DocumentManager.DocumentActivated += DocumentManager_DocumentActivated;
			Application.DocumentManager.DocumentToBeDeactivated += DocumentManager_DocumentToBeDeactivated;
	        Application.DocumentManager.DocumentToBeDestroyed += DocumentManager_DocumentToBeDestroyed;
        
			// Set culture
	        Active.SetCulture(new System.Globalization.CultureInfo(SystemObjects.DynamicLinker.ProductLcid));

		}

        public void Terminate()
		{
			// Each handler added in Initialize is detached here, so the document manager keeps no
			// references to this object.
			Application.DocumentManager.DocumentActivated -= DocumentManager_DocumentActivated;
			Application.DocumentManager.DocumentToBeDeactivated -= DocumentManager_DocumentToBeDeactivated;
			Application.DocumentManager.DocumentToBeDestroyed -= DocumentManager_DocumentToBeDestroyed;
		}

		private void DocumentManager_DocumentActivated(object sender, DocumentCollectionEventArgs e)
		{
			if (e.Document == null)
			{
				return;
			}
			RefreshResultsWindow();
		}

		private void DocumentManager_DocumentToBeDeactivated(object sender, DocumentCollectionEventArgs e)
		{
			// Reactors are unregistered only while the palette set exists and is shown.
			if (PaletteCollection.PaletteSet != null && PaletteCollection.PaletteSet.Visible)
			{
				ErrorMarkReactors.Instance.UnRegister();
			}
		}

		private void DocumentManager_DocumentToBeDestroyed(object sender, DocumentCollectionEventArgs e)
		{
			Active.ValidationErrors.ClearErrors();
		}

		private static void RefreshResultsWindow()
		{
			// A null error list counts the same as an empty one: no last run.
			Active.ValidationErrors.IsLastRunAvailable = Active.ValidationErrors.Errors != null && Active.ValidationErrors.Errors.Count > 0;
			if (PaletteCollection.PaletteSet != null && PaletteCollection.PaletteSet.Visible)
			{
				// When the palette is hidden or absent, no command is sent.
				Active.Document.SendCommand("ESRI_INDOORS_ShowResults", true, true);
			}
        }
    }
}
