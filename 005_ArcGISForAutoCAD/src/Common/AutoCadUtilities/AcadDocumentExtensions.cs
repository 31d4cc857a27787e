/*
 * Shows a WPF window modeless over a given AutoCAD document: that document is made current and
 * restored if minimized, then the window opens owned by the AutoCAD main window.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Internal;
using System.Windows;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    using Document = Autodesk.AutoCAD.ApplicationServices.Document;

    public static class AcadDocumentExtensions
    {
        public static void ShowModelessWindow(this Document acadDocument, Window window)
        {
            // Hacky: Overwrite the current document in order to make dialog appear on currently active document
            // Ref: https://adndevblog.typepad.com/autocad/2013/03/modeless-dialog-and-change-the-current-document.html
            Core.Application.DocumentManager.CurrentDocument = acadDocument;
            // Restoring a minimized document window keeps that document visible while the dialog
            // is open.
            if (acadDocument.Window.WindowState == Autodesk.AutoCAD.Windows.Window.State.Minimized)
            {
                acadDocument.Window.WindowState = Autodesk.AutoCAD.Windows.Window.State.Normal;
            }
            // The false argument tells AutoCAD not to persist the window's size and position
            // between showings.
            Core.Application.ShowModelessWindow(Core.Application.MainWindow.Handle, window, false);
        }
    }
}
