/*
 * Links GIS feature ids to drawing object ids and records which linked objects were edited. Each
 * added record subscribes to the object's OpenedForModify and Modified events, and to those of
 * every member when the object is a group. OpenedForModify saves a geometry snapshot, and Modified
 * compares against it to tag the object, or its owning group, as modified. Pause and restore calls
 * nest through a counter that silences event handling and most tagging. Feature id 0 means "not
 * tracked" throughout, because lookups by object id return 0 when nothing matches.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ArcGISForCad.CommonData;
using System;
using System.Collections.Generic;
using System.Linq;
using ExtensionMethods = ArcGISForAutoCAD.Common.ExtensionMethods;

namespace ArcGISForAutoCAD.FeatureLayer.Tracker
{
    /// <summary>
    /// Keys are GIS feature ids and values are object ids, so one feature id maps to one object.
    /// </summary>
    internal class FeatureRecordsManager : Dictionary<long, ObjectId>
    {

        /// <summary>
        /// Set from the constructor's transaction; the event handlers do nothing while it reports
        /// not disposed, so tracking starts only after that transaction ends.
        /// </summary>
        private readonly DisposableWrapper _disposableWrapper;
        private readonly HashSet<ObjectId> _modifiedObjectIds = new HashSet<ObjectId>();
        /// <summary>
        /// Maps each subscribed object to the id that should be tagged: a plain object to itself,
        /// and a group member to its group.
        /// </summary>
        private readonly Dictionary<ObjectId, ObjectId> _groupObjectIdMapper = new Dictionary<ObjectId, ObjectId>();
        /// <summary>
        /// Geometry saved when an entity is opened for modify, removed again when its Modified
        /// event is handled.
        /// </summary>
        private readonly Dictionary<ObjectId, Geometry> _unmodifiedGeometryDictionary =
            new Dictionary<ObjectId, Geometry>();

        /// <summary>
        /// Nesting depth of PauseTracking calls; tagging is suppressed while it is above zero.
        /// </summary>
        private long _suspendCount;

        public FeatureRecordsManager(IEnumerable<WebFeatureRecord> records, Transaction transaction)
        {
            _disposableWrapper = transaction;
            foreach (var webFeatureRecord in records)
            {
                AddWebFeatureRecord(webFeatureRecord, transaction);
            }
        }

        public IEnumerable<WebFeatureRecord> Records
        {
            // Lazily builds a new record for each current entry on every enumeration.
            get { return Keys.Select(fid => new WebFeatureRecord(this[fid], fid)); }
        }

        public IReadOnlyCollection<ObjectId> ModifiedObjectIds
        {
            get { return _modifiedObjectIds; }
        }

        public bool ContainsFeatureId(ObjectId id)
        {
            return GetFeatureId(id) != 0;
        }

        public bool IsModifiedFeature(ObjectId id)
        {
            return ContainsFeatureId(id) && _modifiedObjectIds.Contains(id);
        }

        public bool IsTrackingSuspended()
        {
            return _suspendCount > 0;
        }

        /// <summary>
        /// Linear scan over the values; with no match, the default pair's key is 0.
        /// </summary>
        public long GetFeatureId(ObjectId objId)
        {
            return this.FirstOrDefault(x => x.Value == objId).Key;
        }

        public void PauseTracking()
        {
            ++_suspendCount;
        }

        /// <summary>
        /// Clamped at zero, so extra restores do not push the counter negative.
        /// </summary>
        public void RestoreTracking()
        {
            if (_suspendCount > 0)
            {
                --_suspendCount;
            }
        }

        /// <summary>
        /// Untracked ids, which give feature id 0, and invalid ids are ignored; ignoreSuspendState
        /// lets a caller tag during a pause.
        /// </summary>
        public void TagAsModified(ObjectId id, bool ignoreSuspendState)
        {
            if (!ignoreSuspendState && _suspendCount > 0)
            {
                return;
            }

            if (GetFeatureId(id) != 0 && id.IsValid)
            {
                _modifiedObjectIds.Add(id);
            }
        }

        public void TagAsUnmodified(ObjectId id, bool ignoreSuspendState)
        {
            if (!ignoreSuspendState && _suspendCount > 0)
            {
                return;
            }

            if (GetFeatureId(id) != 0 && id.IsValid)
            {
                _modifiedObjectIds.Remove(id);
            }
        }

        /// <summary>
        /// Each id is first translated through the group mapper, so an edited member tags its
        /// group.
        /// </summary>
        public void TagAsModified(IEnumerable<ObjectId> ids)
        {
            if (ids == null || _suspendCount > 0)
            {
                return;
            }

            foreach (var id in ids)
            {
                TagAsModified(_groupObjectIdMapper[id], false);
            }
        }

        internal void RemoveFromTracking(ObjectId objectId, Transaction transaction)
        {
            var featureId = GetFeatureId(objectId);
            if (featureId == 0)
            {
                return;
            }

            // Unsubscribes events first, then clears any modified flag for the object.
            var record = new WebFeatureRecord(objectId, Convert.ToInt64(featureId));
            RemoveWebFeatureRecord(record, transaction);

            if (!_modifiedObjectIds.Contains(objectId))
            {
                return;
            }

            _modifiedObjectIds.Remove(objectId);
        }

        /// <summary>
        /// Moves a feature to a replacement object while keeping its modified state. For example,
        /// feature 42 on modified id A becomes feature 42 on B, with B in the modified set and A
        /// removed.
        /// </summary>
        internal void SwitchIds(ObjectId originalId, ObjectId newId, Transaction transaction)
        {
            var featureId = GetFeatureId(originalId);
            if (featureId == 0 || !newId.IsValid)
            {
                return;
            }

            var record = new WebFeatureRecord(originalId, Convert.ToInt64(featureId));
            var newRecord = new WebFeatureRecord(newId, Convert.ToInt64(featureId));

            RemoveWebFeatureRecord(record, transaction);
            AddWebFeatureRecord(newRecord, transaction);

            if (!_modifiedObjectIds.Contains(originalId))
            {
                return;
            }

            _modifiedObjectIds.Add(newId);
            _modifiedObjectIds.Remove(originalId);
        }

        /// <summary>
        /// The dictionary entry is written even for an object that is not good, but events and
        /// mapping are only set up for good objects.
        /// </summary>
        private void AddWebFeatureRecord(WebFeatureRecord webFeatureRecord, Transaction transaction)
        {
            this[webFeatureRecord.GisFeatureId] = webFeatureRecord.ObjectId;
            if (!ExtensionMethods.IsGood(webFeatureRecord.ObjectId))
            {
                return;
            }

            var dbObject = transaction.GetObject(webFeatureRecord.ObjectId, OpenMode.ForRead);
            dbObject.Modified += OnDbObjectModified;
            dbObject.OpenedForModify += DbObject_OpenedForModify;

            _groupObjectIdMapper[webFeatureRecord.ObjectId] = webFeatureRecord.ObjectId;

            if (dbObject is not Group group)
            {
                return;
            }

            // Every member entity is subscribed as well, and its edits resolve to the group id
            // through the mapper.
            foreach (var id in group.GetAllEntityIds())
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead);
                entity.Modified += OnDbObjectModified;
                entity.OpenedForModify += DbObject_OpenedForModify;

                _groupObjectIdMapper[id] = group.ObjectId;
            }
        }

        /// <summary>
        /// Records pre-edit geometry for entities only; a null geometry is not stored.
        /// </summary>
        private void DbObject_OpenedForModify(object sender, EventArgs e)
        {
            if (_suspendCount > 0)
            {
                return;
            }

            if (sender is not Entity entity)
            {
                return;
            }

            if (_disposableWrapper?.IsDisposed == false)
            {
                return;
            }

            var geometry = entity.ToAfcGeometry(false);
            if (geometry != null)
            {
                _unmodifiedGeometryDictionary[entity.ObjectId] = geometry;
            }
        }

        /// <summary>
        /// When a snapshot exists, the object is tagged only if its geometry changed or can no
        /// longer be built, so opening without a real geometric change leaves it unmodified.
        /// Without a snapshot, such as for a group or non-entity object, any Modified event tags
        /// it.
        /// </summary>
        private void OnDbObjectModified(object sender, EventArgs e)
        {
            if (_suspendCount > 0)
            {
                return;
            }

            // Erased objects and senders that are not database objects are ignored.
            if (sender is not DBObject { IsErased: false } dbObject)
            {
                return;
            }

            if (_disposableWrapper?.IsDisposed == false)
            {
                return;
            }

            if (sender is Entity entity && _unmodifiedGeometryDictionary.ContainsKey(entity.ObjectId))
            {
                var geometry = entity.ToAfcGeometry(false);
                if (geometry == null || !geometry.Matches(_unmodifiedGeometryDictionary[entity.ObjectId]))
                {
                    TagAsModified(_groupObjectIdMapper[dbObject.ObjectId], false);
                }

                // The snapshot is dropped after one comparison so the next edit needs a fresh
                // OpenedForModify.
                _unmodifiedGeometryDictionary.Remove(entity.ObjectId);
                return;
            }

            TagAsModified(_groupObjectIdMapper[dbObject.ObjectId], false);
        }


        /// <summary>
        /// Mirror of AddWebFeatureRecord: removes the dictionary entry, then unsubscribes the
        /// object and any group members.
        /// </summary>
        private void RemoveWebFeatureRecord(WebFeatureRecord webFeatureRecord, Transaction transaction)
        {
            if (ContainsKey(webFeatureRecord.GisFeatureId))
            {
                Remove(webFeatureRecord.GisFeatureId);
            }


            if (!webFeatureRecord.ObjectId.IsGood())
            {
                return;
            }

            // An id that never had events attached, because it was not good when added, has
            // nothing to unsubscribe.
            if (!_groupObjectIdMapper.ContainsKey(webFeatureRecord.ObjectId))
            {
                return;
            }

            var dbObject = transaction.GetObject(webFeatureRecord.ObjectId, OpenMode.ForRead);
            dbObject.Modified -= OnDbObjectModified;
            dbObject.OpenedForModify -= DbObject_OpenedForModify;

            if (dbObject is not Group group)
            {
                return;
            }

            // Member entries are removed from the mapper, so later member events no longer resolve
            // to this group.
            foreach (var id in group.GetAllEntityIds())
            {
                var entity = transaction.GetObject(id, OpenMode.ForRead);
                entity.Modified -= OnDbObjectModified;
                entity.OpenedForModify -= DbObject_OpenedForModify;

                _groupObjectIdMapper.Remove(id);
            }
        }
    }
}
