/*
 * Exposes the current AutoCAD document and the plugin's per-document data as static properties
 * that re-read the active document on every access, so they follow document switches; Session
 * comes from the application instead.
 */
using ArcGISForAutoCAD.App;
using ArcGISForAutoCAD.Document;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using DocumentManager = ArcGISForAutoCAD.Document.DocumentManager;

namespace ArcGISForAutoCAD.Common;

internal static class Active
{
    public static Database Database => Document?.Database;
    public static Autodesk.AutoCAD.ApplicationServices.Document Document => Application.DocumentManager.MdiActiveDocument;
    public static Editor Editor => Document?.Editor;
    public static ArcGISForCad.Map.AfcMap Map => AfaDoc?.Map;
    public static AfaSession Session => AfaApplication.CurrentSession;
    public static string Wkt => AfaDoc?.Map?.Wkt;

    internal static AfaDocument AfaDoc => DocumentManager.GetData(Application.DocumentManager.MdiActiveDocument);

    internal static void ScreenUpdate()
    {
        Application.UpdateScreen();
        // Editor is null when no document is active, so then only the application-level refresh
        // runs.
        Editor?.UpdateScreen();
    }

}
