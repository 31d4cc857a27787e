/*
 * Wraps a drawing object's id with a Guid string, a layer name and a closed flag. Equality,
 * hashing and ordering use only the Guid, so two wrappers with the same Guid match even if their
 * ObjectIds differ. GetObjectId returns a backing id, which defaults to the primary, when the
 * primary id is null or prints as "(0)". Those same primary ids also mark the wrapper as in
 * memory.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;

namespace IndoorsForAutoCAD.Common
{
    public struct OIDWrapper : IEquatable<OIDWrapper>
    {
        public string Guid { readonly get; private set; }
        private ObjectId ObjectId;
        private ObjectId BackingObjectId;
        public string LayerName { readonly get; private set; }
        public bool IsClosed { readonly get; private set; }

        public OIDWrapper(string guid, ObjectId oid, ObjectId? backingObjectId = null, bool isClosed = false, string layerName = "Layer", bool isInMemory = false)
        {
            Guid = guid;
            ObjectId = oid;
            BackingObjectId = backingObjectId.HasValue ? backingObjectId.Value : oid;
            IsClosed = isClosed;
            LayerName = layerName;
            IsInMemory = isInMemory || ObjectId == ObjectId.Null || ObjectId.ToString() == "(0)";
        }

        public ObjectId GetObjectId()
        {
            if (BackingObjectId != ObjectId.Null && (ObjectId == ObjectId.Null || ObjectId.ToString() == "(0)"))
                return BackingObjectId;
            else
                return ObjectId;
        }

        public bool IsInMemory { readonly get; private set; }

        /// <summary>
        /// Uses string.CompareTo, which compares culture-sensitively.
        /// </summary>
        public int CompareTo(OIDWrapper other)
        {
            return Guid.CompareTo(other.Guid);
        }

        public bool Equals(OIDWrapper other)
        {
            return this.Guid.Equals(other.Guid);
        }

        public override int GetHashCode()
        {
            return (Guid).GetHashCode();
        }
    }
}
