/*
 * Clones entities within their own drawing and moves entities or groups to a layer, logging errors
 * or returning a result instead of throwing. DeepClone places the copies under the first entity's
 * owner and returns their new ids. The layer methods open objects for write, upgrading read-only
 * entities where possible, before assigning the layer.
 */
using ArcGISForAutoCAD.Common.DisplayMessageService;
using Autodesk.AutoCAD.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    public static class EntityExtensions
    {
        /// <summary>
        /// deep clone entities from current drawing to current dwg
        /// </summary>
        /// <param name="entities"></param>
        /// <returns></returns>
        public static List<ObjectId> DeepClone(this List<Entity> entities)
        {
            // An empty list yields null rather than an empty list, so callers must check for null.
            if (entities.Count == 0)
                return null;

            var mapping = new IdMapping();
            // Copies go into the first entity's database and owner; the owners of the other
            // entities are not consulted.
            var first = entities.First();
            var fromDb = first.Database;
            var ownerId = first.OwnerId;
            if (fromDb == null || ownerId == ObjectId.Null)
                return null;

            using (var startTran = fromDb.TransactionManager.StartOpenCloseTransaction())
                try
                {
                    //add clone entities
                    var cloneIds = new ObjectIdCollection();
                    // Entities with a null ObjectId (not in a database) are skipped.
                    foreach (var otherId in entities
                                 .Where(e => e.ObjectId != ObjectId.Null).Select(e => e.ObjectId))
                        cloneIds.Add(otherId);
                    fromDb.DeepCloneObjects(cloneIds, ownerId, mapping, false);
                }
                catch (Exception e)
                {
                    e.LogDebug();
                }
                finally //End transaction
                {
                    // Committed in finally so the transaction closes even when cloning throws.
                    startTran.Commit();
                }

            // The mapping can also hold pairs that were not cloned; only IsCloned pairs are kept,
            // and Value is the copy's id.
            return mapping.Cast<IdPair>().Where(pair => pair.IsCloned).Select(pair => pair.Value).ToList();
        }

        public static ObjectId GetOwningGroupId(this Entity entity)
        {
            // Returns the first persistent reactor whose DXF class name is GROUP, or ObjectId.Null
            // if there is none.
            foreach (var objId in entity.GetPersistentReactorIds())
                if (objId.ObjectClass.DxfName == "GROUP")
                    return objId;
            return ObjectId.Null;
        }

        public static void MoveToLayer(this Entity entity, ObjectId layerId, bool allowHidden)
        {
            if (layerId == ObjectId.Null)
                return;
            // If the entity is still read-only after the upgrade, the call does nothing.
            if (!entity.IsWriteEnabled)
                entity.UpgradeOpen(); //upgrade open
            if (!entity.IsWriteEnabled)
                return;

            entity.SetLayerId(layerId, allowHidden);
        }

        public static List<ObjectId> MoveToLayer(this List<ObjectId> objIds,
            ObjectId layerId, Transaction trans, bool openErased = false, bool allowHidden = true)
        {
            try
            {
                // The query is lazy, so each object is opened for write only when the loop reaches
                // it; non-entities are dropped.
                var entities = objIds.Where(id => id != ObjectId.Null)
                    .Select(g => trans.GetObject(g, OpenMode.ForWrite, openErased, allowHidden)).OfType<Entity>();
                foreach (var entity in entities)
                    entity.MoveToLayer(layerId, allowHidden);
            }
            catch (Exception e)
            {
                // An exception stops the loop, so later entities keep their old layer; the input
                // list is returned either way.
                e.LogDebug();
            }

            return objIds;
        }

        public static bool SetLayerId(this DBObject dbObject, ObjectId layerId, bool allowHidden = true)
        {
            if (dbObject == null)
                return false;
            try
            {
                // Unlike MoveToLayer, a read-only object is not upgraded here; the method just
                // returns false.
                if (!dbObject.IsWriteEnabled)
                    return false;
                switch (dbObject)
                {
                    case Group group:
                        group.SetLayer(layerId);
                        return true;
                    case Entity entity:
                        entity.SetLayerId(layerId, allowHidden);
                        return true;
                    default:
                        return false;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
