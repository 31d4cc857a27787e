/*
 * Provides message display for the add-in: a WinForms owner wrapper lets message boxes sit on the
 * AutoCAD main window, and a dialog-based message service routes its interface call to AutoCAD's
 * alert dialog.
 */
using System;
using WinForm = System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.Windows;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace ArcGISForAutoCAD.Common.DisplayMessageService
{
    /// <summary>
    /// Exposes the AutoCAD main window handle as an IWin32Window, reading it on each access, so
    /// WinForms dialogs can use it as owner.
    /// </summary>
    internal class AcadMainWindow : WinForm.IWin32Window
    {
        public IntPtr Handle
        {
            get { return Autodesk.AutoCAD.ApplicationServices.Core.Application.MainWindow.Handle; }
        }
    }

    /// <summary>
    /// AutoCAD dialog implementation of IDisplayMessageService
    /// </summary>
    class DialogMessageService : ArcGISForCad.UI.Common.IDisplayMessageService
    {
        #region public funcs
        public static void DisplayAfaMessage(string strMessage)
        {
            WinForm.MessageBox.Show(new AcadMainWindow(), strMessage, "ArcGIS for AutoCAD");
        }

        public static void DisplayAlert(string strMessage)
        {
            Application.ShowAlertDialog(strMessage);
        }

        #endregion

        #region Implementation of IDisplayMessageService

        /// <summary>
        /// The interface call goes to the AutoCAD alert dialog, not the WinForms message box.
        /// </summary>
        public void DisplayInformation(string strMessage)
        {
            DisplayAlert(strMessage);
        }
        #endregion
       

    }
}
