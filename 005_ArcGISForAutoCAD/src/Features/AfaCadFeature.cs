using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.CommonData;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using AEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using AOpenMode = Autodesk.AutoCAD.DatabaseServices.OpenMode;
using RXObject = Autodesk.AutoCAD.Runtime.RXObject;



namespace ArcGISForAutoCAD.Features
{
    /// <summary>
    /// Feature backed by a drawing entity or group. Field values are read from and written to
    /// Xrecords in the object's extension dictionary, one Xrecord per field name. Entity properties
    /// (block attributes, rotation, text value, user-defined properties, text labels) are kept in
    /// step with those values.
    /// </summary>
    public sealed class AfaCadFeature : CadFeature
    {
        /// <summary>
        /// Values computed on load (handle, DXF class name, edit state). The indexer returns them
        /// ahead of the stored attributes, and they are never written back to the dictionary.
        /// </summary>
        private readonly Dictionary<InsensitiveComparisonString, IConvertible> _reportingAttributes =
            new Dictionary<InsensitiveComparisonString, IConvertible>();

        /// <summary>
        /// Maps a field name to the entity property that mirrors it. Keys compare
        /// case-insensitively, so differently cased field names share one entry.
        /// </summary>
        private Dictionary<InsensitiveComparisonString, AfaPropertyField> _propertyFields =
           new Dictionary<InsensitiveComparisonString, AfaPropertyField>();

        private Geometry _geometry;

        /// <summary>
        /// Set when a value stored in the dictionary differs from a value already taken from an
        /// entity property during load. It keeps the feature dirty until SaveAttributes runs.
        /// </summary>
        private bool _hasPropertyEdits;



        /// <summary>Constructor.</summary>
        /// <param name="objectId">ID of the block or group to load attributes from.</param>
        /// <param name="afaDoc">The map the entity is in (for determining layer names).</param>
        /// <param name="featureSchema">The feature class definition.</param>
        /// <param name="transaction">The Transaction.</param>
        internal AfaCadFeature(ObjectId objectId, AfaDocument afaDoc = null, IFeatureSchema featureSchema = null,
           Transaction transaction = null)
        {
            // An invalid ID leaves the feature empty, with no attributes loaded and IsInitializing
            // left as it was.
            if (!objectId.IsGood()) return;
            // Members of a group resolve to the group, so one feature stands for the whole group
            // and equality and hashing use the group's ID.
            AcadObjectId = objectId.GetGroupId(transaction);
            var databaseObject = transaction.GetObject(AcadObjectId, AOpenMode.ForRead);

            if (databaseObject is AEntity entity)
            {
                var layerTableRecord = transaction.GetObjectAs<LayerTableRecord>(entity.LayerId);
                // A missing layer record does not count as read-only. A locked or frozen layer
                // blocks every later write through GetAttributeDictionary(transaction).
                IsReadOnly = (layerTableRecord != null) && (layerTableRecord.IsLocked || layerTableRecord.IsFrozen);
            }
            var featureLayer  = afaDoc?.AfaTrackingLayerManager?.GetFeatureTrackingLayer(featureSchema);
            LoadAttributes(databaseObject, featureSchema, featureLayer, transaction);
            // Runs after LoadAttributes, because the subtype comparison reads the values that were
            // just loaded.
            UpdateSubtypeValue(afaDoc, featureSchema, featureLayer, transaction);
            IsInitializing = false;

           
            // Loading calls SetAttribute, which would otherwise leave the feature looking edited.
            // The modified state is cleared only when no stored value conflicted with a property
            // value.
            if (!_hasPropertyEdits)
            {
                MarkUnmodified();
            }
        }


           public const string EditState = "EditState";
        public const string EntityHandle = "EntityHandle";
        public const string EntityType = "EntityType";
        /// <summary>
        /// Converts an Esri degree rotation to a WKID 4326 compliant value.
        /// </summary>
        /// <param name="rotation">Rotation in Esri degrees (Esri degrees start from due east and move
        /// counter clockwise).</param>
        /// <returns>Rotation in WKID 4326 degrees(WKID 4326 degrees start from due north and move clockwise).</returns>
        private static double ToGeographicRotation(double rotation)
        {
            // Converts counter-clockwise-from-east into clockwise-from-north. For example, 0 gives
            // 90, 90 gives 0 and 180 gives 270. Inputs above 450 give negative results, because C#
            // % keeps the sign of the dividend: 500 gives -50.
            return (450 - rotation) % 360;
        }

      

        public IEnumerable<InsensitiveComparisonString> TextValuePropertyFieldNames =>
            _propertyFields.Values.OfType<AfaTextValuePropertyField>().Select(t => t.Name);

        /// <summary>Gets the temporary ID used by AutoCAD to identify the group or block that was loaded by this feature.</summary>
        public ObjectId AcadObjectId { get; }

        /// <summary>Gets the handle used by AutoCAD to identify the group or block that was expanded by this feature.</summary>
        public Handle AcadHandle => AcadObjectId.Handle;

        /// <summary>Gets a value indicating whether the feature has been edited.</summary>
        public bool IsDirty => HasAttributeEdits || _hasPropertyEdits;

        /// <summary>Gets the value for a field based on its Schema.</summary>
        /// <param name="field">Definition of field</param>
        /// <returns>Value for the field.</returns>
        public override IConvertible this[IAfcField field]
        {
            get
            {
                // A null field or an empty field name returns null instead of throwing.
                if (field == null || string.IsNullOrEmpty(field.FieldName)) return null;
                // Reporting attributes shadow any stored attribute that has the same name.
                if (!_reportingAttributes.ContainsKey(field.FieldName))
                    return base[field];

                return _reportingAttributes[field.FieldName];
            }
        }

        /// <summary>
        /// Gets the geometric extents of an entity from either the Bbox or the grip points
        /// </summary>
        internal static Extents3d? GetGeometricExtent(AEntity ent)
        {
            // Bounds is null for entities that have no extents. Their grip points are used
            // instead.
            var result = ent.Bounds;
            if (result != null)
                return result;
            var points = new Point3dCollection();
            var snapModes = new IntegerCollection();
            var geometryIds = new IntegerCollection();
            ent.GetGripPoints(points, snapModes, geometryIds);
            // If there is one grip point it's a single-vert object that can't be expanded
            if (points.Count == 1)
                return new Extents3d(points[0], points[0]);
            // This also catches the case where there are no grip points at all.
            if (points.Count <= 1)
                return null;
            var extents = new Extents3d(points[0], points[0]);
            foreach (var p in points)
                if (p is Point3d point3D)
                    extents.AddPoint(point3D);
            return extents;
        }

        /// <summary>
        /// Sets the property gets from attribute values for an AutoCAD entity and its label entities.
        /// Does not update the Attributes dictionary with any matches, and does not tag the entity as modified.
        /// <para>Used for updating properties when attribute dictionary is updated programmatically.</para>
        /// </summary>
        internal static void SetPropertiesFromAttributes(ObjectId objectId, IFeatureSchema featureSchema,
            IReadOnlyDictionary<InsensitiveComparisonString, IConvertible> attributes, Transaction transaction)
        {
            if (!objectId.IsGood() || featureSchema == null) return;
            // Opens erased objects too (openErased is true), so an erased entity still yields its
            // property fields.
            var dbObject = transaction.GetObject(objectId, AOpenMode.ForRead, false, true);
            SetPropertiesFromAttributes(GetPropertyFields(featureSchema, dbObject, transaction), featureSchema,
                attributes, transaction);
        }

        /// <summary>Update the content of an AutoCAD text cadFeature.</summary>
        /// <param name="labelId">ID of the text cadFeature to update.</param>
        /// <param name="value">The value to set as the content of the text cadFeature.</param>
        /// <param name="transaction">The transaction.</param>
        internal static bool UpdateLabel(ObjectId labelId, string? value, Transaction transaction)
        {
            var entity = transaction.GetObjectAs<AEntity>(labelId);
            if (entity == null) return false;
            // Dimensions would be safe to ignore
            if (entity is Dimension)
                return false;

            var layerTableRecord = transaction.GetObjectAs<LayerTableRecord>(entity.LayerId);
            // Labels on locked, frozen or missing layers are never changed. UpgradeOpen would fail
            // on a locked layer.
            if ((layerTableRecord == null) || layerTableRecord.IsLocked || layerTableRecord.IsFrozen)
                return false;


            // A null value clears the label text rather than leaving the old text in place.
            var strVal = value ?? string.Empty;
            try
            {
                entity.UpgradeOpen();
                switch (entity)
                {
                    case DBText text:
                        text.TextString = strVal;
                        return true;
                    case MText mText:
                        mText.Contents = strVal;
                        return true;
                    case MLeader mLeader:
                        {
                            var mText = mLeader.MText;
                            mText.Contents = strVal;
                            mLeader.MText = mText;
                            return true;
                        }

                    default:
                        return false;
                }
            }
            catch (Exception)
            {
                // Any exception updating the attributes and it failed to update so continue.
                return false;
            }
        }

        /// <summary>Get the attribute dictionary for an entity.</summary>
        /// <param name="objectId">ID of the entity.</param>
        /// <param name="transaction">The transaction.</param>
        /// <returns>XRecord holding the entity's attributes, or Null if the entity has no attributes.</returns>
        internal static DBDictionary GetAttributeDictionary(ObjectId objectId, Transaction transaction)
        {
            try
            {
                var dbObject =
                    transaction.GetObjectAs<DBObject>(objectId, AOpenMode.ForWrite, true);
                // The owner is opened for write, including erased objects, so that a missing
                // extension dictionary can be created. Any failure here yields null.
                return dbObject == null ? null : dbObject.GetAttributeDictionary(AOpenMode.ForWrite, transaction);
            }
            catch (Exception)
            {
                // Any exception with ForWrite option should just fall back to null
            }

            return null;
        }

        /// <summary>
        /// Gets a list of the AfaTextLabelPropertyFields that are configured for label text in Map Plus.
        /// </summary>
        internal static Dictionary<InsensitiveComparisonString, AfaPropertyField> GetLabeledPropertyFields(
            ObjectId objectId, Transaction transaction)
        {
            if (!objectId.IsGood())
                return new Dictionary<InsensitiveComparisonString, AfaPropertyField>();

            // Labels are stored on the group, not on its members, so a member ID resolves to its
            // group first.
            objectId = objectId.GetGroupId(transaction);

            return GetLabeledPropertyFields(GetAttributeDictionary(objectId, transaction).ToXRecords(transaction));
        }

        internal static Dictionary<InsensitiveComparisonString, AfaPropertyField> GetLabeledPropertyFields(
            Dictionary<InsensitiveComparisonString, Xrecord> xRecordDictionary)
        {
            var result = new Dictionary<InsensitiveComparisonString, AfaPropertyField>();
            if (!xRecordDictionary.Any())
                return result;

            foreach (var keyValuePair in xRecordDictionary)
            {
                var typedValues = keyValuePair.Value.Data.ToList();
                // DXF group code 341 holds the soft-pointer ObjectId of a linked label in a
                // field's Xrecord. Xrecords without it are not labeled fields.
                if (!typedValues.Exists(t => 341 == t.TypeCode))
                    continue;

                var value = typedValues.FirstOrDefault(t => 341 == t.TypeCode);
                var propertyId = (ObjectId)value.Value;
                // A label that has been erased or is invalid is skipped, so the field is left
                // unlinked.
                if (!propertyId.IsGood()) continue;

                result[keyValuePair.Key] = new AfaTextLabelPropertyField(keyValuePair.Key, propertyId);
            }

            return result;
        }

        internal static string? GetValueAsText(IConvertible? value, IAfcField? field)
        {
            if (value == null) return null;

            if (field?.Domain is AfcCodedValueDomain codedValueDomain)
            {
                // A coded value shows its description. When the code has no description, the raw
                // value is formatted below.
                var result = codedValueDomain.CodedValues[value]?.Description;
                if (result != null)
                    return result;
            }

            // Dates show the short date in the current thread culture, not in the session culture
            // used below.
            if (value is DateTime)
                return ((DateTime)value).ToShortDateString();
            return value.ToString(AfcSession.CurrentSession.CurrentCulture);
        }

        /// <summary>Get the AfaProperties associated with a block or label.</summary>
        /// <param name="featureSchema">The attribute definition.</param>
        /// <param name="dbObject">The entity that has the properties.</param>
        /// <param name="transaction">The transaction.</param>
        private static Dictionary<InsensitiveComparisonString, AfaPropertyField> GetPropertyFields(
           IFeatureSchema featureSchema, DBObject dbObject, Transaction transaction)
        {
            var propertyFields = new Dictionary<InsensitiveComparisonString, AfaPropertyField>();
            if (featureSchema == null) return propertyFields;

            // Later sources overwrite earlier ones for the same field name. The priority order is
            // user-defined property, then MultiPatch text value, then rotation, then block
            // attribute.
            var propertyNames =
               featureSchema.Fields.Select(n => n.FieldName).ToList();

            // For blocks, add attributes
            if (dbObject is BlockReference blockReference)
            {
                var blockAttributes =
                   blockReference.GetBlockAttributes(transaction);
                // Only block attribute tags that match schema field names (case-insensitive)
                // become property fields.
                foreach (var name in propertyNames.Intersect(blockAttributes.Keys))
                    propertyFields[name] = new AfaTextValuePropertyField(name, blockAttributes[name]);
            }
            var rotationField = featureSchema.GetRotationFieldDefinition();
            if (rotationField != null &&
            AfaRotationPropertyField.SupportsRotationProperty(dbObject))
            {
                propertyFields[(rotationField.FieldName)] =
                     new AfaRotationPropertyField(rotationField.FieldName, dbObject.ObjectId);
            }

            var textValueField = featureSchema.GetTextFieldDefinition("TxtValue");
            // The TxtValue field is bound to the entity's text only for MultiPatch schemas.
            if (featureSchema.GeometryType == GeometryType.MultiPatch && textValueField != null)
            {
                propertyFields[(textValueField.FieldName)] =
                     new AfaTextValuePropertyField(textValueField.FieldName, dbObject.ObjectId);
            }
            if (AfaUdpPropertyField.SupportsUdpProperty(dbObject))
            {
                // Add user-defined properties that match fields
                foreach (var field in featureSchema.Fields)
                {
                    var propertyField = AfaUdpPropertyField.FindMatchingUdp(
                       dbObject.Database, field.FieldName, field.FieldType, dbObject.ObjectId);
                    if (propertyField != null)
                        propertyFields[(field.FieldName)] = propertyField;
                }
            }
            return propertyFields;
        }

        private static IReadOnlyList<ObjectId> GetEntityIds(ObjectId objId, Transaction transaction)
        {
            var groupClass = RXObject.GetClass(typeof(Group)).Name;
            // An ID that is not a group is returned as a one-item list. It is not checked to be an
            // entity.
            if (objId.ObjectClass.Name != groupClass)
                return new List<ObjectId> { objId };

            var group = transaction.GetObject(objId, AOpenMode.ForRead) as Group;
            var result = new List<ObjectId>();
            if (null == group) return new List<ObjectId>();
            result.AddRange(group.GetAllEntityIds());
            // Nested group IDs are dropped here. UpdateEntityLayer therefore never sees a group
            // among the results.
            return result.FindAll(i => i.ObjectClass.Name != groupClass);
        }

        /// <summary>Gets the extents of multiple entities</summary>
        /// <param name="ids">ID collection of entities to get the extents of.</param>
        /// <param name="tr">Active transaction</param>
        private static Extents3d? GetExtents(IEnumerable<ObjectId> ids, Transaction tr)
        {
            var expandedBoundingBox = new Extents3d();
            var validExtents = false;
            foreach (var id in ids)
            {
                var ent = tr.GetObject(id, AOpenMode.ForRead) as AEntity;
                if (ent == null) continue;
                var points = GetGeometricExtent(ent);
                if (points == null)
                    continue;
                if (!validExtents)
                    expandedBoundingBox = points.Value;
                else
                    expandedBoundingBox.AddExtents(points.Value);
                validExtents = true;
            }

            // Returns null when no member produced extents, so callers can tell "no extents" apart
            // from the default box.
            return validExtents ? expandedBoundingBox : new Extents3d?();
        }

        /// <summary>Add attribute values as xRecords in an extension dictionary.</summary>
        /// <param name="attributesDict">The attributes dictionary to add xRecords to.</param>
        /// <param name="attributes">Collection of names and values to add.</param>
        /// <param name="transaction">Active transaction.</param>
        private static void PersistAttributes(DBDictionary attributesDict,
            IReadOnlyDictionary<InsensitiveComparisonString, IConvertible> attributes, Transaction transaction)
        {
            foreach (var kvp in attributes)
            {
                var fieldName = kvp.Key;
                // The DXF type is taken from the runtime type of the value, not from the schema
                // field. Writing the Xrecord replaces any 341 label link stored under the same
                // name.
                var type = AfcField.GetFieldType(kvp.Value);
                IConvertible value = kvp.Value;
                var data = new ResultBuffer().AddTypedValue(new TypedValue(
                   FeatureLayerUtils.FieldTypeToDxfCode(type), value));

                var xRecord = new Xrecord { Data = data };
                attributesDict.SetAt(fieldName, xRecord, transaction);
            }
        }

        /// <summary>Restore custom properties to match an attribute dictionary.</summary>
        /// <param name="propertyFields">List of properties to check.</param>
        /// <param name="featureSchema">The feature class presently being synchronized.</param>
        /// <param name="attributes">The attribute dictionary of the entity.</param>
        /// <param name="transaction">The transaction.</param>
        private static void SetPropertiesFromAttributes(
            IReadOnlyDictionary<InsensitiveComparisonString, AfaPropertyField> propertyFields,
            IFeatureSchema featureSchema,
            IReadOnlyDictionary<InsensitiveComparisonString, IConvertible> attributes, Transaction transaction)
        {
            foreach (var kvp in propertyFields)
            {
                // Property fields that have no matching schema field are skipped.
                var field = featureSchema.Fields.FirstOrDefault(n => n.FieldName.Equals(kvp.Key));
                if (field == null)
                    continue;
                // A field missing from the attributes resets its property to the field default.
                var value = field.DefaultValue;
                if (attributes.ContainsKey(kvp.Key))
                    value = attributes[kvp.Key];
                kvp.Value.SetPropertyFromAttribute(value, field, transaction);
            }
        }
        /// <summary>
        /// Adjusts the rotation value of feature fields from esri rotation to geographic rotation.<br/>
        /// </summary>
        /// <param name="fieldName">The field name whose value needs to adjust.</param>
        public void AdjustRotationValueToGeographic(string fieldName)
        {
            var standardizedFieldName = AfcFeatureLayer.StandardizeName(fieldName);
            // The check uses the standardized name, but the lookup and the write use the name as
            // passed in. The cast expects a double value.
            if (!Attributes.ContainsKey(standardizedFieldName)) return;

            var value = (double)Attributes[fieldName];
            var adjustValue = ToGeographicRotation(value);

            SetAttribute(fieldName, adjustValue);
        }

        /// <summary>Creates and sets the Geometry property based on the geometry of the entity.</summary>
        /// <param name="transaction">The transaction.</param>
        public bool CacheGeometry(string wkt, Transaction transaction, bool isPolygon = false)
        {
            var databaseObject = transaction.GetObject(AcadObjectId, AOpenMode.ForRead);
            if (databaseObject is AEntity entity)
            {
                // ToAfcGeometry may return null, and the method then reports failure. An object
                // that is neither an entity nor a group leaves the previous geometry in place.
                _geometry = entity.ToAfcGeometry(isPolygon);
            }
            else if (databaseObject is Group group)
            {
                _geometry = group.ToAfcGeometry(isPolygon, transaction);
            }

            if (_geometry == null)
                return false;
            // The geometry is always tagged with the active map's WKT, whatever the drawing
            // coordinates are.
            _geometry.RestSpatialReference =
                new RestSpatialReference() { Wkt = Active.Map.Wkt };
            return true;
        }

        /// <summary>
        /// Save a link between a field and a text label of the attribute dictionary, without setting the value of the
        /// attribute.
        /// </summary>
        /// <param name="field">The field that displays text for the AutoCAD entity.</param>
        /// <param name="labelId">The label ID of the AutoCAD Text entity.</param>
        /// <param name="transaction">The Transaction.</param>
        public bool SaveLabelLink(IAfcField field, ObjectId labelId, Transaction transaction)
        {
            if (!labelId.IsGood())
                return false;
            if (field == null || string.IsNullOrEmpty(field.FieldName))
                return false;

            // This is null on a read-only layer, and no link can be stored then.
            var attributeDictionary = GetAttributeDictionary(transaction);
            if (attributeDictionary == null)
                return false;

            // The link record stores the current value, or the field default when there is none,
            // so the Xrecord always holds a value as well as the 341 link.
            var value = field.DefaultValue;
            if (Attributes.ContainsKey(field.FieldName))
                value = Attributes[field.FieldName];

            PersistLabelLink(attributeDictionary, field.FieldName, field.FieldType, value, labelId, transaction);
            // Replaces any other property binding for this field. From now on the label drives the
            // field.
            _propertyFields[field.FieldName] = new AfaTextLabelPropertyField(field.FieldName, labelId);

            return true;
        }

        /// <summary>
        /// Store the label ID for the label that corresponds to the field (not the label's found by iterating the file).
        /// <para>
        /// The label fallbackValue will be used when adding new features, and any pre-existing label will be found in
        /// the dictionary on block update after the save is complete. Updating now would create a second label.
        /// </para>
        /// </summary>
        /// <param name="field">The field that displays text for the AutoCAD entity.</param>
        /// <param name="labelId">The label ID of the AutoCAD label text entity.</param>
        /// <param name="fallbackValue">The initial value for the label, which might be updated during save when new features are created.</param>
        /// <param name="layerSupportsEdits">The field is editable in the file.</param>
        /// <param name="transaction">The Transaction.</param>
        public bool CreateLabel(IAfcField field, ObjectId labelId,
            IConvertible fallbackValue, bool layerSupportsEdits, Transaction transaction)
        {
            if (!labelId.IsGood())
                return false;

            if (field == null || string.IsNullOrEmpty(field.FieldName) ||
               TextValuePropertyFieldNames.Contains(field.FieldName))
                return false;
            // Read-only fields and non-editable layers only record the link. No attribute value is
            // set.
            if (field.ReadOnly || !layerSupportsEdits)
            {
                return SaveLabelLink(field, labelId, transaction);
            }

            SaveLabelLink(field, labelId, transaction);
            // An existing label text (read through the new binding) wins over the fallback, and
            // the fallback wins over the default.
            var value = fallbackValue ?? field.DefaultValue;
            if (_propertyFields.ContainsKey(field.FieldName))
                value = _propertyFields[field.FieldName].GetAttributeValue(field, transaction) ?? value;

            return SetAttribute(field, value);
        }

        /// <summary>
        /// Retrieves the value for a field and converts to text if a domain is associated with it.
        /// </summary>
        /// <param name="featureSchema">Schema containing the definition</param>
        /// <param name="fieldName">The field name</param>
        /// <returns>The attribute value if present; otherwise the default value</returns>
        internal string GetFieldValueAsLabelText(IFeatureSchema featureSchema, InsensitiveComparisonString fieldName)
        {
            var field = featureSchema.Fields.FirstOrDefault(x => x.FieldName.Equals(fieldName));
            if (field == null) return null;

            IConvertible value = field.DefaultValue;
            // The indexer is used so that reporting attributes take precedence.
            if (Attributes.ContainsKey(fieldName))
                value = this[fieldName];

            return GetValueAsText(value, field);

        }

        /// <summary>
        /// Check if the entity is the same as another entity.
        /// </summary>
        /// <param name="obj">The other entity.</param>
        /// <returns>True if the entities are equal.</returns>
        public override bool Equals(object obj)
        {
            var other = obj as AfaCadFeature;
            // Two features are equal when they share an object ID. A null or a different type
            // compares against a null ID, which differs for any loaded feature.
            return AcadObjectId == other?.AcadObjectId;
        }

        /// <summary>Gets the geometric extents of an entity (or mlight-vertex polyline).</summary>
        /// <param name="transaction">Active transaction</param>
        public Extents3d? GetExtents(Transaction transaction)
        {
            // Extents cover every member of a group, skipping nested groups and any member without
            // extents.
            return GetExtents(AcadObjectId.GetEntityIds(transaction), transaction);
        }

        /// <summary>
        /// Return this CadFeature as a Geometry object
        /// </summary>
        /// <returns>Geometry</returns>
        public override Geometry GetGeometry()
        {
            return _geometry;
        }

        public override int GetHashCode()
        {
            return AcadObjectId.GetHashCode();
        }

        /// <summary>
        /// Gets the Object ID of a text label created based on the property value
        /// </summary>
        /// <param name="fieldName">The field name of a property</param>
        /// <returns>The text label Object ID created for the property</returns>
        public ObjectId GetLabelId(InsensitiveComparisonString fieldName)
        {
            if (!this._propertyFields.ContainsKey(fieldName))
                return ObjectId.Null;
            // Other property kinds bound to the field return Null, just as an unbound field does.
            if (this._propertyFields[fieldName] is AfaTextLabelPropertyField property)
                return property.PropertyObjectId;
            return ObjectId.Null;

        }


        /// <summary>Test if the entity is a point feature-based entity.</summary>
        public bool IsPoint()
        {
            return AcadObjectId.IsPoint();
        }

        /// <summary>
        /// Removes the text string for a field on the cadfeature that corresponds to the label id. This deletes the
        /// text in the drawing that was created based on the field.
        /// </summary>
        /// <param name="fieldName">The field name of field the text was created based on.</param>
        /// <param name="featureSchema">The feature schema of the feature class the cadfeature is in.</param>
        /// <param name="transaction">The Transaction</param>
        public bool RemoveFieldLabel(string fieldName, IFeatureSchema featureSchema, Transaction transaction)
        {
            if (string.IsNullOrWhiteSpace(fieldName) ||
               !_propertyFields.ContainsKey(fieldName) ||
               featureSchema == null ||
               !featureSchema.Fields.Any(f => f.FieldName.Equals(fieldName)))
                return false;
            // Only label bindings can be removed this way. Other property kinds return false and
            // stay bound.
            if (!(_propertyFields[fieldName] is AfaTextLabelPropertyField property))
                return false;
            _propertyFields.Remove(property.Name);

            var propertyField = featureSchema.Fields.First(f => f.FieldName.Equals(fieldName));
            // Rewrites the Xrecord with the current value and without the 341 code, which removes
            // the stored link. Attributes[fieldName] throws if the field has no value.
            SaveAttribute(fieldName, Attributes[fieldName], propertyField.FieldType, ObjectId.Null, transaction);

            return true;
        }

        /// <summary>Delete an entity's attribute value by deleting its Xrecord from the attribute dictionary.</summary>
        /// <param name="fieldName">Name of the attribute to remove.</param>
        /// <param name="transaction">The transaction.</param>
        internal bool RemoveAttribute(string fieldName, Transaction transaction)
        {
            // Read-only features are never changed, not even in memory.
            if (string.IsNullOrEmpty(fieldName) || IsReadOnly) return false;
            var standardizedName =
               AfcFeatureLayer.StandardizeName(fieldName);
            // The in-memory value is removed before the dictionary lookup, so it goes even when
            // nothing was stored.
            RemoveAttribute(fieldName);
            var attributesDictionary = GetAttributeDictionary(transaction);
            if (attributesDictionary == null)
                return true;

            if (!attributesDictionary.Contains(standardizedName))
                return true;

            // Every tracking layer is tagged, because the feature class that owns the entity is
            // not known here.
            attributesDictionary.Remove(standardizedName);
            // Add the modified ObjectId for change detection
            foreach (var layer in Active.AfaDoc.AfaTrackingLayerManager.Layers)
                layer.TagModifiedId(AcadObjectId, false);

            return true;
        }

        internal static void SaveAttributes(ObjectId objectId,
            Dictionary<InsensitiveComparisonString, IConvertible> fieldAttributes, Transaction transaction)
        {
            if (!objectId.IsGood()) return;
            // Opening for write first makes sure the object can be edited before its extension
            // dictionary is touched.
            var dbObject = transaction.GetObjectAs<DBObject>(objectId, AOpenMode.ForWrite, true);
            if (dbObject == null)
                return;

            var attributesDictionary = GetAttributeDictionary(objectId, transaction);
            if (attributesDictionary == null) return;
            PersistAttributes(attributesDictionary, fieldAttributes, transaction);
        }

        /// <summary>Save an entity's attributes, and the attach attibutes of its labels.</summary>
        /// <param name="featureSchema">Definition of the attribute class.</param>
        /// <param name="transaction">Active transaction.</param>
        /// <param name="fieldNames">Restricts the number of attributes saved to those in the list</param>
        public void SaveAttributes(IFeatureSchema featureSchema, Transaction transaction, List<InsensitiveComparisonString>? fieldNames = null)
        {
            // Clean or read-only features are never written.
            if (!IsDirty || IsReadOnly) return;

            var dbObject =
               transaction.GetObjectAs<DBObject>(AcadObjectId, AOpenMode.ForWrite, true);

            if (dbObject == null)
                return;

            var attributesDictionary = GetAttributeDictionary(transaction);
            if (attributesDictionary == null) return;

            var attributes = Attributes;
            if (fieldNames != null)
                attributes = Attributes.Where(x => fieldNames.Contains(x.Key))
                    .ToDictionary(x => x.Key, x => x.Value);

            PersistAttributes(attributesDictionary, attributes, transaction);

            // Runs after PersistAttributes, which replaced the Xrecords without their 341 links.
            // This step puts the links back.
            PersistLabels(attributesDictionary, featureSchema, transaction);

            // The subtype schema is read from the dictionary after the new values were written, so
            // a changed subtype takes effect here.
            var associatedSchema =
               GetAssociatedSchema(featureSchema, attributesDictionary, transaction);

            var subtypeFieldCheck = associatedSchema?.SubtypeField;

            // The layer moves only when the subtype field was among the saved values.
            if (subtypeFieldCheck != null && attributes.Keys.Contains(associatedSchema!.SubtypeField.FieldName))
                UpdateSubtypeLayer(associatedSchema, transaction);

            if (associatedSchema != null)
                SetPropertiesFromAttributes(_propertyFields, associatedSchema, attributes, transaction);

            foreach (var layer in Active.AfaDoc.AfaTrackingLayerManager.Layers)
                layer.TagModifiedId(AcadObjectId, false);

            // Only the property-edit flag is cleared here. Attribute edit state is left to the
            // base class.
            _hasPropertyEdits = false;
        }

        /// <summary>
        /// Save any text labels that are visible in the drawing for individual field values based on what is defined by
        /// the Map Preferences.
        /// </summary>
        /// <param name="featureSchema">Schema of the feature class that the features are in.</param>
        /// <param name="transaction">The Transaction.</param>
        public void SaveLabels(IFeatureSchema featureSchema, Transaction transaction)
        {
            if (transaction == null)
                return;
            var attributesDictionary = GetAttributeDictionary(transaction);
            if (attributesDictionary == null)
                return;

            PersistLabels(attributesDictionary, featureSchema, transaction);
        }

        internal IReadOnlyList<ObjectId> GetEntityIds(Transaction transaction)
        {
            return GetEntityIds(AcadObjectId, transaction);
        }


        /// <summary>
        /// Load attribute definitions from an Xrecord into name/value pairs, adding any custom entity properties
        /// linked to attributes.
        /// </summary>
        /// <param name="dbObject">The entity with metadata attributes to load.</param>
        /// <param name="featureSchema">The attribute class for the block/entity (determines which properties to search for).</param>
        /// <param name="trackingLayer">The tracking layer associated with the feature's feature class</param>
        /// <param name="transaction">Active transaction.</param>
        internal void LoadAttributes(DBObject dbObject, IFeatureSchema featureSchema,
            AfaTrackingLayer trackingLayer, Transaction transaction)
        {
            try
            {
                // Start by loading attribute values from the attribute dictionary.
                var attributesDictionary =
                   dbObject.GetAttributeDictionary(AOpenMode.ForRead, transaction);


                // From this point the schema is the subtype's schema, if the stored subtype value
                // matches one.
                featureSchema = GetAssociatedSchema(featureSchema, attributesDictionary, transaction);

                // Get reference to the Xrecord list ( attribute values )
                var attributeXData =
                    attributesDictionary.ToXRecords(transaction);


                if (featureSchema != null)
                {
                    _propertyFields = GetPropertyFields(featureSchema, dbObject, transaction);
                    // Label links stored on the object are added after the other property fields.
                    // A stored label link replaces any other property field of the same name.
                    InitializeLabelPropertyFields(featureSchema, attributeXData, transaction);
                }

                // Load attributes from properties
                if (featureSchema != null && featureSchema.SupportsFeatureEdits)
                    foreach (var kvp in _propertyFields)
                    {
                        var field = featureSchema.Fields.FirstOrDefault(f => f.FieldName.Equals(kvp.Key));
                        if (field == null) continue;
                        // Read-only fields are never filled from properties.
                        if (field.ReadOnly) continue;
                        var convertible = kvp.Value.GetAttributeValue(field, transaction);
                        var labelObjectId = ObjectId.Null;
                        if (kvp.Value is AfaTextLabelPropertyField propertyField)
                            labelObjectId = propertyField.PropertyObjectId;
                        if (convertible != null && SetAttribute(kvp.Value.Name, convertible))
                            SaveAttribute(field.FieldName, Attributes[field.FieldName], field.FieldType, labelObjectId,
                                transaction);
                    }

                // If entries were found linked in the attributes add their values to the
                // Attributes.
                // These are values that are controlled by the attribute values, but cannot exist without the
                // attributes.
                // The resulting value is required by attribute queries, but values from the attribute queries
                // cannot exist without them.
                // Supported Type Codes are used to typecast the value to use with IConvertible.
                var supportedTypeCodes = new List<short>() { 1, 70, 90, 40 };
                // Only string (1), 16-bit integer (70), 32-bit integer (90) and real (40) values
                // are loaded. Other Xrecords are ignored.
                foreach (var kvp in attributeXData)
                {
                    var typedValues = kvp.Value.Data.ToList();
                    if (typedValues.Exists(t => supportedTypeCodes.Contains(t.TypeCode)))
                    {
                        try
                        {
                            var value = typedValues.FirstOrDefault(t => supportedTypeCodes.Contains(t.TypeCode));
                            var field = featureSchema?.Fields.FirstOrDefault(f => Equals(f.FieldName, kvp.Key));
                            var v = value.Value as IConvertible;
                            // Make sure the value received conforms to the expected value type.
                            if (field != null)
                                v = AfcField.ParseValue(field.FieldType, value.Value as IConvertible,
                                    field.FieldLength);

                            // A stored value that conflicts with one already taken from a property
                            // is not applied. It marks the feature as edited so the property value
                            // gets saved.
                            if (Attributes.ContainsKey(kvp.Key) && !Attributes[kvp.Key].Equals(v))
                                _hasPropertyEdits = true;
                            else if (field == null)
                                SetAttribute(kvp.Key, v);
                            else if (!SetAttribute(field, v))
                                SetAttribute(field, field.DefaultValue);
                        }
                        catch (Exception exception)
                        {
                            CommandLineMessageService.WriteExceptionMessage(exception);
                        }
                    }
                }

                // Load the property values that weren't set ( do this after attributes are set from properties, so if
                // both are
                // set the attribute values remain,
                // and edit the edit tracking )
                if (featureSchema != null && _propertyFields.Any())
                    foreach (var kvp in _propertyFields)
                    {
                        if (!Attributes.ContainsKey(kvp.Key)) continue;
                        var convertible = Attributes[kvp.Key];
                        var field = featureSchema.Fields.FirstOrDefault(f => f.FieldName.Equals(kvp.Key));
                        var convertibleProperty = kvp.Value.GetAttributeValue(field, transaction);
                        // Writes only when the values differ, so unchanged entities are not opened
                        // for write.
                        if (!Equals(convertibleProperty, convertible))
                            // Don't edit if the values are equivalent
                            kvp.Value.SetPropertyFromAttribute(convertible, field, transaction);
                    }

                // Read reporting attributes into Attributes, too
                ReadReportingAttributes(dbObject, trackingLayer);
            }
            catch (Exception)
            {
                // Any fields that weren't found will just get the default values set instead
            }
        }
        internal void UpdateSubtypeValue(AfaDocument? afaDoc, IFeatureSchema featureSchema, AfaTrackingLayer trackingLayer, Transaction transaction)
        {
            if (afaDoc == null || featureSchema == null)
                return;
            if (!featureSchema.HasSubtypes)
                return;
            if (featureSchema.SubtypeField is null)
                return;
            var subtypeFieldName = featureSchema.SubtypeField.FieldName;

            // A read-only subtype field cannot follow the layer, so the layer is made to follow
            // the stored subtype instead.
            if (featureSchema.SubtypeField.ReadOnly &&
                       Attributes.ContainsKey(subtypeFieldName))
            {
                var associatedSchema =
                       GetAssociatedSchemaFromValue(featureSchema, Attributes[subtypeFieldName]);

                if (associatedSchema is not null)
                    UpdateSubtypeLayer(associatedSchema, transaction);
            }


            // From here the subtype value is taken from the layer of the first entity. When the
            // layer maps to a different subtype, the attribute is updated to match.
            var subtypeDomainRecord = featureSchema.GetSubtypeDomain(afaDoc, transaction);

            var hasSubtypeValue = this[subtypeDomainRecord.SubtypeFieldName] != null;
            var subtypeValue = hasSubtypeValue ? this[subtypeDomainRecord.SubtypeFieldName] : null;

            // For lines and polygons in a group, only the members whose geometry matches are
            // considered.
            var ids = GetEntityIds(afaDoc, featureSchema.GeometryType, transaction).ToList();

            if (!ids.Any()) return;

            var ent = transaction.GetObjectAs<AEntity>(ids.First());
            if (ent == null)
                return;
            var layerId = ent.LayerId;

            try
            {
                var subtypeValue2 = subtypeDomainRecord.SubtypeLayerRecordsManager.GetSubtypeValue(layerId);

                if (subtypeValue2 == null)
                    return;

                if (featureSchema.SubtypeField.Domain is AfcCodedValueDomain codedValueDomain)
                {
                    var fauxNullValue = codedValueDomain.FauxNull.Handle;
                    // A layer that maps to the faux-null code does not set the subtype on a
                    // feature that has no value.
                    if (!hasSubtypeValue && subtypeValue2.Equals(fauxNullValue))
                        return;
                }

                if (hasSubtypeValue && subtypeValue.Equals(subtypeValue2))
                    return;
                SetAttribute(subtypeDomainRecord.SubtypeFieldName, subtypeValue2);
                // Tags the feature as modified in its own tracking layer so the subtype change is
                // saved.
                trackingLayer?.TagModifiedId(AcadObjectId, false);
            }
            catch (Exception)
            {
                // Must be a broken subtype not defined in the settings. Ignore
            }
        }

        /// <summary>Get the attribute dictionary for the feature.</summary>
        /// <param name="transaction">The transaction.</param>
        /// <returns>XRecord holding the feature's attributes, or Null if the feature has no attributes.</returns>
        private DBDictionary GetAttributeDictionary(Transaction transaction)
        {
            // Read-only features get no dictionary, which blocks every instance write path.
            return !IsReadOnly
                ? GetAttributeDictionary(AcadObjectId, transaction)
                : null;
        }

        private IEnumerable<ObjectId> GetEntityIds(AfaDocument afaDoc, GeometryType geometryType,
                  Transaction transaction)
        {
            // Points and MultiPatch features use the object itself, never the members of a group.
            if (geometryType == GeometryType.Point || geometryType == GeometryType.MultiPatch)
                return new List<ObjectId>() { AcadObjectId };

            var results = GetEntityIds(transaction);
            return results.Count > 1
                ? afaDoc.AcadDocument.Database.FilterByGeometryType(results, geometryType)
                : results;
        }

        internal IFeatureSchema GetAssociatedSchemaFromValue(IFeatureSchema parentSchema, object value)
        {

            if (value == null)
                return parentSchema;
            IFeatureSchema schema;
            try
            {

                // Float subtype codes are compared within float.Epsilon. All other types use
                // Equals against the subtype handle.
                if (parentSchema.SubtypeField.FieldType == FieldType.Float)
                {
                    schema = parentSchema.Subtypes.Values.FirstOrDefault(x =>
                 Math.Abs(Convert.ToSingle(value) - Convert.ToSingle(x.Value)) < float.Epsilon);
                }
                else
                {
                    schema = parentSchema.Subtypes.Values.FirstOrDefault(x =>
                value.Equals(x.Handle));
                }
                // A value with no matching subtype falls back to the parent schema.
                schema = schema ?? parentSchema;

            }
            catch (Exception exception)
            {
                CommandLineMessageService.WriteExceptionDebugMessage(exception);       
                schema = parentSchema;
            }
            return schema;
        }
        /// <summary>
        /// Gets the schema based on the subtype, if a subtype is present.
        /// </summary>
        /// <param name="parentSchema">The parent schema</param>
        /// <param name="attributeDictionary">The attribute dictionary containing the attributes for the feature
        /// class</param>
        /// <param name="transaction">The Transaction.</param>
        /// <returns>The schema for the subtype associated with the block, if a subtype is used.</returns>
        private IFeatureSchema GetAssociatedSchema(IFeatureSchema parentSchema, DBDictionary attributeDictionary,
           Transaction transaction)
        {
            if (parentSchema == null || !parentSchema.HasSubtypes || parentSchema.SubtypeField?.FieldName == null)
                return parentSchema;

            // When no subtype value is stored, the parent schema is used.
            if (!attributeDictionary.Contains(parentSchema.SubtypeField.FieldName))
                return parentSchema;

            var attributeLocation = (ObjectId)attributeDictionary[parentSchema.SubtypeField.FieldName];
            var result = transaction.GetObjectAs<Xrecord>(attributeLocation);
            if (result == null)
                return parentSchema;
            var tvs = result.Data.AsArray();
            // Only the first typed value is examined, since the loop returns on its first pass. An
            // unsupported type code passes null, which yields the parent schema.
            foreach (var tv in tvs)
            {
                object value = null;
                switch (tv.TypeCode)
                {
                    case 1:
                        // String codes are wrapped so they match subtype handles
                        // case-insensitively.
                        value = new InsensitiveComparisonString(tv.Value.ToString());
                        break;
                    case 40:
                    case 70:
                    case 90:
                        value = tv.Value as IConvertible;
                        break;
                }

                return GetAssociatedSchemaFromValue(parentSchema, value);
            }

            return parentSchema;
        }

        private void InitializeLabelPropertyFields(
            IFeatureSchema featureSchema, Dictionary<InsensitiveComparisonString, Xrecord> attributeDictionary,
            Transaction transaction)
        {
            var labeledPropertyFields = GetLabeledPropertyFields(
                attributeDictionary.Keys.Intersect(featureSchema.Fields.Select(n => n.FieldName)).ToDictionary(
                    t => t,
                    t => attributeDictionary[t]));

            if (labeledPropertyFields.ToList().Any())
                labeledPropertyFields.ToList().ForEach(x => _propertyFields[x.Key] = x.Value);

        }

        /// <summary>
        /// Persist the link between a field and label, but do not assert the label's value in the attribute dictionary.
        /// The label corresponds to the attribute, but is not editable by the Map Plus user interface.
        /// </summary>
        /// <param name="attributeDictionary">Dictionary of found attributes for the AutoCAD object.</param>
        /// <param name="fieldName">The field name of the field that is linked to the text object.</param>
        /// <param name="fieldType">The FieldType of the field that is linked to the text object.</param>
        /// <param name="value">The value of the field that is displayed in the label.</param>
        /// <param name="labelId">The AutoCAD object ID of the label.</param>
        /// <param name="transaction">The Transaction.</param>
        private void PersistLabelLink(
            DBDictionary attributeDictionary, string fieldName, ArcGISForCad.Layers.FeatureLayers.FieldType fieldType,
            IConvertible value, ObjectId labelId, Transaction transaction)
        {
            var data = new ResultBuffer().AddTypedValue(new TypedValue(
               FeatureLayerUtils.FieldTypeToDxfCode(fieldType), value));

            // The 341 code is appended only for a non-null label, after the value, so the first
            // typed value is always the field value.
            if (labelId != ObjectId.Null)
                data.Add(new TypedValue(341, labelId));

            var xRecord = new Xrecord { Data = data };
            attributeDictionary.SetAt(fieldName, xRecord, transaction);
        }

        /// <summary>
        /// Persisting labels involves adding the Object ID of each label as an secondary value in the xRecord along
        /// with the attributes.
        /// <para>
        /// Any ObjectId found in the value/ObjectId dictionary corresponds to a label with a matching field name on
        /// the next file open.
        /// </para>
        /// </summary>
        /// <param name="attributeDictionary">Dictionary of found attributes for the AutoCAD object.</param>
        /// <param name="featureSchema">Definition of the attribute class.</param>
        /// <param name="transaction">Active transaction.</param>
        private void PersistLabels(DBDictionary attributeDictionary, IFeatureSchema featureSchema,
            Transaction transaction)
        {
            var labelProperties = _propertyFields.Values.OfType<AfaTextLabelPropertyField>().ToList();
            var objectIdDictionary = attributeDictionary.ToObjectIdDictionary();
            if (featureSchema != null)
                featureSchema = GetFeatureSchema(featureSchema);


            foreach (var labelProperty in labelProperties)
            {
                if (!objectIdDictionary.ContainsKey(labelProperty.Name)) continue;
                var fieldName = labelProperty.Name;
                // The Xrecord is opened for write even if it has been erased.
                var xRecord = transaction.GetObjectAs<Xrecord>(objectIdDictionary[fieldName], AOpenMode.ForWrite, true);

                if (xRecord == null)
                    continue;

                var resultBuffer = new ResultBuffer(
                   xRecord.Data?.AsArray().Where(tv => tv.TypeCode != 341).ToArray());
                resultBuffer.Add(new TypedValue(341, labelProperty.PropertyObjectId));
                xRecord.Data = resultBuffer;
                // The entry is removed and then re-added to store the edited Xrecord under the
                // same name.
                attributeDictionary.Remove(fieldName);
                attributeDictionary.SetAt(fieldName, xRecord);

                if (featureSchema == null)
                    return;
                var field = featureSchema.Fields.FirstOrDefault(x => x.FieldName.Equals(fieldName));
                // The label text is refreshed from the current value (reporting attributes
                // included) through the indexer.
                labelProperty.SetPropertyFromAttribute(this[fieldName], field, transaction);
            }
        }

        /// <summary>Handle reporting attributes.</summary>
        /// <param name="trackingLayer">The AfaTrackingLayer</param>
        /// <param name="dbObject">The entity the attributes are attached to.</param>
        private void ReadReportingAttributes(DBObject dbObject, AfaTrackingLayer trackingLayer)
        {
            _reportingAttributes[EntityHandle] = AcadHandle.ToString();
            _reportingAttributes[EntityType] = (dbObject).GetRXClass().DxfName;
            if (trackingLayer == null) return;
            // A tracked feature with no edits shows a single space as its edit state. Without a
            // tracking layer, no edit state is set at all.
            _reportingAttributes[EditState] = " ";
            if (!trackingLayer.IsTrackedFeature(dbObject.Id))
            {
                _reportingAttributes[EditState] = "New";
                return;
            }

            // A stored value that conflicted with a property during load counts as a modification.
            if (_hasPropertyEdits)
                trackingLayer.TagModifiedId(dbObject.Id, false);

            if (trackingLayer.IsModifiedFeature(dbObject.Id)) _reportingAttributes[EditState] = "Mod";
        }

        /// <summary>Save an attribute and its value in an entity.</summary>
        /// <param name="fieldName">Name of the attribute.</param>
        /// <param name="value">The value.</param>
        /// <param name="fieldType">The dxf code that corresponds to the type of data</param>
        /// <param name="transaction">The transaction.</param>
        private bool SaveAttribute(InsensitiveComparisonString fieldName, IConvertible value, FieldType fieldType, ObjectId labelObjectId,
           Transaction transaction)
        {
            var attributesDictionary = GetAttributeDictionary(transaction);
            if (attributesDictionary == null)
                return false;

            var data = new ResultBuffer().AddTypedValue(new TypedValue(
               FeatureLayerUtils.FieldTypeToDxfCode(fieldType), value));

            if (!labelObjectId.IsNull)
                data.Add(new TypedValue(341, labelObjectId));

            var xRecord = new Xrecord { Data = data };


            // SetAt replaces any existing Xrecord for the name. The call reports whether the
            // record was stored.
            return ObjectId.Null != attributesDictionary.SetAt(fieldName, xRecord, transaction);
        }

        /// <summary>Move an entity to a new layer.</summary>
        /// <param name="objId">ObjectId of the entity.</param>
        /// <param name="layerId">ObjectId of the layer to move the entity to.</param>
        /// <param name="transaction">Active transaction.</param>
        private void UpdateEntityLayer(ObjectId objId, ObjectId layerId, Transaction transaction)
        {
            var entityIds = GetEntityIds(objId, transaction);
            foreach (var entityId in entityIds)
                try
                {
                    // Kept for nested groups, although GetEntityIds already filters them out.
                    if (entityId.ObjectClass.Name == RXObject.GetClass(typeof(Group)).Name)
                    {
                        UpdateEntityLayer(entityId, layerId, transaction);
                        continue;
                    }

                    var ent = transaction.GetObjectAs<AEntity>(entityId);
                    // Returns rather than continuing, so a missing entity, or one already on the
                    // layer, stops the move of the remaining members.
                    if (ent == null) return;
                    if (ent.LayerId == layerId) return;
                    try
                    {
                        ent.UpgradeOpen();
                        ent.LayerId = layerId;
                    }
                    catch (Exception)
                    {
                        // Can't do this.
                        return;
                    }
                }
                catch (Exception exception)
                {
                    CommandLineMessageService.WriteExceptionDebugMessage(exception);
                }
        }

        /// <summary>Change the layer of an entity based on the subtype.</summary>
        /// <param name="transaction">Active transaction.</param>
        internal void UpdateSubtypeLayer(IFeatureSchema featureSchema, Transaction transaction)
        {
            if (featureSchema.SubtypeField == null)
                return;
            var layerNameQuery = AfaFeatureLayerSymbol.GetLayerNameFromQuery(featureSchema);
            if (string.IsNullOrWhiteSpace(layerNameQuery))
                return;
            // The entity is moved only when the subtype's layer already exists. No layer is
            // created here.
            if (!AfaFeatureLayerSymbol.ConfirmLayerExists(AcadObjectId.Database, layerNameQuery,
                    null))
                return;

            var layerObject = AcadObjectId.Database.GetLayer(layerNameQuery, transaction);
            if (layerObject != null)
                UpdateEntityLayer(AcadObjectId, layerObject.ObjectId, transaction);
        }
    }
}
