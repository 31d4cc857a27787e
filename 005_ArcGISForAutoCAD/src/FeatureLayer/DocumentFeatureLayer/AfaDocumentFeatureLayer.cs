/*
 * Decides whether a document feature layer may be shared: multipatch and breakline layers are
 * refused, the document must be an AfaDocument with an AutoCAD document, and each of the layer's
 * entity ids must open for read inside a locked-document transaction. The first id that fails to
 * open logs the exception and returns false, while a layer with no entities passes.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Document;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace ArcGISForAutoCAD.FeatureLayer.DocumentFeatureLayer
{
    public class AfaDocumentFeatureLayer : AfcDocumentFeatureLayer
    {
        public AfaDocumentFeatureLayer(DocumentFeatureLayerDto dto) : base(dto)
        {
        }

        public static AfaDocumentFeatureLayer Create(DocumentFeatureLayerDto dto) => new AfaDocumentFeatureLayer(dto);

        public override bool ValidateForSharing(AfcDocument afcDoc)
        {
            // 多面元 直接false
            if (GeometryType == GeometryType.Multipatch || GeometryType == GeometryType.Breaklines)
            {
                return false;
            }

            // 1. 获取文档
            var doc = afcDoc as AfaDocument;
            if (doc == null)
            {
                return false;
            }

            var acadDocument = doc.AcadDocument;
            if (acadDocument == null)
            {
                return false;
            }

            // 2. 获取要素ID列表
            var acadIds = this.GetEntityIds(doc);
            // With no entities there is nothing to open, so the layer passes without locking the
            // document.
            if (acadIds.Count == 0)
            {
                return true;
            }

            // 3. lockDocument→startTransaction
            using (acadDocument.LockDocument())
            using (var tr = acadDocument.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // 4. 逐个ObjectID调用GetObject
                    foreach (var id in acadIds)
                    {
                        // Each id is opened in its own try, so the first failure stops the check
                        // at once and returns false.
                        try
                        {
                            tr.GetObject(id, OpenMode.ForRead);
                        }
                        catch (Exception ex)
                        {
                            CommandLineMessageService.WriteExceptionDebugMessage(ex);
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(ex);
                    return false;
                }
                finally
                {
                    // Runs even after an early return and ends the transaction; only reads were
                    // made, so nothing in the drawing is changed.
                    tr.Commit();
                }
            }

            return true;
        }
    }
}
