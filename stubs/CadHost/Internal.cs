// Stand-in for the CAD host's .NET API: internal utilities.
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.Internal
{
    public static class Utils
    {
        public static void RedrawGrips() { }
        public static void ZoomObjects(bool flag) { }
        /// <summary>Makes the objects the pick-first selection of the active document.</summary>
        public static bool SelectObjects(ObjectId[] ids)
        {
            var doc = ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null || ids == null || ids.Any(id => id.Database != doc.Database)) return false;
            doc.Editor.SetImpliedSelection(ids);
            return true;
        }
    }
}
