/*
 * Opens a database object through a transaction and casts it to T, returning null for an id that
 * is not good or an object that is not a T.
 */
using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    static class TransactionExtensions
    {
        public static T GetObjectAs<T>(this Transaction transaction, ObjectId objectId,
            OpenMode mode = OpenMode.ForRead, bool openOnLockedLayer = false) where T : class
        {
            if (!objectId.IsGood())
                return null;
            return transaction.GetObject(objectId, mode, false, openOnLockedLayer) as T;
        }
    }
}
