/*
 * Binds one AutoCAD layer record to a set of tracked web-feature records, each pairing a GIS
 * feature id with a drawing ObjectId, held in a FeatureRecordsManager. Most tracking queries and
 * modification tags are passed on to that manager, and they fall back to empty, false or -1 while
 * no records have been set. Label fields, entity properties and original point symbols are cached
 * per GIS feature id rather than per ObjectId. ReattachLabels and ReattachCachedEntityProperties
 * can then find the cached data again when they are given records whose ObjectIds are different.
 * The cache builders and the append method expect SetAutoTrackedFeatureRecords to have been called
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.DatabaseServices;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;

namespace ArcGISForAutoCAD.FeatureLayer;

internal class AfaTrackingLayer
{
    /// <summary>
    /// Keyed by GIS feature id. BuildOriginalSymbolCache fills it and ClearSymbolCache empties it.
    /// </summary>
    public Dictionary<long, AfaTrackedSymbol> OriginalSymbols { get; } = new();
    /// <summary>
    /// The layer starts with no feature records, so the tracking queries return their defaults
    /// until SetAutoTrackedFeatureRecords runs.
    /// </summary>
    public AfaTrackingLayer(AfaTrackingLayerManager manager, ObjectId acadLayerId, string objectIdFieldName)
    {
        _manager = manager;
        _layerObjectId = acadLayerId;
        ObjectIdFieldName = objectIdFieldName;
    }

    internal ObjectId LayerObjectId => _layerObjectId;
    /// <summary>
    /// This is not readonly because SetCadLayer can point the tracking layer at a different AutoCAD
    /// layer.
    /// </summary>
    private ObjectId _layerObjectId;
    private readonly AfaTrackingLayerManager _manager;
    /// <summary>
    /// Entity property snapshots keyed by GIS feature id, written by CacheEntityProperties and read
    /// by ReattachCachedEntityProperties.
    /// </summary>
    private readonly Dictionary<long, FeatureEntityPropertyRecord> _featureEntityProperties = new();
    /// <summary>
    /// Label field lists keyed by GIS feature id, written by BuildLabelCache and read by
    /// ReattachLabels.
    /// </summary>
    private readonly Dictionary<long, IReadOnlyList<FieldLabelRecord>> _featureLabels = new();

    /// <summary>
    /// Stays null until SetAutoTrackedFeatureRecords creates it, and every null-checking member
    /// treats null as "nothing tracked".
    /// </summary>
    private FeatureRecordsManager? _features;

    public string ObjectIdFieldName { get; }

    public LayerTableRecord GetLayerTableRecord(Transaction transaction)
    {
        return transaction.GetObjectAs<LayerTableRecord>(LayerObjectId, OpenMode.ForRead);
    }

    /// <summary>
    /// Unlocks the layer, drops every tracked feature, renames the layer to a unique name and
    /// retargets the feature layer's symbol and layer filter to it. Returns the new name, or an
    /// empty string when the layer id is not good.
    /// </summary>
    public string DowngradeLayer(Transaction transaction)
    {
        if (!LayerObjectId.IsGood())
        {
            return string.Empty;
        }
        
        var acadLayerTableRecord = transaction.GetObjectAs<LayerTableRecord>(LayerObjectId, OpenMode.ForWrite);
        acadLayerTableRecord.IsLocked = false;

        // A snapshot is taken before the loop so that removals made by RemoveFromTracking cannot
        // change the sequence while it is being enumerated.
        foreach (var featureRecord in GetTrackedFeatureRecords().ToArray())
        {
            RemoveFromTracking(featureRecord.ObjectId, transaction);
        }

        var cadLayerName = acadLayerTableRecord.Name;

        // The prefix check ignores case. For example, "ESRI_Parcels" or "esri_Parcels" becomes
        // "Parcels", and that name is then made unique against the layer table.
        if (acadLayerTableRecord.Name.StartsWith("ESRI_", StringComparison.OrdinalIgnoreCase))
        {
            cadLayerName = acadLayerTableRecord.Name.Substring("ESRI_".Length);
        }

        var acadLayerTable = transaction.GetObjectAs<LayerTable>(_manager.AcadDatabase.LayerTableId, OpenMode.ForRead);
        var orphaneLayerCadName = WebFeatureLayerUtils.GenerateUniqueAutoCadLayerName(cadLayerName, acadLayerTable);
        acadLayerTableRecord.Name = orphaneLayerCadName;

        var featureLayer = _manager.GetFeatureLayer(this);
        // This keeps the feature layer's symbol pointing at the renamed AutoCAD layer.
        featureLayer.Symbol.LayerName = orphaneLayerCadName;

        // Remove feature source attachment to this layer
        var effectiveLayerFilterValue = AfaConditionService.EscapeAutoCadWildCardCharacters(orphaneLayerCadName);
        var layerCondition = featureLayer.FilterExpression.Conditions.OfType<LayerCondition>().FirstOrDefault();
        if (layerCondition != null)
        {
            layerCondition.TargetValue = effectiveLayerFilterValue;
        }

        return orphaneLayerCadName;
    }
    
    public IEnumerable<WebFeatureRecord> GetModifiedFeatureRecords()
    {
        // Each modified ObjectId is paired with its feature id, and -1 is used when the id cannot
        // be resolved.
        return _features?.ModifiedObjectIds.Select(id => new WebFeatureRecord(id, _features?.GetFeatureId(id) ?? -1)) ?? Enumerable.Empty<WebFeatureRecord>();
    }

    public IEnumerable<ObjectId> GetModifiedObjectIds()
    {
        return _features?.ModifiedObjectIds ?? Enumerable.Empty<ObjectId>();
    }

    public bool IsTrackedFeature(ObjectId id)
    {
        return _features != null && _features.ContainsFeatureId(id);
    }

    /// <summary>
    /// -1 is the sentinel for "not tracked", and callers such as the cache builders compare against
    /// it.
    /// </summary>
    public long GetTrackedFeatureId(ObjectId id)
    {
        if (_features == null || !IsTrackedFeature(id))
        {
            return -1;
        }

        return _features.GetFeatureId(id);
    }

    public bool IsModifiedFeature(ObjectId id)
    {
        return _features != null && _features.IsModifiedFeature(id);
    }

    public void PauseTracking()
    {
        _features?.PauseTracking();
    }

    public void RestoreTracking()
    {
        _features?.RestoreTracking();
    }

    public bool IsTrackingSuspended()
    {
        return _features != null && _features.IsTrackingSuspended();
    }

    public IEnumerable<WebFeatureRecord> GetTrackedFeatureRecords()
    {
        return _features?.Records ?? Enumerable.Empty<WebFeatureRecord>();
    }

    /// <summary>
    /// This replaces any previous manager, so earlier records and modification tags are discarded.
    /// </summary>
    public void SetAutoTrackedFeatureRecords(IEnumerable<WebFeatureRecord> records, Transaction transaction)
    {
        _features = new FeatureRecordsManager(records, transaction);
    }

    /// <summary>
    /// Each record maps its GIS feature id to its ObjectId through the manager's indexer, which
    /// needs _features to be set.
    /// </summary>
    public void AppendToAutoTrackedFeatureRecords(IEnumerable<WebFeatureRecord> newFeatureRecords)
    {
        foreach (var record in newFeatureRecords)
        {
            _features[record.GisFeatureId] = record.ObjectId;
        }
    }

    /// <summary>
    /// Returns without changes when there is no transaction, the layer is erased or the record
    /// cannot be opened.
    /// </summary>
    public void SetLayerLock(Transaction transaction, bool isLocked)
    {
        if (transaction == null || LayerObjectId.IsErased)
        {
            return;
        }

        var layerTableRecord = transaction.GetObjectAs<LayerTableRecord>(LayerObjectId, OpenMode.ForWrite);
        if (layerTableRecord == null)
        {
            return;
        }

        layerTableRecord.IsLocked = isLocked;
        // IsHidden is cleared whatever isLocked is, while IsFrozen is cleared only when this is
        // not the current layer.
        layerTableRecord.IsHidden = false; // Always restore to preserve visible stack order
        
        if (!layerTableRecord.IsCurrentLayer())
        {
            layerTableRecord.IsFrozen = false;
        }
    }

    /// <summary>
    /// The ignoreSuspendState flag is passed unchanged to the manager along with the id.
    /// </summary>
    public void TagModifiedId(ObjectId featureObjectId, bool ignoreSuspendState = false)
    {
        _features?.TagAsModified(featureObjectId, ignoreSuspendState);
    }

    public void TagModifiedId(IEnumerable<ObjectId> featureObjectIds)
    {
        _features?.TagAsModified(featureObjectIds);
    }

    public void TagAsUnmodifiedId(ObjectId featureObjectId, bool ignoreSuspendState = false)
    {
        _features?.TagAsUnmodified(featureObjectId, ignoreSuspendState);
    }

    public void ClearLabelCache()
    {
        _featureLabels.Clear();
    }

    public void ClearPropertyCache()
    {
        _featureEntityProperties.Clear();
    }
    
    public void ClearSymbolCache()
    {
        OriginalSymbols.Clear();
    }

    /// <summary>
    /// Stores only label fields whose label object id is good. An untracked feature (-1) or a
    /// feature with no such labels leaves any earlier entry in place.
    /// </summary>
    public void BuildLabelCache(AfaCadFeature feature, Transaction transaction)
    {
        if (feature == null)
        {
            return;
        }

        var recordId = _features.GetFeatureId(feature.AcadObjectId);
        if (recordId == -1)
        {
            return;
        }

        var labelProperties = AfaCadFeature.GetLabeledPropertyFields(feature.AcadObjectId, transaction).Values
            .Where(propField => propField.PropertyObjectId.IsGood())
            .Select(propField => new FieldLabelRecord(propField.Name, propField.PropertyObjectId)).ToList();

        if (!labelProperties.Any())
        {
            return;
        }

        _featureLabels[recordId] = labelProperties;
    }

    /// <summary>
    /// For each record that has cached labels, this rebuilds an AfaCadFeature over the record's
    /// current ObjectId and recreates each label on it.
    /// </summary>
    public void ReattachLabels(IEnumerable<WebFeatureRecord> featureRecords, Transaction transaction)
    {
        if (featureRecords == null)
        {
            return;
        }
        var schema = _manager.GetFeatureLayer(this);
        foreach (var webFeature in featureRecords.Where(r => _featureLabels.ContainsKey(r.GisFeatureId)))
        {
            var feature = new AfaCadFeature(webFeature.ObjectId, _manager.AfaDoc, schema, transaction);
            var featureSchema = feature.GetFeatureSchema(schema);
            foreach (var label in _featureLabels[webFeature.GisFeatureId])
            {
                if (!label.LabelId.IsGood()) continue;
                var fieldName = new InsensitiveComparisonString(label.FieldName);
                // Field names are compared without regard to case. If the schema no longer has the
                // field, a String field with that name is used instead.
                var field = featureSchema.Fields.FirstOrDefault(f => f.FieldName.Equals(fieldName))
                    ?? new AfcFieldDto { FieldName = fieldName, FieldType = FieldType.String };
                // A missing attribute falls back to the field's default value.
                var attributeValue = feature.Attributes.ContainsKey(field.FieldName)
                    ? feature.Attributes[field.FieldName]
                    : field.DefaultValue;
                feature.CreateLabel(field, label.LabelId, attributeValue, layerSupportsEdits: false, transaction);
                // Labels and attributes are saved after each label inside the inner loop, not once
                // per feature.
                feature.SaveLabels(featureSchema, transaction);
                feature.SaveAttributes(featureSchema, transaction);
            }
        }
    }
    
    /// <summary>
    /// A BlockReference records an Insert symbol with its block table record id, and a CogoPoint
    /// records a CogoPoint symbol with ObjectId.Null. Any other entity, or an untracked feature,
    /// leaves the cache unchanged.
    /// </summary>
    public void BuildOriginalSymbolCache(DBObject dbObject, AfaCadFeature feature)
    {
        if (feature == null || dbObject == null)
        {
            return;
        }
        // Cache the entity symbol id
        #region Symbols

        // General block hosted symbols
        if (dbObject is BlockReference blockreference)
        {
            var featureId = _features.GetFeatureId(feature.AcadObjectId);
            if (featureId == -1)
            {
                return;
            }

            OriginalSymbols[featureId] = new AfaTrackedSymbol(AfaPointSymbolTypeEnum.Insert, blockreference.BlockTableRecord);
        }

        // Points
        if (dbObject is Autodesk.Civil.DatabaseServices.CogoPoint)
        {
            var featureId = _features.GetFeatureId(feature.AcadObjectId);
            if (featureId == -1)
            {
                return;
            }
            OriginalSymbols[featureId] = new AfaTrackedSymbol(AfaPointSymbolTypeEnum.CogoPoint, ObjectId.Null);
        }

        #endregion
    }
    
    /// <summary>
    /// Snapshots the entity's properties, at the view scale passed in, under the feature's GIS id.
    /// Untracked features (-1) are skipped.
    /// </summary>
    public void CacheEntityProperties(DBObject dbObject,
        AfaCadFeature feature,
        AfcWebFeatureLayer featureLayer,
        double currentViewScale,
        Transaction transaction)
    {
        if (feature == null || dbObject == null)
        {
            return;
        }
        var featureId = _features.GetFeatureId(feature.AcadObjectId);
        if (featureId == -1)
        {
            return;
        }

        _featureEntityProperties[featureId] = FeatureEntityPropertyRecord.CollectEntityProperties(dbObject, feature, featureLayer, currentViewScale, transaction);
    }
    
    /// <summary>
    /// Opens each matching record's entity for write and applies its cached snapshot. Records
    /// without a cached entry are skipped.
    /// </summary>
    public void ReattachCachedEntityProperties(IEnumerable<WebFeatureRecord> featureRecords, Transaction transaction)
    {
        if (featureRecords == null)
        {
            return;
        }
        foreach (var webFeature in featureRecords.Where(r => _featureEntityProperties.ContainsKey(r.GisFeatureId)))
        {
            var obj = transaction.GetObject(webFeature.ObjectId, OpenMode.ForWrite);
            var featureEntityProperty = _featureEntityProperties[webFeature.GisFeatureId];
            FeatureEntityPropertyRecord.ReattachProperties(obj, featureEntityProperty, transaction);
        }
    }

    /// <summary>
    /// Without notifying ArcGIS, switch this layer to another AutoCAD layer instance.
    /// This can effectively break the layer, so it needs to be replaced later on.
    /// </summary>
    /// <param name="cadLayerObjectId"></param>
    /// <returns></returns>
    internal bool SetCadLayer(ObjectId cadLayerObjectId)
    {
        // Reassigning the current id counts as success without asking the manager. Any other
        // target must be good and not already tracked by the manager.
        if (cadLayerObjectId == _layerObjectId)
        {
            return true;
        }

        if (_manager.CadLayerIsTracked(cadLayerObjectId) || 
            !cadLayerObjectId.IsGood())
        {
            return false;
        }

        _layerObjectId = cadLayerObjectId;
        return true;
    }

    /// <summary>
    /// Returns false for a null id or while no records are set.
    /// </summary>
    internal bool ContainsId(ObjectId sourceId)
    {
        if (_features == null || sourceId.IsNull)
        {
            return false;
        }

        return _features.ContainsFeatureId(sourceId);
    }

    /// <summary>
    /// Moves tracking from sourceId to destinationObjectId inside the manager. The call is ignored
    /// if either id is null or no records are set.
    /// </summary>
    internal void SwitchIds(ObjectId sourceId, ObjectId destinationObjectId, Transaction transaction)
    {
        if (_features == null || sourceId.IsNull || destinationObjectId.IsNull)
        {
            return;
        }

        _features.SwitchIds(sourceId, destinationObjectId, transaction);
    }
    
    /// <summary>
    /// This is a no-op for a null id or while no records are set. DowngradeLayer calls it for every
    /// tracked feature.
    /// </summary>
    internal void RemoveFromTracking(ObjectId objectId, Transaction transaction)
    {
        if (_features == null || objectId.IsNull)
        {
            return;
        }

        _features.RemoveFromTracking(objectId, transaction);
    }
}
