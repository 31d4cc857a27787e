using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace ArcGISForAutoCAD.Common
{
    using Document = Autodesk.AutoCAD.ApplicationServices.Document;

    /// <summary>
    /// Small helpers on the host's objects used throughout the plug-in.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// True for an id that refers to a live object: not null, valid and not erased.
        /// </summary>
        public static bool IsGood(this ObjectId id) => !id.IsNull && id.IsValid && !id.IsErased;

        /// <summary>
        /// Writes the exception to the debug output only; users do not see it.
        /// </summary>
        public static void LogDebug(this Exception exception) => Debug.WriteLine(exception);

        public static void WriteExceptionDebugMessage(this Exception exception) =>
            CommandLineMessageService.WriteExceptionDebugMessage(exception);

        /// <summary>
        /// Opens the object in the given transaction, or in the database's top transaction.
        /// </summary>
        public static T OpenAs<T>(this ObjectId id, Transaction transaction = null, OpenMode mode = OpenMode.ForRead)
            where T : DBObject =>
            (T)(transaction ?? id.Database.TransactionManager.TopTransaction).GetObject(id, mode);

        /// <summary>
        /// Upgrades an object opened for read to write; an object already open for write is kept.
        /// </summary>
        public static T ForWrite<T>(this T dbObject) where T : DBObject
        {
            if (!dbObject.IsWriteEnabled)
                dbObject.UpgradeOpen();
            return dbObject;
        }

        /// <summary>
        /// Splits the sequence into consecutive groups of the given size; the last may be smaller.
        /// </summary>
        public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> source, int size) => source.Chunk(size);

        /// <summary>
        /// Runs the action in a new transaction and commits it; an exception leaves it uncommitted.
        /// </summary>
        public static void UsingTransaction(this Database database, Action<Transaction> action)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                action(transaction);
                transaction.Commit();
            }
        }

        /// <summary>
        /// Queues a command on the document's command line; the trailing space ends it.
        /// </summary>
        public static void SendCommand(this Document document, string command, bool silent = false, bool activate = false) =>
            document.SendStringToExecute(command + " ", activate, false, !silent);

        /// <summary>
        /// Queues the command behind the MULTIPLE modifier, so it repeats until cancelled.
        /// </summary>
        public static void SendCommandWithMultipleModifier(this Document document, string command) =>
            document.SendCommand("_.MULTIPLE " + command, true, true);

        /// <summary>
        /// Activates the document window; disposing the result makes the document that was active
        /// before the active one again.
        /// </summary>
        public static IDisposable SafeActivate(this Autodesk.AutoCAD.Windows.Window window)
        {
            var previous = Application.DocumentManager.MdiActiveDocument;
            window.Activate();
            return new ActiveDocumentRestorer(previous);
        }

        private sealed class ActiveDocumentRestorer(Document previous) : IDisposable
        {
            public void Dispose()
            {
                if (previous != null && previous != Application.DocumentManager.MdiActiveDocument)
                    Application.DocumentManager.MdiActiveDocument = previous;
            }
        }
    }
}
