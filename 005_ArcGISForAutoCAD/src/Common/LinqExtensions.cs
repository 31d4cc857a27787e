/*
 * Enumerates AutoCAD object ids as typed objects: ids are filtered by their runtime class,
 * including derived classes, before any object is opened, and matches are opened in the given
 * transaction, read-only by default. The sequences are lazy, so they must be enumerated while the
 * transaction is still active.
 */
using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForAutoCAD.Common
{
    public static class LinqExtensions
    {
        public static IEnumerable<T> OfType<T>(this IEnumerable<ObjectId> enumerable, Transaction tr, OpenMode openMode) where T : DBObject
        {
            var type = Autodesk.AutoCAD.Runtime.RXObject.GetClass(typeof(T));
            // Checking ObjectClass first avoids opening objects of other types; e.g. OfType<Line>
            // over a polyline and a line opens only the line.
            return enumerable.Cast<ObjectId>().Where(objectId => objectId.ObjectClass.IsDerivedFrom(type)).Select(objectId => objectId.OpenAs<T>(tr, openMode));
        }

        public static IEnumerable<T> OfType<T>(this IEnumerable<ObjectId> enumerable, Transaction tr) where T : DBObject
        {
            return enumerable.OfType<T>(tr, OpenMode.ForRead);
        }

        public static IEnumerable<T> OfType<T>(this Autodesk.AutoCAD.EditorInput.SelectionSet selectionSet, Transaction tr, OpenMode openMode) where T : DBObject
        {
            return selectionSet.GetObjectIds().OfType<T>(tr, openMode);
        }

        public static IEnumerable<T> OfType<T>(this Autodesk.AutoCAD.EditorInput.SelectionSet selectionSet, Transaction tr) where T : DBObject
        {
            return selectionSet.GetObjectIds().OfType<T>(tr, OpenMode.ForRead);
        }

        public static IEnumerable<T> UpgradeOpen<T>(this IEnumerable<T> enumerable) where T : DBObject
        {
            return enumerable.Select(obj => obj.ForWrite<T>());
        }

    }
}
