/*
 * Wraps Editor.SelectAll to return the ids of every entity in the drawing that matches a filter; a
 * null filter, a failed prompt or no matches all yield an empty sequence.
 */
using Autodesk.AutoCAD.EditorInput;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;

namespace IndoorsForAutoCAD.Common
{
    public static class EditorExtension
    {
        public static IEnumerable<ObjectId> GetIds(this Editor editor, SelectionFilter selectionFilter)
        {
            var featureIds = Enumerable.Empty<ObjectId>();

            if (selectionFilter == null)
            {
                return featureIds;
            }

            var selR = editor.SelectAll(selectionFilter);

            if (selR.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK && selR.Value.Count > 0)
            {
                featureIds = selR.Value?.GetObjectIds();
            }
            // The selection set is disposed only after its ids have been copied into the returned
            // array.
            selR.Value?.Dispose();
            return featureIds;
        }
    }
}
