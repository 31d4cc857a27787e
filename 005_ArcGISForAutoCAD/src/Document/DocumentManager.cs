/*
 * Keeps one AfaDocument for each open AutoCAD document in a static dictionary, filled by
 * AddDocument and read by GetData. Each registration hooks the document's BeginDocumentClose event
 * so that its entry is removed when the document closes.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;

namespace ArcGISForAutoCAD.Document
{
    using Document = Autodesk.AutoCAD.ApplicationServices.Document;

    /// <summary>
    /// A helper to manage all an instance of a <see cref="AfaDocument"/>
    /// attached to a <see cref="Document"/>
    /// </summary>
    internal static class DocumentManager
    {
        private static readonly Dictionary<Document, AfaDocument> Data = new Dictionary<Document, AfaDocument>();

        public static void AddDocument(Document doc, AfaDocument att)
        {
            // Dictionary.Add throws if the same document is registered twice.
            Data.Add(doc, att);
            doc.BeginDocumentClose += (s, e) =>
            {
                var document = (Document)s;
                if (Data.ContainsKey(document))
                {
                    Data.Remove(document);
                }
            };
        }

        public static AfaDocument GetData(Document doc)
        {
            if (doc is null)
            {
                return null;
            }

            // Unregistered or already closed documents give null.
            return !Data.ContainsKey(doc) ? null : Data[doc];
        }
    }
}
