/*
 * Shows a notification balloon from a new tray item in the AutoCAD status bar, with a title, two
 * lines of text, an icon and a hyperlink, and removes the tray item when the balloon closes. All
 * the work happens in the constructor, so creating the object is enough.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Windows;
using System;
using Core = Autodesk.AutoCAD.ApplicationServices.Core;

namespace ArcGISForAutoCAD.Common
{
    public class StatusBarBalloon : IDisposable
    {
        public StatusBarBalloon(string title, string message1, string message2, IconType iconType, string hyperText, string hyperLink)
        {
            _ = Core.Application.DocumentManager.MdiActiveDocument;
            var trayItems = Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.TrayItems;
            var trayItem = new TrayItem
            {
                ToolTipText = "ArcGIS for AutoCAD",
                Visible = true
            };
            trayItems.Add(trayItem);

            var bubble = new TrayItemBubbleWindow
            {
                Title = title,
                HyperText = hyperText,
                HyperLink = hyperLink,
                Text = message1,
                Text2 = message2,
                IconType = iconType,
            };
            trayItem.ShowBubbleWindow(bubble);
            // Updating the status bar makes the new tray item appear at once.
            Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.Update();
            // The handler removes only the tray item this constructor created; errors during
            // removal are swallowed so closing the balloon never throws.
            bubble.Closed += delegate
            {
                try
                {
                    Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.TrayItems.Remove(trayItem);
                    trayItem = null;
                    Autodesk.AutoCAD.ApplicationServices.Application.StatusBar.Update();
                }
                catch
                {
                }
            };
                        
        }
                       
        public void Dispose()
        {
        }
    }
}
