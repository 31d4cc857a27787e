/*
 * Extension methods on an AutoCAD Database that read the block table, linetype table, model space
 * and named objects dictionary, and that copy block definitions or the "ESRI_INDOORS" dictionary
 * entry into another database. Some methods open and commit their own transaction; others take the
 * caller's, and the iterator methods read lazily, so that transaction must stay open until
 * enumeration ends. ImportAcadBlocks reads the source through the caller's transaction and opens a
 * second transaction on the target, then hands both to CopyBlockDrawOrder. GetBlocks shares the
 * static BlocksPredicate, which drops anonymous and layout records.
 */
using ArcGISForAutoCAD.Common.DisplayMessageService;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    public static class DatabaseExtensions
    {
        /// <summary>
        /// Determines whether a database is a Civil 3D drawing (or a similar template) by
        /// checking the NOD for the existence of the "Root" record.
        /// </summary>
        public static bool IsCivilDatabase(this Database db)
        {
            // The transaction is never committed, so disposing it aborts it; nothing is written,
            // so nothing is lost. ObjectId.GetObject below works through the top transaction,
            // which is the one started here.
            using (db.TransactionManager.StartTransaction())
            {
                if (db.NamedObjectsDictionaryId.GetObject(OpenMode.ForRead) is DBDictionary nod)
                {
                    return nod.Contains("Root");
                }
            }
            return false;
        }

        /// <summary>
        /// Copies the draw / plot order of a block from one block table record to another.
        /// </summary>
        private static void CopyBlockDrawOrder(Transaction sourceTransaction,
           Transaction targetTransaction,
           ObjectId sourceBlockId,
           ObjectId targetBlockId,
           IdMapping iMap)
        {
            // Get the draw order from the source block

            BlockTableRecord sourceBlock = (BlockTableRecord)sourceTransaction.GetObject(sourceBlockId, OpenMode.ForRead);
            // The source block's entity ids come back in their current draw order.
            ObjectIdCollection sourceIds =
                    ((DrawOrderTable)sourceTransaction.GetObject(sourceBlock.DrawOrderTableId, OpenMode.ForRead, true)).
                        GetFullDrawOrder(0);

            // Apply the draw order to the destination block

            BlockTableRecord targetBlock = (BlockTableRecord)targetTransaction.GetObject(targetBlockId, OpenMode.ForRead);
            // The third argument true also allows opening an erased draw order table; the target
            // table is opened for write so its order can be changed.
            DrawOrderTable targetDrawOrderTable =
                    (DrawOrderTable)targetTransaction.GetObject(targetBlock.DrawOrderTableId, OpenMode.ForWrite, true);
            var targetIds = new ObjectIdCollection();
            // Only entities that have an entry in the clone mapping are carried over, in source
            // order: if the source order is A, B, C and only A and C were cloned, the target gets
            // A', C'.
            foreach (ObjectId oid in sourceIds)
            {
                if (iMap.Contains(oid))    
                {
                    // Add the translated ObjectId to the collection
                    IdPair pair = iMap.Lookup(oid);

                    targetIds.Add(pair.Value);
                }
            }
            // Sets the order of the listed ids relative to each other in the target block.
            targetDrawOrderTable.SetRelativeDrawOrder(targetIds);
        }

        /// <summary>
        /// Returns an enumerable list of block objects IDs from the block table.
        /// </summary>
        public static IEnumerable<ObjectId> GetBlocks(this Database database, Transaction transaction)
        {
            // Lazy: the caller's transaction must still be open when the result is enumerated.
            return database.GetBlockTableRecords(transaction, BlocksPredicate).Select(btr => btr.ObjectId);
        }

        /// <summary>
        /// Gets the block table record ObjectId for the named block definition.
        /// </summary>
        public static ObjectId GetBlockTableRecordId(this Database database, string blockName)
        {
            // The private transaction is committed in finally, and any exception gives
            // ObjectId.Null, so callers only ever see Null for failure.
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                try
                {
                    return database.GetBlockTableRecordId(blockName, transaction);
                }
                catch
                {
                    return ObjectId.Null;
                }
                finally
                {
                    transaction.Commit();
                }
            }
        }
          /// <summary>
        /// Gets the block table record ObjectId for the named block definition.
        /// </summary>
        public static ObjectId GetBlockTableRecordId(this Database database, string blockName, Transaction transaction)
        {
            // Ordinal, case-insensitive match on the name; the first match wins, and no match
            // gives ObjectId.Null.
            return database.GetBlockTableRecords(transaction)
                        .FirstOrDefault(btr => btr.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase))?.ObjectId
                        ?? ObjectId.Null;
        }

        /// <summary>
        /// Returns an enumerable list of BlockTableRecords from the block table.
        /// </summary>
        public static IEnumerable<BlockTableRecord> GetBlockTableRecords(this Database database, Transaction transaction)
        {
            // Because this is an iterator, these checks run on the first MoveNext, not at the
            // call, and null arguments give an empty sequence rather than an exception.
            if (database == null || transaction == null)
            {
                yield break;
            }

            if (!(transaction.GetObject(database.BlockTableId, OpenMode.ForRead) is BlockTable blockTable))
            {
                yield break;
            }

            foreach (var btrId in blockTable)
            {
                // Ids for which IsGood() is false, and objects that are not BlockTableRecords, are
                // skipped.
                if (btrId.IsGood())
                {
                    var blockTableRecord = transaction.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;

                    if (blockTableRecord == null)
                        continue;

                    yield return blockTableRecord;
                }
            }
        }

        /// <summary>
        /// Returns the collection of BlockTableRecords matching a BlockTableRecords predicate.
        /// </summary>
        public static IEnumerable<BlockTableRecord> GetBlockTableRecords(this Database database,
            Transaction transaction, Predicate<BlockTableRecord> predicate)
        {
            return database.GetBlockTableRecords(transaction).Where(g => predicate(g));
        }

        /// <summary>
        /// The name of a block definition from the block table.
        /// </summary>
        public static string GetBlockName(this Database database, ObjectId blockObjectId)
        {
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                try
                {
                    var btr = transaction.GetObject(blockObjectId, OpenMode.ForRead) as BlockTableRecord;
                    // A missing record, an object that is not a BlockTableRecord, or any exception
                    // all give an empty string.
                    return btr?.Name ?? string.Empty;
                }
                catch
                {
                    return string.Empty;
                }
                finally
                {
                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// Gets the names of all of the (nonxref) blocks in the given database.
        /// </summary>
        public static IList<string> GetBlockNames(this Database database)
        {
            var blockNames = new List<string>();

            // This reads the database the method is called on.
            using (var tr = database.TransactionManager.StartTransaction())
            {
                try
                {
                    if (!(tr.GetObject(database.BlockTableId, OpenMode.ForRead) is BlockTable blockTable))
                    {
                        return blockNames;
                    }

                    foreach (var btrId in blockTable)
                    {
                        // A direct cast: if it throws, the catch below returns an empty list and
                        // drops names already gathered.
                        var btr = (BlockTableRecord)tr.GetObject(btrId, OpenMode.ForRead);
                        // Unlike GetBlocks, this also drops external and overlay references.
                        if (!btr.IsLayout && !btr.IsAnonymous && !btr.IsFromExternalReference && !btr.IsFromOverlayReference) // Ignore xrefs and overlays
                        {
                            blockNames.Add(btr.Name);
                        }
                    }
                    return blockNames;
                }
                catch (Exception error)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(error);
                    return new List<string>();
                }
                finally
                {
                    tr.Commit();
                }
            }
        }

        /// <summary>
        /// Retrieves the line style table record for a dashed line.
        /// </summary>
        public static ObjectId GetDashedLineStyle(this Database database, Transaction transaction)
        {
            ObjectId linestyle = ObjectId.Null;
            try
            {
                var linetypeTable = (LinetypeTable)transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead);
                // A missing DASHED linetype is loaded from acad.lin; if loading throws, the empty
                // catch leaves the result as ObjectId.Null.
                if (!linetypeTable.Has("DASHED"))
                {
                    database.LoadLineTypeFile("DASHED", "acad.lin");
                }

                // Checked again because loading may not have added the linetype.
                if (linetypeTable.Has("DASHED"))
                {
                    linestyle = linetypeTable["DASHED"];
                }
            }
            catch
            {
            }

            // ObjectId.Null means the dashed linetype could not be found or loaded.
            return linestyle;
        }

        /// <summary>
        /// Returns an enumerable list of LinetypeTableRecords from the linetype table.
        /// </summary>
        public static IEnumerable<LinetypeTableRecord> GetLineTypeTableRecords(this Database database, Transaction transaction)
        {
            if (database == null || transaction == null)
            {
                yield break;
            }

            if (!(transaction.GetObject(database.LinetypeTableId, OpenMode.ForRead) is LinetypeTable linetypeTable))
            {
                yield break;
            }

            foreach (var ltTableId in linetypeTable)
            {
                if (ltTableId.IsGood())
                {
                    var linetypetableRecord = transaction.GetObject(ltTableId, OpenMode.ForRead) as LinetypeTableRecord;
                    if (linetypetableRecord != null)
                    {
                        yield return linetypetableRecord;
                    }
                }
            }
        }

        /// <summary>
        /// Retrieves the BlockTableRecord for model space.
        /// </summary>        
        public static BlockTableRecord GetModelSpace(this Database database, Transaction transaction, bool forWrite = true)
        {
            // Null arguments or a missing block table give null. Model space opens for write by
            // default, so read-only callers should pass false.
            if (database == null || transaction == null) return null;

            if (!(transaction.GetObject(database.BlockTableId, OpenMode.ForRead) is BlockTable blockTable))
            {
                return null;
            }
            return (transaction.GetObject(blockTable[BlockTableRecord.ModelSpace],
                forWrite ? OpenMode.ForWrite : OpenMode.ForRead)) as BlockTableRecord;
        }

        /// <summary>
        /// Imports block table record definitions from one database to another.
        /// </summary>
        public static void ImportAcadBlocks(this Database targetDb, Database sourceDb, Transaction transaction,
            DuplicateRecordCloning cloningMethod = DuplicateRecordCloning.Ignore)
        {
            try
            {
                if (sourceDb == null || targetDb == null)
                {
                    return;
                }

                // The transaction passed in must belong to sourceDb, since it reads the source
                // block table here and the source blocks in CopyBlockDrawOrder.
                var ids = sourceDb.GetBlocks(transaction).ToArray();
                if (ids == null || ids.Length == 0)
                {
                    return;
                }

                var idc = new ObjectIdCollection(ids);
                var idMap = new IdMapping();

                // Clones the blocks into the target block table; cloningMethod decides what
                // happens to names that already exist there. With the default Ignore, existing
                // target blocks are kept.
                sourceDb.WblockCloneObjects(idc, targetDb.BlockTableId, idMap, cloningMethod, false);

                // A second transaction, on the target, is opened while the caller's source
                // transaction is still in use, so CopyBlockDrawOrder can read one database and
                // write the other.
                using (var tr = targetDb.TransactionManager.StartTransaction())
                {
                    try
                    {
                        foreach (ObjectId oid in idc)
                        {
                            if (idMap.Contains(oid))
                            {
                                var mapped = idMap[oid].Value;
                                // Copy draw order
                                CopyBlockDrawOrder(transaction, tr, oid, mapped, idMap);
                            }
                        }
                    }
                    finally
                    {
                        // Committing in finally keeps the draw orders already copied even if a
                        // later block throws; that exception then reaches the outer empty catch,
                        // so the caller gets no error.
                        tr.Commit();
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Import Indoors dictionary configuration from one database to another.
        /// </summary>
        public static void ImportIndoorsConfig(this Database targetDb, Database sourceDb, DBDictionary nod,
            DuplicateRecordCloning cloningMethod = DuplicateRecordCloning.Replace)
        {
            try
            {
                // nod must be the source database's dictionary, because its entry is cloned
                // through sourceDb.
                if (sourceDb == null || targetDb == null || nod == null)
                {
                    return;
                }

                var key = "ESRI_INDOORS";
                if (!nod.Contains(key))
                {
                    return;
                }

                var ids = new ObjectIdCollection() { nod.GetAt(key) };
                var idMap = new IdMapping();
                // Clones the entry into the target's named objects dictionary; with the default
                // Replace, an existing entry under the same key is overwritten. Any exception is
                // swallowed.
                sourceDb.WblockCloneObjects(ids, targetDb.NamedObjectsDictionaryId, idMap, cloningMethod, false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Makes the specified layer the current layer for the document.
        /// </summary>
        public static bool MakeLayerCurrent(this Database db, ObjectId layerId)
        {
            try
            {
                // Ids for which IsGood() is false are refused without touching Clayer; a setter
                // exception, such as for an id that is not a layer, is logged and also gives
                // false.
                if (!layerId.IsGood())
                {
                    return false;
                }
                db.Clayer = layerId;
                return true;
            }
            catch (Exception error)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(error);
                return false;
            }
        }

        /// <summary>
        /// Keeps external-reference blocks, unlike the filter in GetBlockNames.
        /// </summary>
        private static readonly Predicate<BlockTableRecord> BlocksPredicate =
            (btr) => !btr.IsAnonymous && !btr.IsLayout;
    }
}
