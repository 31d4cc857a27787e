using System;
using System.Collections.Generic;
using ArcGISForAutoCAD.Document;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.Common
{
    /// <summary>
    /// Collects the objects that a command adds to the drawing and hands them to a callback.
    /// </summary>
    internal static class CommandPostProcessor
    {
        /// <summary>
        /// Each time the named command ends, the callback gets every object added since watching
        /// began (a repeated command hands earlier objects again). Watching stops when the command
        /// is cancelled or fails, after a last call.
        /// </summary>
        internal static void StartWatchingAddedObjects(AfaDocument afaDoc, string commandName,
            Action<AfaDocument, List<ObjectId>> callback)
        {
            var document = afaDoc.AcadDocument;
            var database = document.Database;
            var added = new List<ObjectId>();

            void OnAppended(object sender, ObjectEventArgs e) => added.Add(e.DBObject.ObjectId);

            bool IsWatched(CommandEventArgs e) =>
                string.Equals(e.GlobalCommandName, commandName, StringComparison.OrdinalIgnoreCase);

            void OnEnded(object sender, CommandEventArgs e)
            {
                if (IsWatched(e))
                    callback(afaDoc, new List<ObjectId>(added));
            }

            void OnStopped(object sender, CommandEventArgs e)
            {
                if (!IsWatched(e))
                    return;
                database.ObjectAppended -= OnAppended;
                document.CommandEnded -= OnEnded;
                document.CommandCancelled -= OnStopped;
                document.CommandFailed -= OnStopped;
                callback(afaDoc, added);
            }

            database.ObjectAppended += OnAppended;
            document.CommandEnded += OnEnded;
            document.CommandCancelled += OnStopped;
            document.CommandFailed += OnStopped;
        }
    }
}
