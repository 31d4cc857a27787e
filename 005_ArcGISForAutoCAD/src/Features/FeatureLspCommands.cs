/*
 * Exposes AutoLISP functions that delete, read and write the attribute values of drawing entities
 * linked to feature layers in the active map, and that list the distinct values of one field. Each
 * function takes a ResultBuffer of LISP arguments and checks them in order, returning a buffer
 * built with AddLispErr at the first failed check. On success it returns a buffer of keyed dotted
 * pairs, nested lists, a boolean or plain values. Reads and writes run inside a transaction on the
 * active database, and exceptions raised inside each function's try block come back as LISP errors
 * carrying the exception message. The private helpers read the optional named arguments that
 * esri_attributes_get accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using ArcGISForCad.Layers;
using ArcGISForCad.Resources.Localization;
using FeatureLayerUtils = ArcGISForAutoCAD.FeatureLayer.FeatureLayerUtils;
using FeatureLayers = ArcGISForCad.Layers.FeatureLayers;
using FeatureSelection = ArcGISForAutoCAD.FeatureLayer.FeatureSelectionUtilities;

namespace ArcGISForAutoCAD.Features
{
    /// <summary>
    /// Methods exposed to AutoLISP using the +ESRI namespace as the function prefix.
    /// </summary>
    internal static class FeatureLspCommands
    {
        #region Fields

        /// <summary>
        /// Keys looked up in the dictionary that GetAttributes builds from its arguments. FCNAME is
        /// only consulted when FLNAME is absent, and FIELDNAME narrows the result to one field.
        /// </summary>
        private const string FeatureClassNameParam = "FCNAME";
        private const string FeatureLayerNameParam = "FLNAME";
        private const string FieldNameParam = "FIELDNAME";

        #endregion

        #region AutoCAD Feature Attributes (available)

        /// <summary>
        /// Remove a feature attribute.
        /// </summary>
        /// <para>(esri_attributes_delete ObjectId [FieldName1] [FieldName2] [FieldNameN] ...)</para>
        [LispFunction("esri_attributes_delete")]
        public static object DeleteFeatureAttributes(ResultBuffer rb)
        {
            // Everything, including argument indexing, is inside the try, so an unexpected
            // exception is returned to LISP as an error with its message instead of propagating.
            try
            {
                if (rb is null)
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

                var values = rb.AsArray();
                var tv = values[0];
                // Both the LISP type code and the runtime type of the first argument must be
                // ObjectId; either mismatch gives the same missing-argument error.
                if (tv.TypeCode != (int)LispDataType.ObjectId)
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

                if (!(tv.Value is ObjectId objectId))
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                if (!objectId.IsGood())
                    return new ResultBuffer().AddLispErr(Strings.LispError_InvalidObjectId);

                // Field names are the text arguments after the ObjectId. The filter runs over
                // every argument, but the first is an ObjectId and never passes the text check,
                // and non-text extras are silently dropped.
                var deleteAttributes = new List<string>();
                if (values.Length > 1)
                    deleteAttributes.AddRange(values.Where(tv => tv.TypeCode == (int)LispDataType.Text)
                        .Select(tv => tv.Value.ToString()));

                // The write lock is held for the whole transaction; with the nested usings the
                // transaction is disposed before the lock is released.
                using (Active.Document.LockDocument(DocumentLockMode.Write, null, null, false))
                using (var tr = Active.Database.TransactionManager.StartTransaction())
                {
                    // No document or layer is supplied, so the feature is resolved from the
                    // ObjectId alone.
                    var feature = new AfaCadFeature(objectId, null, null, tr);
                    if (feature.IsReadOnly)
                        return new ResultBuffer().AddLispErr(Strings.Feature_IsReadOnly);

                    // With no field names given, every attribute key is copied into the list
                    // first, so the removal loop never enumerates the collection it modifies. For
                    // example (esri_attributes_delete ent) clears all attributes, while
                    // (esri_attributes_delete ent "OWNER") removes only OWNER.
                    if (!deleteAttributes.Any())
                        deleteAttributes.AddRange(feature.Attributes
                            .Select(a => a.Key.ToString()));
                    foreach (var attributeName in deleteAttributes)
                        feature.RemoveAttribute(attributeName, tr);

                    // Commit is reached only when no exception occurs; the read-only return above
                    // leaves the using without committing.
                    tr.Commit();
                }

                return new ResultBuffer().AddReturnBool(true);
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        } 

        /// <summary>
        /// Get all attributes for a Esri Feature class.
        /// Obsolete since AutoCAD 2019: (esri_featurelayer_getattributes [FeatureClassName])
        /// New since AutoCAD 2019: (esri_featurelayer_getattributes [FeatureLayerName] [SubtypeName] [FieldName])
        /// </summary>
        [LispFunction("esri_featurelayer_getattributes")]
        public static object GetLayerAttributes(ResultBuffer rb)
        {
            try
            {
                if (rb is null)
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

                // A first argument that is not a string becomes null here and is reported as a
                // missing argument.
                var layerName = rb.GetArgAt(0).Value as string;
                if (string.IsNullOrEmpty(layerName))
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

                var layer = Active.Map.GetFeatureLayer((InsensitiveComparisonString)layerName);
                if (layer is null)
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

                // The schema defaults to the whole layer and is replaced by a subtype's sublayer
                // only when a non-empty subtype name is passed as the second argument.
                FeatureLayers.Interface.IFeatureSchema schema = layer;
                if (rb.AsArray().Length > 1)
                {
                    var subLayerName = new InsensitiveComparisonString(rb.GetArgAt(1).Value.ToString());
                    if (!string.IsNullOrEmpty((string)subLayerName))
                    {
                        if (!layer.ContainsSubtype(subLayerName))
                            return new ResultBuffer().AddLispErr(Strings.LispError_SubtypeNotFound);

                        // The subtype is matched with InsensitiveComparisonString. GetUniqueValues
                        // matches the name the same way.
                        var subLayer = ((AfcLayer)layer).SubLayers.FirstOrDefault(sl => subLayerName.Equals((string)sl.Name));
                        // A matching sublayer that does not implement IFeatureSchema is reported
                        // as a missing subtype rather than falling back to the layer.
                        schema = subLayer as FeatureLayers.Interface.IFeatureSchema;
                        if (schema is null)
                            return new ResultBuffer().AddLispErr(Strings.LispError_SubtypeNotFound);
                    }
                }

                // An empty field name means all fields are returned for each feature.
                var fieldName = (InsensitiveComparisonString)string.Empty;
                if (rb.AsArray().Length > 2)
                {
                    // The third argument must name a field of the chosen schema, whether that is
                    // the layer or the subtype.
                    fieldName = (InsensitiveComparisonString)(rb.GetArgAt(2).Value as string);
                    var field = schema.Fields.FirstOrDefault(x => x.FieldName.Equals((string)fieldName));
                    if (field is null)
                        return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
                }

                // Features are built for the chosen schema in the active document, so a subtype
                // schema limits which features are listed.
                var features = FeatureLayerUtils.BuildCadFeatures(schema, Active.AfaDoc);
                var attributeBufferList = new ResultBuffer();
                // When a field is requested, the EntityHandle entry, if present, is kept alongside
                // it so each returned record can still be tied to its entity.
                var EntityHandle = (InsensitiveComparisonString)"EntityHandle";
                foreach (var feature in features)
                {
                    var attributes = feature.GetAttributes(schema);
                    // Features with no attribute dictionary are skipped, so the result can hold
                    // fewer lists than there are features.
                    if (attributes == null) continue;
                    if (!string.IsNullOrWhiteSpace((string)fieldName))
                        attributes = attributes.Where(f => object.Equals(f.Key.FieldName, EntityHandle) ||
                                object.Equals(f.Key.FieldName, fieldName))
                            .ToDictionary(dict => dict.Key, dict => dict.Value);

                    // Each feature becomes one nested list of (FieldName . Value) pairs, appended
                    // to a single buffer so the caller gets a list of lists. With no features, an
                    // empty buffer is returned.
                    attributeBufferList.AddRange(attributes.Aggregate(new ResultBuffer().AddLispListBegin(),
                        (buffer, next) => buffer.AddLispKeyedValue(next.Key.FieldName, next.Value))
                        .AddLispListEnd());
                }

                return attributeBufferList;
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }

        /// <summary>
        /// Get attributes for a feature.
        /// (esri_attributes_get ObjectId)
        /// (esri_attributes_get ObjectId [FeatureClassName|(FieldName . FormattedValue)]...)
        /// </summary>
        /// <returns>List of fieldname - value dotted pairs</returns>
        [LispFunction("esri_attributes_get")]
        public static object GetAttributes(ResultBuffer argument)
        {
            try
            {
                var result = new ResultBuffer();
                if (argument is null)
                    return result.AddLispErr(Strings.LispError_MissingArgumentGeneric);

                // A first argument that is not an ObjectId is reported as a missing feature rather
                // than a missing argument.
                if (!(argument.GetArgAt(0).Value is ObjectId objectId))
                    return result.AddLispErr(Strings.LispError_FeatureNotFound);

                // Only the keyed pairs in the arguments end up in this dictionary; when there are
                // none, all attributes of the entity's group are returned without any layer check.
                var arguments = argument.ToDictionary();
                if (arguments.Count == 0)
                {
                    using (var tr = Active.Database.TransactionManager.StartTransaction())
                    {
                        // The feature is built from the id returned by GetGroupId, not from the
                        // picked entity's own id.
                        var feature = new AfaCadFeature(objectId.GetGroupId(tr), Active.AfaDoc, null, tr);
                        tr.Commit();
                        return feature.Attributes
                            .Aggregate(new ResultBuffer().AddLispListBegin(),
                                (buffer, next) => buffer.AddLispKeyedValue(next.Key, next.Value))
                            .AddLispListEnd();
                    }
                }

                // FLNAME takes precedence over FCNAME. When neither is given, the empty name is
                // looked up and a null layer ends in the not-found error.
                var layerName = GetFeatureLayerName(arguments) ?? GetFeatureClassNameObsolete(arguments) ?? string.Empty;
                var fieldName = GetFieldName(arguments) ?? (InsensitiveComparisonString)string.Empty;

                var featureLayer = Active.Map.GetFeatureLayer((InsensitiveComparisonString)layerName);
                if (featureLayer is null)
                    return result.AddLispErr(Strings.LispError_FeatureLayerNotFound);
                try
                {
                    // Membership is tested with the picked ObjectId against the layer's entity
                    // ids. Any failure of that query is reported as an invalid query rather than
                    // with its own message.
                    if (!FeatureSelection.GetEntityObjectIds(featureLayer, Active.AfaDoc).Contains(objectId))
                        return result.AddLispErr(Strings.LispError_FeatureNotFound);
                }
                catch
                {
                    return result.AddLispErr(Strings.FeatureLayerError_InvalidQuery);
                }

                // The same no-fields error covers both a layer without fields and a requested
                // FIELDNAME that the layer does not define.
                if (featureLayer.FieldCount == 0)
                    return result.AddLispErr(Strings.LispError_NoFieldsFound);
                if (!string.IsNullOrWhiteSpace((string)fieldName) && !featureLayer.Fields.Any(f => object.Equals(f.FieldName, fieldName)))
                    return result.AddLispErr(Strings.LispError_NoFieldsFound);
                using (var tr = Active.Database.TransactionManager.StartTransaction())
                {
                    var feature = FeatureLayerUtils.GetCadFeature(featureLayer, objectId.GetGroupId(tr), Active.AfaDoc, tr);
                    
                    // The transaction is only read from here, so it is committed before the null
                    // check and before the attributes are formatted.
                    tr.Commit();
                    if (feature is null)
                        return result.AddLispErr(Strings.LispError_FeatureNotFound);
                    var attributes = feature.GetAttributes((FeatureLayers.Interface.IFeatureSchema)featureLayer);
                    if (attributes == null)
                        return result.AddLispErr(Strings.LispError_NoFieldsFound);
                    // Unlike esri_featurelayer_getattributes, the filter keeps only the requested
                    // field, with no EntityHandle entry.
                    if (!string.IsNullOrWhiteSpace((string)fieldName))
                        attributes = attributes.Where(f => object.Equals(f.Key.FieldName, fieldName))
                            .ToDictionary(dict => dict.Key, dict => dict.Value);

                    return attributes
                        .Aggregate(result.AddLispListBegin(),
                            (buffer, next) => buffer.AddLispKeyedValue(next.Key.FieldName, next.Value))
                        .AddLispListEnd();
                }
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }
       
        /// <summary>
        /// Set feature attributes
        /// (esri_attributes_set ObjectId FeatureLayerName ((FieldName . Value)...))
        /// Uses a transaction for reading and 
        /// writing data to ensure nothing changes in the DB before the write is processed.
        /// </summary>
        /// <returns>A Lisp error on failure, true on success</returns>
        [LispFunction("esri_attributes_set")]
        public static object SetAttributes(ResultBuffer argument)
        {
            // These checks run before the transaction and outside any try block.
            if (argument is null || argument.AsArray().Length < 3)
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

            if (!(argument.GetArgAt(0).Value is ObjectId objectId))
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            if (!objectId.IsGood())
                return new ResultBuffer().AddLispErr(Strings.LispError_InvalidObjectId);

            // One transaction covers both reading the feature and saving its attributes. The
            // finally block commits it on every path, including early error returns and caught
            // exceptions.
            using (var tr = Active.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    var values = argument.AsArray();
                    // check if featurelayername has been provided
                    if (values[1].TypeCode != (int)LispDataType.Text || !(values[1].Value is string layerName) ||
                        string.IsNullOrEmpty(layerName))
                        return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

                    var layer = Active.Map.GetFeatureLayer((InsensitiveComparisonString)layerName);
                    if (layer is null)
                        return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                    // The third argument is a list of (FieldName . Value) pairs, turned into a
                    // dictionary keyed by field name.
                    var attributeLists = values.GetListAt(2).ToDictionary();
                    var feature = new AfaCadFeature(objectId, Active.AfaDoc, layer, tr);
                    if (feature.IsReadOnly)
                        return new ResultBuffer().AddLispErr(Strings.Feature_IsReadOnly);

                    // Only layer fields whose names appear as keys in the pair list are written;
                    // pairs naming no field of the layer are ignored.
                    var fields = (layerName == string.Empty
                            ? new List<FeatureLayers.Interface.IAfcField>()
                            : layer.Fields.Where(f => attributeLists.ContainsKey((string)f.FieldName)))
                        .ToList();
                    if (!fields.Any())
                        return new ResultBuffer().AddLispErr(Strings.AttributeError_NoMatchingFields);

                    foreach (var field in fields)
                    {
                        // Read-only fields are skipped without error, but they still appear in the
                        // field list passed to SaveAttributes.
                        if (field.ReadOnly)
                            continue;

                        // GUID input is normalised to braced upper-case form before it is set, so
                        // "0a1b…" is stored as "{0A1B…}". An unparsable value stops the loop with
                        // an error.
                        if (field.FieldType == FeatureLayers.FieldType.Guid)
                        {
                            Guid guid;
                            var val = attributeLists[(string)field.FieldName].ToString();
                            if (!Guid.TryParse(val, out guid))
                                return new ResultBuffer().AddLispErr(Strings.LispError_InvalidGuidValue);

                            attributeLists[(string)field.FieldName] = guid.ToString("B").ToUpper();
                        }

                        // A value that does not implement IConvertible becomes null through the as
                        // cast. A false result stops the loop, and fields set earlier in it are
                        // not saved because SaveAttributes is never reached.
                        if (!feature.SetAttribute(field, attributeLists[(string)field.FieldName] as System.IConvertible))
                            return new ResultBuffer().AddLispErr(Strings.AttributeError_InvalidValue);
                    }

                    // Changes are written only here, for the matched field names, after every
                    // field has been set successfully.
                    feature.SaveAttributes(layer, tr, fields.Select(x => x.FieldName).ToList());
                    return new ResultBuffer().AddReturnBool(true);
                }
                catch (System.Exception ex)
                {
                    return new ResultBuffer().AddLispErr(ex.Message);
                }
                finally
                {
                    tr.Commit();
                }
            }
        }
       
        /// <summary>
        /// Get a list of unique values in a given field for all features of a feature layer in the active drawing.
        /// </summary>
        /// <para>(esri_attributes_uniquevalues FeatureLayerName [SubtypeName] FieldName)</para>
        [LispFunction("esri_attributes_uniquevalues")]
        public static object GetUniqueValues(ResultBuffer rb)
        {
            try
            {
                // Three arguments are required; the subtype position may be an empty string or a
                // non-string value to mean no subtype.
                if (rb is null || rb.AsArray().Length < 3)
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

                var layerName = rb.GetArgAt(0).Value as string;
                if (string.IsNullOrEmpty(layerName))
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);

                var layer = Active.Map.GetFeatureLayer((InsensitiveComparisonString)layerName);
                if (layer is null)
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);

                FeatureLayers.Interface.IFeatureSchema featureLayerSchema = layer;

                var subLayerName = rb.GetArgAt(1).Value as string;
                
                if (!string.IsNullOrEmpty(subLayerName))
                {
                    if (!layer.ContainsSubtype((InsensitiveComparisonString)subLayerName))
                        return new ResultBuffer().AddLispErr(Strings.LispError_SubtypeNotFound);

                    // If the subtype exists but its sublayer is not an AfcDocumentSubtypeLayer,
                    // the whole layer's schema is used silently.
                    var subLayer = ((AfcLayer)layer).SubLayers.FirstOrDefault(sl => ((InsensitiveComparisonString)subLayerName).Equals((string)sl.Name)) as FeatureLayers.Subtype.AfcDocumentSubtypeLayer;
                    if (!(subLayer is null))
                        featureLayerSchema = subLayer;
                }

                var fieldName = (InsensitiveComparisonString)(rb.GetArgAt(2).Value as string);
                // The field must exist in the chosen schema, so a field that exists only on the
                // layer fails when a subtype is selected.
                if (!featureLayerSchema.Fields.Any(f => f.FieldName.Equals((string)fieldName)))
                    return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);

                var features = FeatureLayerUtils.BuildCadFeatures(featureLayerSchema, Active.AfaDoc);
                var field = featureLayerSchema.Fields.FirstOrDefault(f => f.FieldName.Equals((string)fieldName));
                // Distinct values are computed over the fully materialised feature list for the
                // chosen schema.
                var uniqueFieldValues = CadFeature.GetUniqueFieldValues(featureLayerSchema, features.ToList(), field);
                // An empty result is returned as nil rather than as an empty list.
                if (!uniqueFieldValues.Any())
                    return new ResultBuffer().AddLispNil();

                // build the return ResultBuffer
                var fieldValueBuffer = new ResultBuffer();
                // Values are appended as a flat sequence, not wrapped in list-begin and list-end
                // markers.
                foreach (var fieldValue in uniqueFieldValues)
                    fieldValueBuffer.AddLispObject(fieldValue);

                return fieldValueBuffer;
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }
        #endregion
        #region Private Methods

        private static string GetFeatureClassNameObsolete(IReadOnlyDictionary<string, object> dictionary) =>
            GetValue(dictionary, FeatureClassNameParam);

        private static string GetFeatureLayerName(IReadOnlyDictionary<string, object> dictionary) =>
            GetValue(dictionary, FeatureLayerNameParam);

        private static InsensitiveComparisonString GetFieldName(IReadOnlyDictionary<string, object> dictionary) =>
            (InsensitiveComparisonString)GetValue(dictionary, FieldNameParam);

        /// <summary>
        /// Returns null when the key is missing or its value is not a string, which lets callers
        /// chain fallbacks with ??.
        /// </summary>
        private static string GetValue(IReadOnlyDictionary<string, object> dictionary, string key) =>
            !dictionary.ContainsKey(key) ? null : dictionary[key] as string;
        
        #endregion
    }
}
