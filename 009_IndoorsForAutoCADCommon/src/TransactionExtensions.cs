using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;

namespace IndoorsForAutoCAD.Common
{
    public static class TransactionExtensions
    {
        /// <summary>
        /// Opens the object as T; null when the id is null or the object is no T.
        /// </summary>
        public static T GetObjectAs<T>(this Transaction transaction, ObjectId id, OpenMode mode = OpenMode.ForRead, bool openErased = false) where T : DBObject
        {
            return id.IsNull ? null : transaction.GetObject(id, mode, openErased) as T;
        }

        /// <summary>
        /// Runs the action in a new transaction and commits it; an exception aborts it.
        /// </summary>
        public static void UsingTransaction(this Database database, Action<Transaction> action)
        {
            using var transaction = database.TransactionManager.StartTransaction();
            action(transaction);
            transaction.Commit();
        }

        /// <summary>
        /// As for the database, with the document locked.
        /// </summary>
        public static void UsingTransaction(this Document document, Action<Transaction> action)
        {
            using (document.LockDocument())
                document.Database.UsingTransaction(action);
        }
    }
}
