/*
 * Exposes esri_import_schema to AutoLISP. The function takes a DWG path as its first argument,
 * checks that the file exists and imports its schema into the active document through
 * DocumentUtils.ImportFromFile. It answers T on success and an error result otherwise.
 */
using ArcGISForAutoCAD.Common;
using Autodesk.AutoCAD.Runtime;
using System;
using System.IO;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Document
{
    /// <summary>
    /// All LISP commands for ArcGIS
    /// </summary>
    internal static class DocumentLspCommands
    {
        [LispFunction("esri_import_schema")]
        public static object ImportSchema(ResultBuffer rb)
        {
            try
            {
                if (rb is null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }

                // Only the first argument is read. A buffer with no values makes the indexer
                // throw, and the catch turns that into an error carrying the exception message.
                var path = rb.AsArray()[0].Value.ToString();

                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_IncorrectArgumentGeneric);
                }

                // ImportFromFile already writes read or import exceptions to the command line;
                // LISP receives only the generic error.
                if (!DocumentUtils.ImportFromFile(path, Active.AfaDoc))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
                }

                return new ResultBuffer().AddLispT();
            }
            catch (System.Exception e)
            {
                return new ResultBuffer().AddLispErr(e.Message);
            }
        }
    }
}
