/*
 * Shows a message dialog with title, subtitle and content as a modal window through AutoCAD,
 * blocking until it closes.
 */
using ArcGISForCad.UI.Common;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace ArcGISForAutoCAD.Common.DisplayMessageService
{
    class AfaMessageBox
    {
        internal static void Show(string title, string subTitle, string content)
        {
            Application.ShowModalWindow(new AfcMessageBox(title, subTitle, content));
        }
    }
}
