using Autodesk.AutoCAD.DatabaseServices;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Civil.DatabaseServices;

namespace ArcGISForAutoCAD.Common.AutoCadUtilities
{
    public static class ObjectIdExtensions
    {
        /// <summary>
        /// Gets the entity ids given object id. For given entity id, the list will have the given object id as its only member.
        /// For group id, all the entity ids contained inside the group will be fetched.
        /// </summary>
        /// <param name="objId">The object identifier.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> GetEntityIds(this ObjectId objId, Transaction transaction)
        {
            var result = new List<ObjectId>();
            // Each id is opened through the caller's transaction, so the transaction must stay
            // active while the result is used.
            var dbObject = transaction.GetObject(objId, OpenMode.ForRead);
            if (dbObject is Entity)
            {
                result.Add(objId);
                return result;
            }

            // Anything that is neither an entity nor a group yields an empty list rather than an
            // error.
            var group = dbObject as Group;
            if (group == null)
                return result;
            // Members are resolved recursively, so a group nested in a group is flattened into its
            // leaf entity ids.
            foreach (ObjectId entId in group.GetAllEntityIds())
                result.AddRange(GetEntityIds(entId, transaction));
            return result;
        }

        /// <summary>
        /// Gets the group identifier given entity id. If the entity id is not part of any group, the original entity id is returned.
        /// </summary>
        /// <param name="id">The identifier.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns></returns>
        public static ObjectId GetGroupId(this ObjectId id, Transaction transaction)
        {
            // A null id or a missing transaction returns the input unchanged instead of throwing.
            if (id == ObjectId.Null || transaction == null) return id;

            var dbObject = transaction.GetObject(id, OpenMode.ForRead);

            // Points, block references, shapes, COGO points and mesh or solid types always map to
            // themselves, even when they belong to a group.
            if (IsPointType(dbObject) || IsMultipatchType(dbObject)) return id;

            // Group membership is found through persistent reactors; the first reactor whose class
            // is GROUP wins, so an entity in several groups resolves to only one of them.
            var oidRcol = dbObject.GetPersistentReactorIds();
            foreach (ObjectId oid in oidRcol)
            {
                if (oid.ObjectClass.DxfName == "GROUP")
                    return oid;
            }
            return id;
        }

        /// <summary>
        /// Gets distinct list of parent ids (group ids) given a list of ids.
        /// </summary>
        /// <param name="entityIds">The entity ids.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> GetParentIds(this IEnumerable<ObjectId> entityIds,
            Transaction transaction)
        {
            // Distinct collapses entities of the same group into one id, and ungrouped entities
            // pass through as themselves.
            return entityIds
                .Select(s => s.GetGroupId(transaction))
                .Distinct();
        }

        /// <summary>
        /// Gets distinct list of parent ids (group ids) given a list of ids.
        /// </summary>
        /// <param name="entityIds">The entity ids.</param>
        /// <param name="acadDocument">The active document.</param>
        /// <returns></returns>
        public static IEnumerable<ObjectId> GetParentIds(this IEnumerable<ObjectId> entityIds,
            Autodesk.AutoCAD.ApplicationServices.Document acadDocument)
        {
            using (acadDocument.LockDocument())
            using (Transaction transaction = acadDocument.Database.TransactionManager.StartTransaction())
            {
                // The query is lazy, so it is evaluated here while the transaction and
                // document lock are still active.
                IEnumerable<ObjectId> parentIds = GetParentIds(entityIds, transaction).ToList();
                transaction.Commit();
                return parentIds;
            }
        }

        public static bool IsPointType(this DBObject dbObject)
        {
            if (dbObject as DBPoint != null) return true;
            if (dbObject as BlockReference != null) return true;
            if (dbObject as Shape != null) return true;
            if (dbObject as CogoPoint != null) return true;

            return false;
        }

        public static bool IsMultipatchType(DBObject dbObject)
        {
            if (dbObject is Solid3d || dbObject is PolygonMesh ||
                dbObject is SubDMesh || dbObject is PolyFaceMesh ||
                dbObject is Face || dbObject is Trace || dbObject is Surface)
            {
                return true;
            }

            return false;
        }
    }
}
