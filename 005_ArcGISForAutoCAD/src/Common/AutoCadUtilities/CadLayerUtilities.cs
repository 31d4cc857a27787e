/*
 * Creates, finds, hides, shows and copies AutoCAD layers, and enumerates a database's layer
 * records. Hidden layers are marked by a leading "*" on the layer name and by the IsHidden flag.
 * Layers walks every layer record, including hidden ones, inside a transaction supplied by the
 * caller, and the lookup and import methods build on it. GetLayer unhides a hidden match as it
 * finds it, so FindLayer's commit makes that change permanent.
 */
using ArcGISForCad.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Common;
using ArcGISForAutoCAD.Common.DisplayMessageService;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

using System;
using System.Collections.Generic;
using System.Linq;

using AcadDb = Autodesk.AutoCAD.DatabaseServices;
using AcRtn = Autodesk.AutoCAD.Runtime;

using Document = Autodesk.AutoCAD.ApplicationServices.Document;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    public static class CadLayerUtilities
    {
        /// <summary>
        /// Adds a layer record to the layer table inside a transaction. If color is null the record
        /// keeps its default color. The id is captured from the lambda and returned after the
        /// transaction block. Any exception, such as one thrown by Add, is logged, and the method
        /// returns ObjectId.Null.
        /// </summary>
        public static ObjectId CreateAutoCadLayer(this Database database, string layerName, Color color = null)
        {
            try
            {
                var outID = ObjectId.Null;
                database.UsingTransaction(tr =>
                {
                    var lyrTbl = (database.LayerTableId).OpenAs<LayerTable>().ForWrite();
                    var newLayerTableRecord = new LayerTableRecord();
                    newLayerTableRecord.Name = layerName;
                    if (color != null)
                    {
                        newLayerTableRecord.Color = color;
                    }

                    outID = lyrTbl.Add(newLayerTableRecord);
                    tr.AddNewlyCreatedDBObject(newLayerTableRecord, true);
                });
                return outID;
            }
            catch (System.Exception ex)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(ex);
                return ObjectId.Null;
            }
        }

        /// <summary>
        /// Runs its own transaction and commits it even when no layer is found or an exception
        /// occurs. A hidden layer found by GetLayer has been shown, so the commit keeps it visible.
        /// </summary>
        public static ObjectId FindLayer(this Database db, ArcGISForCad.Common.InsensitiveComparisonString name)
        {
            var tr = db.TransactionManager.StartTransaction();
            try
            {
                var layer = GetLayer(db, name, tr);
                return layer == null ? ObjectId.Null : layer.ObjectId;
            }
            catch (System.Exception ex)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(ex);
                return ObjectId.Null;
            }
            finally
            {
                tr.Commit();
            }
        }

        /// <summary>
        /// Looks for a visible layer by name first, then for its hidden "*"-prefixed form. A hidden
        /// match is opened for write and shown before it is returned, so asking for "Roads" can
        /// return, and unhide, the record named "*Roads".
        /// </summary>
        public static LayerTableRecord GetLayer(this Database db, ArcGISForCad.Common.InsensitiveComparisonString name, Transaction tr)
        {
            var layer = db.Layers(tr).FirstOrDefault(x => name.Equals(x.Name));
            if (layer != null)
            {
                return layer;
            }

            layer = db.GetHiddenLayer(name, tr);
            if (layer == null)
            {
                return null;
            }

            layer.UpgradeOpen();
            layer.Show();
            return layer;
        }

        public static LayerTableRecord GetHiddenLayer(this Database db, ArcGISForCad.Common.InsensitiveComparisonString name, Transaction tr)
        {
            // Builds the hidden name by prefixing one "*", for example "Roads" becomes "*Roads".
            var hiddenName = (ArcGISForCad.Common.InsensitiveComparisonString)("*" + (string)name);
            return db.Layers(tr).FirstOrDefault(x => hiddenName.Equals(x.Name));
        }

        public static string GetVisibleLayerName(this LayerTableRecord layerTableRecord)
        {
            // Strips only a single leading "*", so "*Roads" becomes "Roads", while "**Roads"
            // becomes "*Roads".
            return layerTableRecord.Name.StartsWith("*", StringComparison.Ordinal) ? layerTableRecord.Name[1..] : layerTableRecord.Name;
        }

        public static void Hide(this LayerTableRecord cadLayer)
        {
            // Upgrades the record to write access without first checking whether it is already
            // open for write, which Show does check.
            cadLayer.UpgradeOpen();
            cadLayer.IsHidden = true;
            // AutoCAD does not allow the current layer to be frozen, so the current layer is only
            // hidden.
            if (!cadLayer.IsCurrentLayer())
            {
                cadLayer.IsFrozen = true;
            }
        }

        /// <summary>
        /// Copies every layer record of sourceDb into targetDb's layer table. The default Ignore
        /// cloning method keeps target layers that share a name with a source layer. A null
        /// database returns silently, and any exception is swallowed.
        /// </summary>
        public static void ImportAcadLayers(this Database targetDb, Database sourceDb, DuplicateRecordCloning cloningMethod = DuplicateRecordCloning.Ignore)
        {
            try
            {
                if (sourceDb == null || targetDb == null)
                {
                    return;
                }

                IEnumerable<ObjectId> oids;
                using (var tr = sourceDb.TransactionManager.StartOpenCloseTransaction())
                {
                    // ToArray forces the lazy Layers enumeration to finish while the transaction
                    // is still open.
                    oids = sourceDb.Layers(tr).Select(dl => dl.ObjectId).ToArray();
                    tr.Commit();
                }

                if (!oids.Any())
                {
                    return;
                }

                var idc = new ObjectIdCollection(oids.ToArray());
                sourceDb.WblockCloneObjects(idc, targetDb.LayerTableId, new IdMapping(), cloningMethod, false);
            }
            catch
            {
                // ignored
            }
        }

        public static bool IsCurrentLayer(this LayerTableRecord src)
        {
            if (src == null)
            {
                return false;
            }

            return src.Database.Clayer == src.ObjectId;
        }

        /// <summary>
        /// Enumerates lazily, so tr must stay open until the caller has finished iterating. A null
        /// database or transaction, or a missing layer table, yields an empty sequence.
        /// IncludingHidden means "*"-prefixed hidden layers are also returned, each opened in the
        /// requested mode.
        /// </summary>
        public static IEnumerable<LayerTableRecord> Layers(this Database database, Transaction tr, AcadDb.OpenMode mode = AcadDb.OpenMode.ForRead)
        {
            if (database == null)
            {
                yield break;
            }

            if (tr == null)
            {
                yield break;
            }

            if (tr.GetObject(database.LayerTableId, AcadDb.OpenMode.ForRead) is not LayerTable lyrTbl)
            {
                yield break;
            }

            foreach (var oid in lyrTbl.IncludingHidden)
            {
                if (!oid.IsGood())
                {
                    continue;
                }

                var layer = (LayerTableRecord)tr.GetObject(oid, mode);
                if (layer != null)
                {
                    yield return layer;
                }
            }
        }

        public static void Show(this LayerTableRecord cadLayer)
        {
            if (!cadLayer.IsWriteEnabled)
            {
                cadLayer.UpgradeOpen();
            }

            cadLayer.IsHidden = false;
            if (!cadLayer.IsCurrentLayer())
            {
                cadLayer.IsFrozen = false;
            }
        }

        /// <summary>
        /// Calls GenerateUsageData on the layer table, which refreshes each layer's in-use flag. A
        /// null database or transaction, or a missing layer table, does nothing.
        /// </summary>
        public static void UpdateLayerUsageData(this Database db, Transaction tr)
        {
            if (db == null || tr == null)
            {
                return;
            }

            if (tr.GetObject(db.LayerTableId, AcadDb.OpenMode.ForRead) is not LayerTable layerTable)
            {
                return;
            }

            layerTable.GenerateUsageData();
        }
    }
}
