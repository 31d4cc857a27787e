/*
 * Keeps groups of text labels showing the same string. Each member of a group stores the group as
 * an Xrecord of soft-pointer ids under the "ESRI_TEXTLINKS" key of its extension dictionary.
 * AddRelates writes a shared text and that record to each member, and RemoveRelates deletes the
 * entry from each. While the reactors run, ObjectAppended and ObjectModified only queue the ids of
 * DBText and MText into the active AfaDocument's lists. The work happens when the editor goes
 * quiescent: appended text loses any link entry, then each modified linked text pushes its string
 * to its partners. Every path that writes to the drawing stops the reactors first and restarts
 * them afterwards, so its own edits are not queued again.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.FeatureLayer;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Exception = System.Exception;

namespace ArcGISForAutoCAD.FeatureLayer.RelateText
{
    public static class RelatedText
    {
        /// <summary>
        /// Class descriptors cached once so IsSupportedLabel can compare an ObjectId's ObjectClass
        /// without opening the object; the comparison is by exact class, so a type derived from one
        /// of these four does not match.
        /// </summary>
        private static readonly RXClass AttDefClass = RXObject.GetClass(typeof(AttributeDefinition));
        private static readonly RXClass DbTextClass = RXObject.GetClass(typeof(DBText));
        private static readonly RXClass MTextClass = RXObject.GetClass(typeof(MText));
        private static readonly RXClass AttRefClass = RXObject.GetClass(typeof(AttributeReference));

        /// <summary>
        /// Stores xRec as the link entry of the object, creating the extension dictionary when it
        /// is missing or cannot be opened. SetAt replaces any earlier entry under the same key, and
        /// the record is then registered with the transaction so it is committed with it. Each call
        /// needs its own new Xrecord, since the record becomes owned by this one dictionary.
        /// </summary>
        private static void AddTextLink(Transaction t, ObjectId id, Xrecord xRec)
        {
            var o = (DBObject)t.GetObject(id, OpenMode.ForWrite);
            DBDictionary dbDict;
            if (!o.ExtensionDictionary.IsGood())
            {
                o.CreateExtensionDictionary();
                dbDict = (DBDictionary)t.GetObject(o.ExtensionDictionary, OpenMode.ForWrite);
            }
            else
            {
                // A dictionary id that passes the check but fails to open is treated like a
                // missing one, and a new dictionary is created.
                try
                {
                    dbDict = (DBDictionary)t.GetObject(o.ExtensionDictionary, OpenMode.ForWrite);
                }
                catch
                {
                    o.CreateExtensionDictionary();
                    dbDict = (DBDictionary)t.GetObject(o.ExtensionDictionary, OpenMode.ForWrite);
                }
            }
            dbDict.SetAt("ESRI_TEXTLINKS", xRec);
            t.AddNewlyCreatedDBObject(xRec, true);
        }

        /// <summary>
        /// Expands the selection into the full group: each valid supported label plus every live id
        /// in its existing link record. Linking A with B, where B is already linked to C, yields
        /// {A, B, C}, so the groups merge instead of B losing C. Ids of other types are dropped,
        /// and the set removes duplicates.
        /// </summary>
        private static HashSet<ObjectId> BuildCompleteLinkList(Transaction t, ObjectId[] ids)
        {
            var resultSet = new HashSet<ObjectId>();
            foreach (var objId in ids)
                if (objId.IsValid && IsSupportedLabel(objId))
                {
                    resultSet.Add(objId);
                    var linkedObjects = GetLinkedObjects(t, objId);
                    resultSet.UnionWith(linkedObjects);
                }

            return resultSet;
        }

        /// <summary>
        /// The null id is rejected before its class is read.
        /// </summary>
        private static bool IsSupportedLabel(ObjectId textId)
        {
            if (textId == ObjectId.Null)
                return false;

            return textId.ObjectClass == AttDefClass || textId.ObjectClass == DbTextClass ||
                   textId.ObjectClass == MTextClass || textId.ObjectClass == AttRefClass;
        }

        /// <summary>
        /// Returns the TextString of a DBText, which also covers attribute definitions and
        /// references because they derive from it, or the plain Text of an MText; any other object
        /// gives null.
        /// </summary>
        private static string ReadText(DBObject cadObject)
        {
            if (cadObject == null)
                return null;

            string cadText = null;
            if (cadObject is DBText textAcadObject)
                cadText = textAcadObject.TextString;
            else if (cadObject is MText text)
                cadText = text.Text;

            return cadText;
        }

        /// <summary>
        /// Rewrites the link record of extDict without targetId and without any pointer that fails
        /// IsGood; non-pointer values are dropped too, and the hash set removes repeated ids. A new
        /// Xrecord replaces the old entry rather than editing its Data in place.
        /// </summary>
        private static void RemoveLinkId(Transaction t, DBDictionary extDict, ObjectId targetId)
        {
            var xRecord = extDict.GetAt("ESRI_TEXTLINKS");
            var xRec = (Xrecord)t.GetObject(xRecord, OpenMode.ForRead);
            var buffer = xRec.Data;
            var bufSize = buffer.AsArray();
            var count = bufSize.Length;
            HashSet<ObjectId> idList = new HashSet<ObjectId>();
            for (var i = 0; i < count; i++)
            {
                var value = bufSize[i];
                if (value.TypeCode != (short)DxfCode.SoftPointerId) continue;
                var itemId = (ObjectId)value.Value;
                if (targetId == itemId || !itemId.IsGood()) continue;
                idList.Add(itemId);
            }

            var newXrec = BuildXRecord(idList.ToArray());
            extDict.SetAt("ESRI_TEXTLINKS", newXrec);
            t.AddNewlyCreatedDBObject(newXrec, true);
        }

        /// <summary>
        /// Deletes only this object's link entry; the partners keep theirs, which is why
        /// RemoveRelates first collects the whole group. Objects with no usable extension
        /// dictionary are left alone.
        /// </summary>
        private static void RemoveTextRelationship(Transaction t, ObjectId id)
        {
            var o = (DBObject)t.GetObject(id, OpenMode.ForWrite);

            if (!o.ExtensionDictionary.IsGood()) return;

            DBDictionary dbDict;
            try
            {
                dbDict = (DBDictionary)t.GetObject(o.ExtensionDictionary, OpenMode.ForWrite);
            }
            catch
            {
                return;
            }

            dbDict.Remove("ESRI_TEXTLINKS");
        }

        /// <summary>
        /// Pushes the text of a modified entity to every id in its link record. Its own id and null
        /// ids are skipped; valid ids go through UpdateTextValue, which itself skips erased and
        /// locked targets. Ids reaching the else branch are collected and removed after the loop,
        /// each RemoveLinkId call rebuilding the record from the one left by the previous call.
        /// </summary>
        private static void UpdateLinkedText(Transaction t, Entity ent)
        {
            var extensionDictId = ent.ExtensionDictionary;
            if (!extensionDictId.IsValid) return;
            var extDict = (DBDictionary)t.GetObject(extensionDictId, OpenMode.ForRead);

            if (!extDict.Contains("ESRI_TEXTLINKS")) return;
            // The dictionary is upgraded to write here because RemoveLinkId may replace the entry
            // later.
            extDict.UpgradeOpen();
            var textValue = ReadText(ent);
            var xRecord = extDict.GetAt("ESRI_TEXTLINKS");
            var xRec = (Xrecord)t.GetObject(xRecord, OpenMode.ForWrite);
            var buffer = xRec.Data;
            var bufSize = buffer.AsArray();
            var count = bufSize.Length;
            var removeIds = new List<ObjectId>();
            for (var i = 0; i < count; i++)
            {
                var value = bufSize[i];
                if (value.TypeCode != (short)DxfCode.SoftPointerId) continue;
                var itemId = (ObjectId)value.Value;
                if (itemId == ent.ObjectId || itemId == ObjectId.Null) continue;
                if (itemId != ObjectId.Null && itemId != ent.ObjectId && itemId.IsValid)
                    UpdateTextValue(t, itemId, textValue);
                else if (itemId.IsEffectivelyErased || itemId.IsErased)
                    removeIds.Add(itemId);
            }

            foreach (var textId in removeIds)
                RemoveLinkId(t, extDict, textId);
        }

        /// <summary>
        /// Gives the whole group one string and one link record. The text is the first non-empty
        /// one met while enumerating the set, whose order a HashSet does not promise; if every
        /// member is empty or unreadable, "H" is used so the group does not share an empty string.
        /// Each member then receives a fresh Xrecord listing all ids, itself included.
        /// </summary>
        private static void UpdateLinks(Transaction t, HashSet<ObjectId> ids)
        {
            var textValue = "";
            foreach (var objectId in ids)
            {
                textValue = ReadText(t.GetObject(objectId, OpenMode.ForRead));
                if (!string.IsNullOrEmpty(textValue))
                    break;
            }

            if (string.IsNullOrEmpty(textValue))
                textValue = "H";

            foreach (var objectId in ids)
            {
                UpdateTextValue(t, objectId, textValue);
                AddTextLink(t, objectId, BuildXRecord(ids.ToArray()));
            }
        }

        /// <summary>
        /// Tells whether the entity sits on a locked layer. Objects that are not entities, and any
        /// AutoCAD error while opening, give false, so such objects count as unlocked.
        /// </summary>
        private static bool IsOnLockedLayer(ObjectId id, Transaction t)
        {
            try
            {
                if (t.GetObject(id, OpenMode.ForRead) is Entity ent)
                {
                    var ltr = (LayerTableRecord)t.GetObject(ent.LayerId, OpenMode.ForRead);
                    return ltr.IsLocked;
                }
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception)
            {
                return false;
            }

            return false;
        }

        /// <summary>
        /// Writes newValue into a DBText's TextString or an MText's Contents only when it differs,
        /// so an unchanged object is not modified; other object types are ignored. The caller must
        /// have the object open for write.
        /// </summary>
        private static void WriteLinkedText(DBObject cadObject, string newValue)
        {
            if (cadObject == null)
                return;

            if (cadObject is DBText textAcadObject)
            {
                if (!textAcadObject.TextString.Equals(newValue))
                    textAcadObject.TextString = newValue;
            }
            else if (cadObject is MText text)
            {
                if (!text.Contents.Equals(newValue))
                    text.Contents = newValue;
            }
        }

        /// <summary>
        /// Sets one label to textValue, skipping invalid or erased ids, labels that already read
        /// the same text, and labels on locked layers. The object is opened for read and upgraded
        /// only when a write is needed; an error during the write is swallowed so one failing label
        /// does not stop the rest of the group.
        /// </summary>
        private static void UpdateTextValue(Transaction t, ObjectId id, string textValue)
        {
            if (!id.IsValid || id.IsEffectivelyErased) return;
            var obj = t.GetObject(id, OpenMode.ForRead);
            if (ReadText(obj) == textValue) return;

            if (IsOnLockedLayer(id, t)) return;

            try
            {
                obj.UpgradeOpen();
                WriteLinkedText(obj, textValue);
            }
            catch
            {
                // ignored;
            }
        }

        /// <summary>
        /// Links the labels among ids, together with the groups they already belong to, and returns
        /// a selection set of every id in the merged group. Reactors are stopped so the text
        /// written here is not queued as a user edit, and they are restarted on both the normal and
        /// the failure path. Any exception yields null, and one thrown before the commit leaves
        /// nothing written.
        /// </summary>
        public static SelectionSet AddRelates(ObjectId[] ids)
        {
            var doc = Active.Document;

            StopRelatedTextReactors(Active.AfaDoc);

            SelectionSet res;

            try
            {
                using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var idsList = BuildCompleteLinkList(t, ids);

                    UpdateLinks(t, idsList);

                    t.Commit();
                    // The selection set is built from the merged group, so it also contains linked
                    // labels that were not in ids.
                    res = SelectionSet.FromObjectIds(idsList.ToArray());
                }
            }
            catch
            {
                StartRelatedTextReactors(Active.AfaDoc);
                return null;
            }

            StartRelatedTextReactors(Active.AfaDoc);
            return res;
        }

        /// <summary>
        /// Unlinks the supported labels among ids and every member of their groups, returning a
        /// selection set of all ids that lost their entry. If no supported label is given, null is
        /// returned before the reactors are touched.
        /// </summary>
        public static SelectionSet RemoveRelates(ObjectId[] ids)
        {
            var doc = Active.Document;

            SelectionSet res;

            try
            {
                var labelsToProcess = new List<ObjectId>();
                foreach (var id in ids)
                    if (IsSupportedLabel(id))
                        labelsToProcess.Add(id);

                if (labelsToProcess.Count == 0)
                    return null;

                StopRelatedTextReactors(Active.AfaDoc);

                using (var t = doc.Database.TransactionManager.StartOpenCloseTransaction())
                {
                    var idsList = new HashSet<ObjectId>();
                    foreach (var labelId in labelsToProcess)
                    {
                        idsList.Add(labelId);
                        var linkedObjects = GetLinkedObjects(t, labelId);
                        idsList.UnionWith(linkedObjects);
                    }

                    // Every group member is cleared, not just the selected labels, so no partner
                    // keeps a record pointing at the others.
                    foreach (var id in idsList)
                        RemoveTextRelationship(t, id);

                    t.Commit();
                    res = SelectionSet.FromObjectIds(idsList.ToArray());
                }
            }
            catch
            {
                StartRelatedTextReactors(Active.AfaDoc);
                return null;
            }

            StartRelatedTextReactors(Active.AfaDoc);

            return res;
        }

        /// <summary>
        /// Packs the ids into a new Xrecord as SoftPointerId values in list order, leaving out null
        /// ids, so linked objects refer to each other without owning one another.
        /// </summary>
        private static Xrecord BuildXRecord(IReadOnlyList<ObjectId> ids)
        {
            var count = ids.Count;
            var buffer = new ResultBuffer();

            for (var i = 0; i < count; i++)
            {
                var id = ids[i];
                if (id == ObjectId.Null)
                    continue;
                buffer.Add(new TypedValue((int)DxfCode.SoftPointerId, id));
            }

            var xRec = new Xrecord { Data = buffer };

            return xRec;
        }


        /// <summary>
        /// Non-entity objects have no links here and give an empty set.
        /// </summary>
        private static HashSet<ObjectId> GetLinkedObjects(Transaction t, ObjectId id)
        {
            if (!(t.GetObject(id, OpenMode.ForRead) is Entity ent))
                return new HashSet<ObjectId>();

            return GetLinkedObjects(t, ent);
        }

        /// <summary>
        /// Reads the live ids of an entity's link record: only SoftPointerId values that are valid
        /// and not erased are kept, and the entity's own id is included when stored. A missing
        /// dictionary or entry gives an empty set, and an exception returns whatever was collected
        /// before it.
        /// </summary>
        private static HashSet<ObjectId> GetLinkedObjects(Transaction t, Entity ent)
        {
            HashSet<ObjectId> objIds = new HashSet<ObjectId>();

            var extensionDictId = ent.ExtensionDictionary;

            if (!extensionDictId.IsValid) return objIds;

            try
            {
                var extDict = (DBDictionary)t.GetObject(extensionDictId, OpenMode.ForRead);

                if (!extDict.Contains("ESRI_TEXTLINKS")) return objIds;

                var textValue = ReadText(ent);
                var xRecord = extDict.GetAt("ESRI_TEXTLINKS");
                var xRec = (Xrecord)t.GetObject(xRecord, OpenMode.ForRead);
                var buffer = xRec.Data;
                var bufSize = buffer.AsArray();
                var count = bufSize.Length;

                for (var i = 0; i < count; i++)
                {
                    var value = bufSize[i];
                    if (value.TypeCode != (short)DxfCode.SoftPointerId) continue;
                    var itemId = (ObjectId)value.Value;
                    if (itemId.IsValid && !itemId.IsEffectivelyErased && !itemId.IsErased)
                        objIds.Add((ObjectId)value.Value);
                }
            }
            catch
            {
                return objIds;
            }

            return objIds;
        }

        /// <summary>
        /// Subscribes the three handlers at most once per document; the RelatedTextReactorsStarted
        /// flag keeps repeated calls from subscribing twice. A document without a database is
        /// ignored.
        /// </summary>
        internal static void StartRelatedTextReactors(ArcGISForAutoCAD.Document.AfaDocument afaDoc)
        {
            if (afaDoc?.AcadDocument?.Database == null) return;
            if (afaDoc.RelatedTextReactorsStarted) return;

            afaDoc.RelatedTextReactorsStarted = true;

            afaDoc.AcadDocument.Database.ObjectModified += txt_ObjectModified;
            afaDoc.AcadDocument.Database.ObjectAppended += txt_ObjectAppended;
            afaDoc.AcadDocument.Editor.EnteringQuiescentState += Editor_EnteringQuiescentState;
        }

        /// <summary>
        /// Counterpart of StartRelatedTextReactors; it unsubscribes only when the flag says the
        /// handlers are attached.
        /// </summary>
        internal static void StopRelatedTextReactors(ArcGISForAutoCAD.Document.AfaDocument afaDoc)
        {
            if (afaDoc?.AcadDocument?.Database == null) return;
            if (!afaDoc.RelatedTextReactorsStarted) return;

            afaDoc.RelatedTextReactorsStarted = false;

            afaDoc.AcadDocument.Database.ObjectModified -= txt_ObjectModified;
            afaDoc.AcadDocument.Database.ObjectAppended -= txt_ObjectAppended;
            afaDoc.AcadDocument.Editor.EnteringQuiescentState -= Editor_EnteringQuiescentState;
        }

        /// <summary>
        /// Runs the queued work once the editor is idle. Appended text is handled first: each one
        /// still alive loses its link entry, so a newly appended text starts with no link entry
        /// even if it was created with one. Modified text is then propagated through
        /// UpdateModifiedObjects. Each queue is cleared only after its work finishes, so an AutoCAD
        /// error leaves the ids queued for the next idle moment.
        /// </summary>
        private static void Editor_EnteringQuiescentState(object sender, EventArgs e)
        {
            try
            {
                if (sender == null)
                    return;

                if (Active.AfaDoc == null)
                    return;

                var editor = (Editor)sender;

                if (Active.AfaDoc.RelatedTextAppendedObjects != null && Active.AfaDoc.RelatedTextAppendedObjects.Count > 0)
                {
                    var doc = editor.Document;
                    var db = doc.Database;

                    StopRelatedTextReactors(Active.AfaDoc);

                    try
                    {
                    // The document is locked for the writes, since this handler is not called from
                    // inside a command.
                    using (doc.LockDocument())
                    {
                        using (var t = db.TransactionManager.StartOpenCloseTransaction())
                        {
                            foreach (var id in Active.AfaDoc.RelatedTextAppendedObjects)
                            {
                                // Erased ids are skipped, since an erased object cannot be opened
                                // for write.
                                if (id.IsErased) continue;
                                var ent = (Entity)t.GetObject(id, OpenMode.ForWrite);
                                var dictId = ent.ExtensionDictionary;
                                if (!dictId.IsValid) continue;

                                var extDict = (DBDictionary)t.GetObject(dictId, OpenMode.ForRead);

                                if (extDict.Contains("ESRI_TEXTLINKS"))
                                {
                                    extDict.UpgradeOpen();
                                    extDict.Remove("ESRI_TEXTLINKS");
                                }
                            }

                            t.Commit();
                        }
                    }

                    Active.AfaDoc.RelatedTextAppendedObjects.Clear();
                    }
                    finally
                    {
                        StartRelatedTextReactors(Active.AfaDoc);
                    }
                }

                if (Active.AfaDoc.RelatedTextModifiedObjects == null)
                    return;
                if (Active.AfaDoc.RelatedTextModifiedObjects.Count <= 0)
                    return;
                UpdateModifiedObjects();
                Active.AfaDoc.RelatedTextModifiedObjects.Clear();
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception)
            {
                // ignored;
            }
        }



        /// <summary>
        /// Queues the id of each appended DBText or MText for the next quiescent pass; attribute
        /// objects count too, since they derive from DBText, and other objects are ignored.
        /// </summary>
        private static void txt_ObjectAppended(object sender, ObjectEventArgs e)
        {
            var afaDoc = Active.AfaDoc;
            try
            {
                if (!(e.DBObject is Entity)) { return; }
                var ent = (Entity)e.DBObject;
                if (ent is DBText || ent is MText)
                    afaDoc.RelatedTextAppendedObjects.Add(ent.ObjectId);
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception)
            {
            }
        }

        /// <summary>
        /// Queues modified DBText and MText ids, but only when the event comes from the database of
        /// the active AfaDocument, so edits in other open drawings are not mixed into this
        /// document's queue.
        /// </summary>
        private static void txt_ObjectModified(object sender, ObjectEventArgs e)
        {
            try
            {
                var afaDoc = Active.AfaDoc;
                if (afaDoc == null) return;
                var doc = afaDoc.AcadDocument;
                var currentDocDatabase = (Database)sender;
                if (doc == null || currentDocDatabase == null) return;
                if (currentDocDatabase != doc.Database) return;

                if (!(e.DBObject is Entity)) { return; }
                var ent = (Entity)e.DBObject;
                if (ent is DBText || ent is MText)
                {
                    afaDoc.RelatedTextModifiedObjects.Add(ent.ObjectId);
                }
            }
            catch (global::Autodesk.AutoCAD.Runtime.Exception)
            {
            }
            catch (SystemException)
            {
                // ignored;
            }
        }

        /// <summary>
        /// Propagates the text of every queued modified entity that still exists and has a link
        /// entry, inside one locked document and one transaction. Reactors are off during the
        /// writes, so the partners being updated are not queued in turn and the pass does not
        /// repeat itself; the finally block turns them back on even when the transaction fails.
        /// </summary>
        private static void UpdateModifiedObjects()
        {
            var afaDoc = Active.AfaDoc;
            if (afaDoc == null) return;
            var doc = afaDoc.AcadDocument;

            StopRelatedTextReactors(afaDoc);

            try
            {
            var db = doc.Database;
            using (doc.LockDocument())
            {
                using (var t = db.TransactionManager.StartOpenCloseTransaction())
                {
                    foreach (var id in afaDoc.RelatedTextModifiedObjects)
                    {
                        if (id.IsErased) continue;
                        var ent = (Entity)t.GetObject(id, OpenMode.ForWrite);
                        var entExtId = ent.ExtensionDictionary;
                        if (entExtId == ObjectId.Null || !entExtId.IsValid) continue;
                        var extDict = (DBDictionary)t.GetObject(entExtId, OpenMode.ForRead);
                        if (!extDict.Contains("ESRI_TEXTLINKS")) continue;
                        UpdateLinkedText(t, ent);
                    }

                    t.Commit();
                }
            }
            }
            finally
            {
                StartRelatedTextReactors(afaDoc);
            }
        }
    }
}
