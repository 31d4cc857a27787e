/*
 * Imports schema data into an AfaDocument from either a feature service or another DWG. Import
 * picks the source: an absolute http or https URL goes to ImportFromService, which builds web
 * feature layers and hands them to the document, and anything else is treated as a DWG path for
 * ImportFromFile. ImportFromFile opens the source drawing as a side database under a document
 * lock. It then copies plugin dictionary data, AutoCAD layers, blocks and Indoors configuration
 * into the current drawing. File read and import exceptions are written to the command line; every
 * failure returns false.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Linq;
using System.Threading.Tasks;
using Database = Autodesk.AutoCAD.DatabaseServices.Database;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace ArcGISForAutoCAD.Document
{
    /// <summary>
    /// Utility functions for working with AutoCAD DWG documents.
    /// </summary>
    internal static class DocumentUtils
    {
        internal static async Task<bool> Import(AfaDocument doc, string path)
        {
            if (doc?.AcadDocument?.Database is null)
            {
                return false;
            }

            // Local paths either fail to parse or parse as file URIs, so they take the DWG branch.
            if (Uri.TryCreate(path, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
            {
                return await ImportFromService(path, doc);
            }

            using (doc.AcadDocument.LockDocument())
            {
                // The side database is created empty and with no document attached, then filled by
                // ReadDwgFile.
                using var sourceDb = new Database(false, true);

                try
                {
                    sourceDb.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteExceptionMessage(e);
                    return false;
                }

                return ImportFromFile(path, doc);
            }
        }

        internal static bool ImportFromFile(string path, AfaDocument doc)
        {
            using (doc.AcadDocument.LockDocument())
            {
                var curDb = doc.AcadDocument.Database;

                using var sourceDb = new Database(false, true);

                try
                {
                    sourceDb.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteExceptionMessage(e);
                    return false;
                }

                using var tr = sourceDb.TransactionManager.StartTransaction();
                try
                {
                    // 1 - Import NOD data.
                    var nodDict = (DBDictionary)tr.GetObject(sourceDb.NamedObjectsDictionaryId, OpenMode.ForRead);

                    // Domains and feature layers are read from the source's NOD first; the
                    // property templates are loaded last, after the layers, blocks and Indoors
                    // configuration have been imported.
                    doc.LoadDomainsFromNamedObjectDictionary(nodDict, tr);
                    // In the steps below, Ignore keeps the current drawing's layers and blocks
                    // when names clash, while the Indoors configuration uses Replace, so the
                    // source's version wins.
                    doc.LoadDocumentFeatureLayersFromNamedObjectDictionary(nodDict, tr);

                    // 2 - Import ACAD Layers.
                    curDb.ImportAcadLayers(sourceDb, DuplicateRecordCloning.Ignore);

                    // 3 - Import ACAD Blocks.
                    curDb.ImportAcadBlocks(sourceDb, tr, DuplicateRecordCloning.Ignore);

                    // 4 - Import Indoors config.
                    curDb.ImportIndoorsConfig(sourceDb, nodDict, DuplicateRecordCloning.Replace);

                    // 5 - Finally load the templates.
                    doc.LoadFeatureLayerPropertyTemplateCollectionFromNamedObjectDictionary(nodDict, tr);

                    return true;
                }
                catch (Exception e)
                {
                    CommandLineMessageService.WriteExceptionMessage(e);
                    return false;
                }
                finally
                {
                    // The transaction on the source database is committed whether the import
                    // succeeded or failed.
                    tr.Commit();
                }
            }
        }

        internal static async Task<bool> ImportFromService(string path, AfaDocument doc)
        {
            // The layers are created against the document's existing domain and property template
            // collections.
            var webFeatureLayers = await AfcLayer.CreateAfcLayers(path, doc.DomainCollection, doc.FeatureLayerPropertyTemplateCollection);
            if (webFeatureLayers is null || !webFeatureLayers.Any())
            {
                return false;
            }

            // Only AfcWebFeatureLayer instances are kept; a service that yields none of them gives
            // false.
            var webLayers = new AfcLayerCollection(webFeatureLayers.OfType<AfcWebFeatureLayer>());
            if (!webLayers.Any())
            {
                return false;
            }

            return await doc.ImportSchemaFromWebFeatureLayers(webLayers, null);
        }
    }
}
