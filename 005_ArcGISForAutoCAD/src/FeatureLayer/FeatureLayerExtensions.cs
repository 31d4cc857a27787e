using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForAutoCAD.FeatureLayer.WebFeatureLayer;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.Resources.Localization;
using FieldType = ArcGISForCad.Layers.FeatureLayers.FieldType;
using GeometryType = ArcGISForCad.Layers.FeatureLayers.GeometryType;

namespace ArcGISForAutoCAD.FeatureLayer
{
   /// <summary>
   /// Stateless apart from the two query defaults; every method works inside the Transaction its
   /// caller passes and does not commit it.
   /// </summary>
   public static class FeatureLayerExtensions
   {
      /// <summary>
      /// Expression-bodied, so each read builds a new match-all-layers condition and callers can
      /// change the result without touching a shared instance.
      /// </summary>
      private static AndCondition DefaultFeatureQuery => new AndCondition(new ConditionBase[] { new LayerCondition("*", Comparison.Equal) });
      /// <summary>
      /// Group-8 (layer name) value "*" that writers store when a filter expression cannot be
      /// turned into a result buffer; it reads back through GetFeatureQuery as a match-all layer
      /// condition.
      /// </summary>
      internal static TypedValue DefaultQueryTypedValue { get; } = new TypedValue((int)DxfCode.LayerName, "*");

      #region Extensions

      /// <summary>
      /// Builds a document layer DTO from one entry of the feature-layer dictionary, or returns
      /// null when the entry is not a DBDictionary. Fields are read first because the subtype
      /// field's type decides how each stored SubtypeValue is converted in GetDocumentSubtypes.
      /// </summary>
      public static DocumentFeatureLayerDto ToDocumentFeatureLayerDto(this DBDictionaryEntry entry, DomainCollection domainManager, Transaction transaction)
      {
         var dictionary = transaction.GetObject(entry.Value, OpenMode.ForRead) as DBDictionary;

         if (dictionary == null) return null;

         // Get Fields
         var dtoFields = GetFields(dictionary, transaction);

         // Get Subtypes field name from Fields
         var subtypeFieldName = new InsensitiveComparisonString(GetSubtypeField(dictionary, transaction));
         // Text is the fallback when the subtype field name matches no stored field, so subtype
         // values are then read as strings.
         var subtypeFieldType = FieldType.Text;

         var subtypeField = dtoFields.FirstOrDefault(x => x.FieldName.Equals(subtypeFieldName));
         if (subtypeField != null)
         {
            subtypeFieldType = subtypeField.FieldType;
         }

         var dto = new DocumentFeatureLayerDto
         {
            Handle = entry.Key,

            DomainCollection = domainManager,
            GeometryType = GetGeometryType(dictionary, transaction),
            FilterExpression = GetFeatureQuery(dictionary, transaction),
            Fields = dtoFields,
            SourceDrawingInfo = GetSourceDrawingInfo(dictionary, transaction),
            SourceTypes = GetSourceTypes(dictionary, transaction),
            Subtypes = GetDocumentSubtypes(dictionary, subtypeFieldType, domainManager, transaction).ToList(),
            SubtypeField = subtypeFieldName,
            AssignedSymbolDescriptor = GetFeatureLayerSymbolName(dictionary, transaction),
            AssignedSymbolType = GetFeatureLayerSymbolType(dictionary, transaction)
         };

         // A symbol descriptor with no stored type is treated as a block insert, so a DTO with a
         // descriptor always gets a symbol type; the same rule is applied to web layers and to
         // both subtype DTO kinds.
         if (!string.IsNullOrWhiteSpace(dto.AssignedSymbolDescriptor) &&
            string.IsNullOrWhiteSpace(dto.AssignedSymbolType))
         {
            dto.AssignedSymbolType = AfaPointSymbolTypeEnum.Insert.DisplayName;
         }

         // The symbol layer is only resolved for layers with subtypes: the stored CadLayerName
         // text is used first, and GetParentLayerName derives one from the filter when it is
         // absent.
         if (dto.Subtypes.Count > 0)
         {
            dto.SymbolLayerName = GetLayerName(dictionary, transaction) ?? GetParentLayerName(dto);
         }

         return dto;
      }

      public static WebFeatureLayerDto ToWebFeatureLayerDto(this DBDictionaryEntry entry, DomainCollection domainManager, Transaction transaction)
      {
         var dictionary = transaction.GetObjectAs<DBDictionary>(entry.Value);

         if (dictionary == null) return null;

         // Get Fields
         var dtoFields = GetFields(dictionary, transaction);

         // Get Subtypes field name from Fields
         var subtypeFieldName = new InsensitiveComparisonString(GetSubtypeField(dictionary, transaction));
         var subtypeFieldType = FieldType.Text;

         var subtypeField = dtoFields.FirstOrDefault(x => x.FieldName.Equals(subtypeFieldName));
         if (subtypeField != null)
         {
            subtypeFieldType = subtypeField.FieldType;
         }

         // The entry needs a readable ConnectionURL: GetConnectionUrl gives an empty string when
         // it is missing, and the Uri constructor throws on an empty or null string. PortalUri
         // stays null for an empty portal URL, which is what the writer stores when there is no
         // portal.
         var dto = new WebFeatureLayerDto
         {
            ServiceUri = new Uri(GetConnectionUrl(dictionary, transaction)),
            Name = entry.Key,
            DomainCollection = domainManager,
            GeometryType = GetGeometryType(dictionary, transaction),
            FilterExpression = GetLayerDefinition(dictionary, transaction),
            Fields = dtoFields,
            Subtypes = GetWebSubtypes(dictionary, subtypeFieldType, domainManager, transaction).ToList(),
            SubtypeField = subtypeFieldName,
            SupportsCustomSublayers = GetSupportsCustomSublayers(dictionary, transaction),
            PortalUri = string.IsNullOrEmpty(GetPortalUrl(dictionary, transaction)) ? null : new Uri(GetPortalUrl(dictionary, transaction)),
            PortalItemId = GetPortalItemId(dictionary, transaction),
            ObjectIdFieldName = GetObjectIdField(dictionary, transaction),
            Capabilities = GetEditCapabilities(dictionary, transaction),
            ServiceCapabilities = GetServiceCapabilities(dictionary, transaction),
            EditTrackingInfo = GetEditTrackingInfo(dictionary, transaction),
            HasZ = GetHasZ(dictionary, transaction),
            HasM = GetHasM(dictionary, transaction),
            HasCurves = GetHasCurves(dictionary, transaction),
            SupportsBranchVersions = GetIsBranchVersioned(dictionary, transaction),

            SourceDrawingInfo = GetSourceDrawingInfo(dictionary, transaction),
            SourceTypes = GetSourceTypes(dictionary, transaction),

            AssignedSymbolDescriptor = GetFeatureLayerSymbolName(dictionary, transaction),
            AssignedSymbolType = GetFeatureLayerSymbolType(dictionary, transaction),
            SymbolLayerName = GetFeatureLayerSymbolLayerName(dictionary, transaction),

            DefinitionExpression = GetDefinitionExpression(dictionary, transaction),
            BranchName = GetBranchName(dictionary, transaction)
         };

         if (!string.IsNullOrWhiteSpace(dto.AssignedSymbolDescriptor) &&
             string.IsNullOrWhiteSpace(dto.AssignedSymbolType))
         {
            dto.AssignedSymbolType = AfaPointSymbolTypeEnum.Insert.DisplayName;
         }

         return dto;
      }

      /// <summary>
      /// Returns the editor's object ids that pass the layer's selection filter for its geometry
      /// type, or an empty list for a null schema.
      /// </summary>
      internal static IReadOnlyList<ObjectId> GetEntityIds(this IFeatureSchema featureLayer, AfaDocument afaDoc)
      {
         if (featureLayer == null) return Array.Empty<ObjectId>();

         // Any failure while building or running the filter is reported once on the command line
         // as an invalid query, and the caller gets an empty list instead of an exception.
         try
         {
            return afaDoc.AcadDocument.Editor.GetIds(featureLayer.ToSelectionFilter(), featureLayer.GeometryType).ToArray();
         }
         catch (Exception)
         {
            Common.DisplayMessageService.CommandLineMessageService.WriteMessage(Strings.FeatureLayerError_InvalidQuery);
            return Array.Empty<ObjectId>();
         }
      }
      /// <summary>
      /// The full layer query always runs, but when a pickfirst selection exists and the prompt
      /// succeeded, only the selected entities that also belong to the layer are returned. Example:
      /// 10 layer entities and 3 selected, 2 of them on the layer, gives 2.
      /// </summary>
      internal static IReadOnlyList<ObjectId> GetEntityIdsFromSelected(this IFeatureSchema featureSchema, AfaDocument afaDoc)
      {
         var entityIds = featureSchema.GetEntityIds(afaDoc);
         var entityIdsFromSelected = Active.Editor.SelectImpliedIds(out var promptStatus).ToList();
         return entityIdsFromSelected.Count > 0 && promptStatus == PromptStatus.OK ? featureSchema.IntersectFeatures(entityIdsFromSelected, afaDoc).ToList() : entityIds;
      }
      /// <summary>
      /// Label candidates are exactly the fields flagged to persist.
      /// </summary>
      internal static IEnumerable<IAfcField> GetFieldsThatSupportLabels(this IFeatureSchema featureLayer)
      {
         return featureLayer.Fields.Where(f => f.ShouldPersist);
      }
      internal static IEnumerable<IAfcField> GetNumericFields(this IFeatureSchema schema)
      {
         return schema.Fields.Where(f => f.FieldType.IsNumeric());
      }
      /// <summary>
      /// Looks for a Double field named "Rotation" and, only when none exists, a Double field named
      /// "Angle"; a null schema or field list gives null.
      /// </summary>
      internal static IAfcField GetRotationFieldDefinition(this IFeatureSchema featureSchema)
      {
         return featureSchema?.Fields?.FirstOrDefault(f => f.FieldName.Equals("Rotation") && f.FieldType == FieldType.Double) ??
                featureSchema?.Fields?.FirstOrDefault(f => f.FieldName.Equals("Angle") && f.FieldType == FieldType.Double);
      }
      /// <summary>
      /// Matches by name and also requires a Text field, so a numeric field with the same name
      /// gives null.
      /// </summary>
      internal static IAfcField GetTextFieldDefinition(this IFeatureSchema featureSchema,
                                                       InsensitiveComparisonString fieldName)
      {
         if (featureSchema == null) return null;

         return featureSchema.Fields?.FirstOrDefault(f => f.FieldName.Equals(fieldName) && f.FieldType == FieldType.Text);
      }
      /// <summary>
      /// Runs only when the layer uses geographic rotation and its rotation field is a Double. It
      /// parses each stored default as a double and replaces it with
      /// FeatureLayerUtils.ToArithmeticRotation of that value, for the layer and then each subtype.
      /// </summary>
      internal static void AdjustRotationFieldDefaultToArithmetic(this AfcWebFeatureLayer featureLayer)
      {
         var rlf = featureLayer.GetRotationFieldDefinition();
         if (rlf == null || featureLayer.UseGeographicRotation == false) return;
         if (rlf.FieldType != FieldType.Double) return;

         var value = AfcField.SafeParseValue(FieldType.Double, rlf.DefaultValue);
         rlf.DefaultValue = FeatureLayerUtils.ToArithmeticRotation((double)value);

         // Subtypes carry their own field lists, so each subtype's rotation default is converted
         // separately from the layer's.
         foreach (var subtype in featureLayer.Subtypes.Values)
         {
            var srlf = subtype.GetRotationFieldDefinition();
            value = AfcField.SafeParseValue(FieldType.Double, srlf.DefaultValue);
            srlf.DefaultValue = FeatureLayerUtils.ToArithmeticRotation((double)value);
         }
      }
      internal static void AdjustRotationFieldDefaultToGeographic(this AfcWebFeatureLayer featureLayer)
      {
         featureLayer.AdjustRotationFieldDefaultToArithmetic();
      }
      /// <summary>
      /// Builds the mapping from subtype values to AutoCAD layer ids used for subtype symbology;
      /// web layers use their own domain builder.
      /// </summary>
      internal static SubtypeDomainRecord GetSubtypeDomain(this IFeatureSchema featureLayer, AfaDocument doc, Transaction transaction)
      {
         if (featureLayer is AfcWebFeatureLayer webLayer)
         {
            return webLayer.GetWebSubtypeDomain(doc, transaction);
         }

         // One record per subtype whose symbol layer name is usable; AddSubtypeDomain skips blank
         // and "*" names and creates missing layers.
         var subtypeDomains = new List<SubtypeLayerRecord>();

         foreach (var subtype in featureLayer.Subtypes)
         {
            AddSubtypeDomain(subtypeDomains, subtype.Key, subtype.Value.Symbol.LayerName, doc, transaction);
         }

         // With no usable subtype layers the record carries just the subtype field name, or an
         // empty string when there is no subtype field.
         if (subtypeDomains.Count <= 0)
         {
            return new SubtypeDomainRecord((string)(featureLayer.SubtypeField?.FieldName ?? (InsensitiveComparisonString)string.Empty), new SubtypeLayerRecordsManager(subtypeDomains));
         }

         // When the subtype field has a coded-value domain, its FauxNull entry is mapped to the
         // parent layer's symbol layer, so features with no subtype value still land on a layer.
         var codedValueDomain =
            featureLayer.Fields.FirstOrDefault(x => x.FieldName.Equals((string)featureLayer.SubtypeField?.FieldName))
               ?.Domain as AfcCodedValueDomain;

         if (codedValueDomain != null)
         {
            AddSubtypeDomain(subtypeDomains, codedValueDomain.FauxNull.Handle, featureLayer.Symbol.LayerName, doc, transaction);
         }

         return new SubtypeDomainRecord((string)(featureLayer.SubtypeField?.FieldName ?? (InsensitiveComparisonString)string.Empty), new SubtypeLayerRecordsManager(subtypeDomains));
      }
      /// <summary>
      /// Writes or replaces the layer's dictionary under its handle. Field sort orders are
      /// renumbered 0, 1, 2 in list order so GetFields can restore the order, and the layer name is
      /// stored as text, unlike web layers, which store an ObjectId.
      /// </summary>
      internal static void WriteToDbDictionary(this AfcDocumentFeatureLayer featureLayer, AfaDocument afaDoc, DBDictionary parent, Transaction transaction)
      {
         var dictionary = parent.CreateDBDictionary(featureLayer.Handle, transaction, true);
         dictionary.SetAt("FeatureType", new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayer.GeometryType.ToString())) }, transaction);
         // A filter that throws while serializing, or yields no buffer, is stored as the match-all
         // "*" layer query so the layer can still be read.
         try
         {
            var query = featureLayer.FilterExpression.ToResultBuffer() ??
                        new ResultBuffer(DefaultQueryTypedValue);

            var defQuery = new Xrecord { Data = new ResultBuffer(query.AsArray()) };
            dictionary.SetAt("FeatureQuery", defQuery, transaction);
         }
         catch (Exception)
         {
            var defQuery = new Xrecord { Data = new ResultBuffer(DefaultQueryTypedValue) };
            dictionary.SetAt("FeatureQuery", defQuery, transaction);
         }

         var defaultSymbolName = new Xrecord { Data = new ResultBuffer().AddDxfString(featureLayer.Symbol.SymbolDescriptor) };
         dictionary.SetAt("DefaultSymbolName", defaultSymbolName, transaction);

         var defaultSymbolTypeName = new Xrecord { Data = new ResultBuffer().AddDxfString(featureLayer.Symbol.SymbolType) };
         dictionary.SetAt("DefaultSymbolTypeName", defaultSymbolTypeName, transaction);

         var fieldsDictionary = dictionary.CreateDBDictionary("ESRI_ATTRIBUTES", transaction, true);
         // SortOrder is set on the live field objects, so the in-memory fields keep the same
         // numbers that were stored.
         int i = 0;
         foreach (var field in featureLayer.Fields)
         {
            field.SortOrder = i++;
            field.WriteToDbDictionary(fieldsDictionary, transaction);
         }

         // A blank layer name writes no CadLayerName, and GetLayerName then returns null on
         // reading.
         var layerName = featureLayer.Symbol.LayerName;
         if (!string.IsNullOrWhiteSpace(layerName))
         {
            var cadNameParam = new Xrecord { Data = new ResultBuffer().AddDxfString(layerName) };
            dictionary.SetAt("CadLayerName", cadNameParam, transaction);
         }

         var sourceDrawingInfo = featureLayer.SourceDrawingInfo?.ToString();
         if (sourceDrawingInfo != null)
         {
            var sourceDrawingInfoParam = new Xrecord { Data = new ResultBuffer().AddDxfString(sourceDrawingInfo) };
            dictionary.SetAt("SourceDrawingInfo", sourceDrawingInfoParam, transaction);
         }

         // Without a subtype field nothing further is written, so SourceTypes is only stored for
         // layers that have a subtype field.
         if (featureLayer.SubtypeField == null) return;
         var subtypeFieldParam = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayer.SubtypeField.FieldName)) };
         dictionary.SetAt("SubtypeField", subtypeFieldParam, transaction);

         var subtypeDictionary = dictionary.CreateDBDictionary("ESRI_Subtypes", transaction, true);

         foreach (var subtype in featureLayer.Subtypes.Values)
         {
            subtype.WriteToDbDictionary(afaDoc, subtypeDictionary, transaction);
         }

         // SourceTypes is written only after all subtypes, and only when the layer supplies a
         // string.
         var sourceTypes = featureLayer.SourceTypesString;
         if (sourceTypes == null) return;

         var sourceTypesParam = new Xrecord { Data = new ResultBuffer().AddDxfString(sourceTypes) };
         dictionary.SetAt("SourceTypes", sourceTypesParam, transaction);
      }
      /// <summary>
      /// Writes a web layer under its name, including service connection values, flags, capability
      /// integers, edit-tracking values and the tracked-feature ID lists. Any exception is logged
      /// as a debug message and rethrown, so the caller's transaction sees the failure.
      /// </summary>
      internal static void WriteToDbDictionary(this AfcWebFeatureLayer featureLayer, AfaDocument afaDoc, DBDictionary parent, Transaction transaction)
      {
         try
         {
            var dictionary = parent.CreateDBDictionary(featureLayer.Name, transaction);
            dictionary.SetAt("FeatureType", new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayer.GeometryType.ToString())) }, transaction);
            dictionary.SetAt("ServiceFullName", new Xrecord() { Data = new ResultBuffer().AddDxfString(featureLayer.Name) }, transaction);
            dictionary.SetAt("ConnectionURL", new Xrecord { Data = new ResultBuffer().AddDxfString(featureLayer.ServiceUri.ToString()) }, transaction);
            dictionary.SetAt("PortalURL", new Xrecord { Data = new ResultBuffer().AddDxfString(featureLayer.PortalUri?.ToString() ?? string.Empty) }, transaction);
            dictionary.SetAt("PortalItemId", new Xrecord { Data = new ResultBuffer().AddDxfString(featureLayer.PortalItemId ?? string.Empty) }, transaction);
            dictionary.SetAt("HasZ", new Xrecord { Data = new ResultBuffer().AddDxfBool(featureLayer.HasZ) }, transaction);
            dictionary.SetAt("HasM", new Xrecord { Data = new ResultBuffer().AddDxfBool(featureLayer.HasM) }, transaction);
            dictionary.SetAt("HasCurves", new Xrecord { Data = new ResultBuffer().AddDxfBool(featureLayer.HasCurves) }, transaction);
            dictionary.SetAt("SupportsBranchVersions", new Xrecord { Data = new ResultBuffer().AddDxfBool(featureLayer.SupportsBranchVersions) }, transaction);
            var defaultSymbolName = new Xrecord { Data = new ResultBuffer().AddDxfString(featureLayer.Symbol.SymbolDescriptor) };
            dictionary.SetAt("DefaultSymbolName", defaultSymbolName, transaction);
            var defaultSymbolTypeName = new Xrecord { Data = new ResultBuffer().AddDxfString(featureLayer.Symbol.SymbolType) };
            dictionary.SetAt("DefaultSymbolTypeName", defaultSymbolTypeName, transaction);

            var fieldsDictionary = dictionary.CreateDBDictionary("ESRI_ATTRIBUTES", transaction);
            int i = 0;
            // Same 0-based renumbering as the document writer, read back by GetFields' OrderBy.
            foreach (var field in featureLayer.Fields)
            {
               field.SortOrder = i++;
               field.WriteToDbDictionary(fieldsDictionary, transaction);
            }

            // When present, GetObjectIdField returns this stored name directly instead of scanning
            // the attribute records.
            dictionary.SetAt("OID", new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayer.OID)) }, transaction);

            var sourceDrawingInfo = featureLayer.SourceDrawingInfo?.ToString();
            if (sourceDrawingInfo != null)
            {
               var sourceDrawingInfoParam = new Xrecord { Data = new ResultBuffer().AddDxfString(sourceDrawingInfo) };
               dictionary.SetAt("SourceDrawingInfo", sourceDrawingInfoParam, transaction);
            }

            // Subtype values and SourceTypes are written only when a subtype field is set.
            if (featureLayer.SubtypeField != null)
            {
               dictionary.SetAt("SubtypeField", new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayer.SubtypeField.FieldName)) }, transaction);
               var subtypeDictionary = dictionary.CreateDBDictionary("ESRI_Subtypes", transaction);

               foreach (var subtype in featureLayer.Subtypes.Values)
               {
                  subtype.WriteToDbDictionary(afaDoc, subtypeDictionary, transaction);
               }

               var sourceTypes = featureLayer.SourceTypesString;

               if (sourceTypes != null)
               {
                  var sourceTypesParam = new Xrecord { Data = new ResultBuffer().AddDxfString(sourceTypes) };
                  dictionary.SetAt("SourceTypes", sourceTypesParam, transaction);
               }
            }

            // Stored as a DXF boolean, which GetSupportsCustomSublayers reads back as the string
            // "1" for true.
            dictionary.SetAt("SUPPORTS_CUSTOM_SUBLAYERS", new Xrecord { Data = new ResultBuffer().AddDxfBool(featureLayer.SupportsCustomSublayers) }, transaction);

            // Tracked records split by ObjectId: a record still linked to a drawing entity is
            // modified, and one with ObjectId.Null is a deleted GIS feature.
            var trackingLayer = afaDoc.AfaTrackingLayerManager.GetTrackingLayer(featureLayer);
            var trackedFeatures = trackingLayer.GetTrackedFeatureRecords().ToArray();

            // OriginalIDs holds alternating pairs: the entity's ObjectId, then its GIS feature id
            // as an int. Example: two records give four typed values.
            var modified = trackedFeatures.Where(tf => tf.ObjectId != ObjectId.Null);
            var modifiedParam = new ResultBuffer();
            foreach (var f in modified)
            {
               modifiedParam.AddDxfObjectId(f.ObjectId);
               modifiedParam.AddDxfInt((int)f.GisFeatureId);
            }
            dictionary.SetAt("OriginalIDs", new Xrecord { Data = modifiedParam }, transaction);

            // DeletedOriginalIDs holds only GIS ids, since deleted features have no entity left.
            var deleted = trackedFeatures.Where(tf => tf.ObjectId == ObjectId.Null);
            var deletedParam = new ResultBuffer();
            foreach (var f in deleted)
            {
               deletedParam.AddDxfInt((int)f.GisFeatureId);
            }
            dictionary.SetAt("DeletedOriginalIDs", new Xrecord { Data = deletedParam }, transaction);

            // ModifiedIDs lists just the ObjectIds of features changed in CAD.
            var modifiedCad = trackingLayer.GetModifiedFeatureRecords();
            var modifiedCadParam = new ResultBuffer();
            foreach (var f in modifiedCad)
            {
               modifiedCadParam.AddDxfObjectId(f.ObjectId);
            }
            dictionary.SetAt("ModifiedIDs", new Xrecord { Data = modifiedCadParam }, transaction);

            // Web layers store CadLayerName as an ObjectId; GetLayerRecord reads this group-330
            // value, while GetLayerName reads only text values.
            var layerId = trackingLayer.LayerObjectId;
            dictionary.SetAt("CadLayerName", new Xrecord { Data = new ResultBuffer().AddDxfObjectId(layerId) }, transaction);

            var editCapabilities = featureLayer.UserDefinedEditCapabilities;
            dictionary.SetAt("Capabilities", new Xrecord { Data = new ResultBuffer().AddDxfInt((int)editCapabilities) }, transaction);

            var serviceCapabilities = featureLayer.ServiceCapabilities;
            dictionary.SetAt("ServiceCapabilities", new Xrecord { Data = new ResultBuffer().AddDxfInt((int)serviceCapabilities) }, transaction);

            // LastEditTime is written as its string form, and GetEditTrackingInfo parses it back
            // with long.TryParse, falling back to -1.
            var editTrackingInfo = featureLayer.EditTrackingInfo;
            dictionary.SetAt("EditFieldsInfo", new Xrecord { Data = new ResultBuffer().AddDxfInt((int)editTrackingInfo.EditTrackingCapability) }, transaction);
            dictionary.SetAt("LastEditFieldName", new Xrecord { Data = new ResultBuffer().AddDxfString(editTrackingInfo.EditTimeFieldName) }, transaction);
            dictionary.SetAt("LastEditTime", new Xrecord { Data = new ResultBuffer().AddDxfString(editTrackingInfo.LastEditTime.ToString()) }, transaction);

            // The definition expression and branch name are stored as plain text, which
            // GetDefinitionExpression and GetBranchName read through the first group-1 value.
            defaultSymbolTypeName = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayer.DefinitionExpression)) };
            dictionary.SetAt("DEFINITIONEXPRESSION", defaultSymbolTypeName, transaction);

            defaultSymbolTypeName = new Xrecord { Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayer.BranchName)) };
            dictionary.SetAt("BRANCH", defaultSymbolTypeName, transaction);
            dictionary.SetAt("QueryOnly", new Xrecord { Data = new ResultBuffer().AddDxfBool(featureLayer.UserDefinedEditCapabilities == EditCapabilities.None) }, transaction);
            dictionary.SetAt("QueryOnly", new Xrecord { Data = new ResultBuffer().AddDxfBool(featureLayer.ServiceCapabilities == EditCapabilities.None) }, transaction);
         }
         catch (Exception ex)
         {
            // Logged for debugging only; rethrowing keeps the original exception and stack for the
            // caller.
            Common.DisplayMessageService.CommandLineMessageService.WriteExceptionDebugMessage(ex);
            throw;
         }
      }
      /// <summary>
      /// Adds a record mapping a subtype key to the id of the named AutoCAD layer, creating that
      /// layer when the drawing lacks it. Blank names and the "*" wildcard add nothing.
      /// </summary>
      private static void AddSubtypeDomain(ICollection<SubtypeLayerRecord> subtypeDomains, IConvertible key,
                                           string symbolLayerName, AfaDocument doc, Transaction transaction)
      {
         if (string.IsNullOrWhiteSpace(symbolLayerName)) return;
         if (symbolLayerName == "*") return;

         // The layer is looked up again after creation because CreateAutoCadLayer's return value
         // is not used; if it is still missing, no record is added.
         var layer = doc.AcadDocument.Database.GetLayer((InsensitiveComparisonString)symbolLayerName, transaction);
         if (layer == null)
         {
            doc.AcadDocument.Database.CreateAutoCadLayer(symbolLayerName);
            layer = doc.AcadDocument.Database.GetLayer((InsensitiveComparisonString)symbolLayerName, transaction);
         }
         if (layer != null)
            subtypeDomains.Add(new SubtypeLayerRecord(key, layer.ObjectId));
      }
      /// <summary>
      /// Fallback used by GetEditCapabilities when no Capabilities record exists. A missing or
      /// unreadable ESRI_ReadOnly entry means full Insert, Update and Query.
      /// </summary>
      private static EditCapabilities Get370EditCapabilities(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("ESRI_ReadOnly")) return EditCapabilities.Insert | EditCapabilities.Update | EditCapabilities.Query;

         var readOnlyParam = transaction.GetObjectAs<Xrecord>(dictionary["ESRI_ReadOnly"]);
         if (readOnlyParam == null) return EditCapabilities.Insert | EditCapabilities.Update | EditCapabilities.Query;

         var data = readOnlyParam.Data.AsArray();
         foreach (var tv in data)
         {
            // Any group-290 boolean in the "ESRI_ReadOnly" record that is non-zero makes the layer
            // None. Only when every such value is zero, or none is present, does the layer get
            // full Insert, Update and Query.
            if (tv.TypeCode == 290 && Convert.ToInt16(tv.Value) != 0) return EditCapabilities.None;
         }

         return EditCapabilities.Insert | EditCapabilities.Update | EditCapabilities.Query;
      }
      /// <summary>
      /// Fallback for GetServiceCapabilities that reads the QueryOnly boolean record; a missing or
      /// unreadable record gives full Insert, Update and Query.
      /// </summary>
      private static EditCapabilities Get370ServiceQueryOnly(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("QueryOnly")) return EditCapabilities.Insert | EditCapabilities.Update | EditCapabilities.Query;

         var drawingParam = transaction.GetObjectAs<Xrecord>(dictionary["QueryOnly"]);
         if (drawingParam == null) return EditCapabilities.Insert | EditCapabilities.Update | EditCapabilities.Query;

         // Only DXF boolean entries count here. One non-zero flag among them makes the service
         // None, as WriteToDbDictionary writes the flag for a service without capabilities.
         if (drawingParam.Data.AsArray().Where(tv => tv.TypeCode == (int)DxfCode.Bool)
                         .Any(tv => Convert.ToInt16(tv.Value) != 0))
            return EditCapabilities.None;

         return EditCapabilities.Insert | EditCapabilities.Update | EditCapabilities.Query;
      }
      /// <summary>
      /// Rebuilds a REST feature-service layer URL from the stored connection URL, service name and
      /// optional layer id. URLs that already contain "/rest/services" are returned unchanged.
      /// </summary>
      private static string GetConnectionUrl(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("ConnectionURL")) return string.Empty;
         var urlObj = transaction.GetObjectAs<Xrecord>(dictionary["ConnectionURL"]);
         var url = urlObj?.Data is { } connectionUrlResultBuffer ? connectionUrlResultBuffer.GetArgAt(0).Value.ToString() : null;

         var fullNameObj = transaction.GetObjectAs<Xrecord>(dictionary["ServiceFullName"]);
         var fullName = fullNameObj?.Data is { } serviceFullNameResultBuffer ? serviceFullNameResultBuffer.GetArgAt(0).Value.ToString() : null;

         if (url == null)
            return null;

         // Example: "server/arcgis/services/" with full name "Parcels" and layer id 0 becomes
         // "server/arcgis/rest/services/Parcels/FeatureServer/0".
         if (url.Contains("/rest/services")) return url;

         // Replace rewrites every "/services" in the string, not only the first.
         var sb = new StringBuilder(url);
         sb.Replace("/services", "/rest/services");
         // The name segment is appended only when the URL does not already contain the full name,
         // so the service name is not doubled.
         if (fullName != null && !url.Contains(fullName))
         {
            sb.Append($"{fullName}/FeatureServer/");
         }

         // Without a ServiceLayerId the result ends at "FeatureServer/" or at whatever the
         // rewritten URL was.
         if (!dictionary.Contains("ServiceLayerId")) return sb.ToString();

         var serviceLayerObj = transaction.GetObjectAs<Xrecord>(dictionary["ServiceLayerId"]);
         var serviceLayer = serviceLayerObj?.Data is { } serviceLayerResultBuffer ? serviceLayerResultBuffer.GetArgAt(0).Value : null;

         if (serviceLayer != null)
         {
            sb.Append(serviceLayer);
         }

         return sb.ToString();
      }
      /// <summary>
      /// Reads every entry of ESRI_Subtypes as a document subtype DTO, using the parent's subtype
      /// field type to convert values; an entry that is not a dictionary adds a null.
      /// </summary>
      private static IEnumerable<AfcDocumentSubtypeLayerDto> GetDocumentSubtypes(this DBDictionary dictionary, FieldType fieldType, DomainCollection domainManager, Transaction transaction)
      {
         if (!dictionary.Contains("ESRI_Subtypes")) return Enumerable.Empty<AfcDocumentSubtypeLayerDto>();

         var ret = new List<AfcDocumentSubtypeLayerDto>();
         var subtypeDictionary = (DBDictionary)transaction.GetObject(dictionary["ESRI_Subtypes"], OpenMode.ForRead);
         foreach (var entry in subtypeDictionary)
         {
            ret.Add(entry.ToDocumentSubtypeDto(fieldType, domainManager, transaction));
         }

         return ret;
      }
      /// <summary>
      /// Reads the user edit capabilities that the web writer stores as an int in the first value
      /// of the Capabilities record.
      /// </summary>
      internal static EditCapabilities GetEditCapabilities(this DBDictionary dictionary, Transaction transaction)
      {
         // Special Condition for 3.7
         if (!dictionary.Contains("Capabilities")) return dictionary.Get370EditCapabilities(transaction);

         var capabilitiesParam = transaction.GetObjectAs<Xrecord>(dictionary["Capabilities"]);
         if (capabilitiesParam == null) return dictionary.Get370EditCapabilities(transaction);

         // The first typed value is cast directly to the enum, so the record must hold an integer
         // value first.
         var data = capabilitiesParam.Data.AsArray();
         return (EditCapabilities)data[0].Value;
      }
      /// <summary>
      /// Rebuilds edit-tracking info. A missing record means NoneSupported, an unreadable record
      /// gives the enum default, and any capability other than AllFieldsSupported comes back with
      /// no field name.
      /// </summary>
      private static EditTimeInfo GetEditTrackingInfo(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("EditFieldsInfo")) return new EditTimeInfo(EditTrackingCapabilities.NoneSupported, null);

         var editFieldsInfo = transaction.GetObjectAs<Xrecord>(dictionary["EditFieldsInfo"]);
         if (editFieldsInfo == null) return new EditTimeInfo(default(EditTrackingCapabilities), null);

         var capability = (EditTrackingCapabilities)editFieldsInfo.Data.AsArray()[0].Value;
         if (capability != EditTrackingCapabilities.AllFieldsSupported) return new EditTimeInfo(capability, null);

         // AllFieldsSupported needs both the field name and the time records; if either is
         // missing, tracking is downgraded to NoneSupported.
         if (!dictionary.Contains("LastEditFieldName") || !dictionary.Contains("LastEditTime")) return new EditTimeInfo(EditTrackingCapabilities.NoneSupported, null);
         var fieldNameObj = transaction.GetObjectAs<Xrecord>(dictionary["LastEditFieldName"]);
         var timeObj = transaction.GetObjectAs<Xrecord>(dictionary["LastEditTime"]);

         // A missing name record gives an empty field name; a missing or unparseable time gives
         // -1.
         return new EditTimeInfo(capability, fieldNameObj != null ? (string)fieldNameObj.Data.AsArray()[0].Value : string.Empty,
                                 timeObj != null && long.TryParse((string)timeObj.Data.AsArray()[0].Value, out var val) ? val : -1L);
      }
      /// <summary>
      /// Web symbol layer: the layer record that the stored ObjectId points to wins; otherwise the
      /// text name is used, with "*" treated as no layer.
      /// </summary>
      private static string GetFeatureLayerSymbolLayerName(this DBDictionary dictionary, Transaction transaction)
      {
         var layerRecord = dictionary.GetLayerRecord(transaction);
         if (layerRecord != null) return layerRecord.GetVisibleLayerName();

         var layerName = dictionary.GetLayerName(transaction);
         return layerName != "*" ? layerName : null;
      }
      /// <summary>
      /// Prefers DefaultSymbolName and falls back to BlockName; no entry or an unreadable record
      /// gives null, and a record without data gives an empty string.
      /// </summary>
      internal static string GetFeatureLayerSymbolName(this DBDictionary dictionary, Transaction transaction)
      {
         var defSymbNameItem = dictionary.Contains("DefaultSymbolName") ? "DefaultSymbolName" :
                               dictionary.Contains("BlockName") ? "BlockName" : null;

         if (defSymbNameItem == null) return null;
         var symbolRecord = transaction.GetObjectAs<Xrecord>(dictionary[defSymbNameItem]);
         if (symbolRecord == null) return null;
         var symbolValue = symbolRecord.Data?.GetArgAt(0).Value.ToString() ?? "";
         return symbolValue;
      }
      /// <summary>
      /// Null only when the entry is missing; an unreadable or empty record gives an empty string,
      /// which the DTO builders then replace with the insert type when a descriptor exists.
      /// </summary>
      internal static string GetFeatureLayerSymbolType(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("DefaultSymbolTypeName")) return null;
         var defSymbNameItem = "DefaultSymbolTypeName";
         var symbolValue = transaction.GetObjectAs<Xrecord>(dictionary[defSymbNameItem])?.Data?.GetArgAt(0).Value.ToString() ?? "";
         return symbolValue;
      }
      /// <summary>
      /// Turns the stored FeatureQuery buffer back into an AND condition. Any missing data, empty
      /// result or exception gives a new match-all "*" layer condition.
      /// </summary>
      private static AndCondition GetFeatureQuery(this DBDictionary dictionary, Transaction transaction)
      {
         try
         {
            if (!dictionary.Contains("FeatureQuery"))
               return DefaultFeatureQuery;

            var queryXRecord = (Xrecord)transaction.GetObject(dictionary["FeatureQuery"], OpenMode.ForRead);
            if (queryXRecord.Data == null) return DefaultFeatureQuery;

            var andCondition = new AndCondition();
            // Group-8 values are layer names; although all are collected, only the first becomes a
            // condition.
            var layerCondition = new AndCondition(queryXRecord.Data.Where(x => x.TypeCode == 8)
                                                              .Select(x => new LayerCondition(x.Value.ToString(), Comparison.Equal))
                                                              .ToList());

            if (layerCondition.Conditions.Count > 0)
            {
               andCondition.AddCondition(layerCondition.Conditions[0]);
            }

            // Every other typed value becomes an equality condition whose field is its DXF type
            // code as text. Example: group 62 with value 1 gives the condition "62" equal to "1".
            foreach (var fieldCondition in queryXRecord.Data.Where(x => x.TypeCode != 8)
                                                .Select(x => new Condition(x.TypeCode.ToString(), x.Value.ToString(),
                                                                                     Comparison.Equal))
                                                .ToList())
            {
               andCondition.AddCondition(fieldCondition);
            }

            return andCondition.Conditions.Count == 0 ? DefaultFeatureQuery : andCondition;
         }
         catch (Exception)
         {
            return DefaultFeatureQuery;
         }
      }
      /// <summary>
      /// Reads ESRI_ATTRIBUTES into field DTOs ordered by their stored SortOrder; a missing
      /// dictionary gives an empty list, not null.
      /// </summary>
      private static List<AfcFieldDto> GetFields(this DBDictionary dictionary, Transaction transaction)
      {
         var ret = new List<AfcFieldDto>();
         if (!dictionary.Contains("ESRI_ATTRIBUTES")) return ret;

         var fields = (DBDictionary)transaction.GetObject(dictionary["ESRI_ATTRIBUTES"], OpenMode.ForRead);
         foreach (var entry in fields)
         {
            ret.Add(entry.ToFieldDto(transaction));
         }

         // Dictionary entries come back in key order, so sorting restores the order the writers
         // numbered.
         return ret.OrderBy(o => o.SortOrder).ToList();
      }
      /// <summary>
      /// A missing FeatureType defaults to Point; otherwise the stored text goes through the string
      /// GetGeometryType extension.
      /// </summary>
      internal static GeometryType GetGeometryType(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("FeatureType")) return GeometryType.Point;

         var xrec = (Xrecord)transaction.GetObject(dictionary["FeatureType"], OpenMode.ForRead);
         return xrec.Data.GetArgAt(0).Value.ToString().GetGeometryType();
      }
      /// <summary>
      /// Booleans written with AddDxfBool are compared against the string "1" for true; a missing
      /// entry or empty data reads as false. GetHasZ, GetHasM and GetIsBranchVersioned follow the
      /// same rule.
      /// </summary>
      private static bool GetHasCurves(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("HasCurves")) return false;
         var val = transaction.GetObjectAs<Xrecord>(dictionary["HasCurves"]).Data?.GetArgAt(0).Value.ToString();
         return val == "1";
      }
      private static bool GetHasZ(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("HasZ")) return false;
         var val = transaction.GetObjectAs<Xrecord>(dictionary["HasZ"]).Data?.GetArgAt(0).Value.ToString();
         return val == "1";
      }
      private static bool GetHasM(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("HasM")) return false;
         var val = transaction.GetObjectAs<Xrecord>(dictionary["HasM"]).Data?.GetArgAt(0).Value.ToString();
         return val == "1";
      }
      private static bool GetIsBranchVersioned(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("SupportsBranchVersions")) return false;
         var val = transaction.GetObjectAs<Xrecord>(dictionary["SupportsBranchVersions"]).Data?.GetArgAt(0).Value.ToString();
         return val == "1";
      }
      /// <summary>
      /// Builds a web layer's filter as a single layer-name condition: the linked layer record's
      /// visible name when the layer table still has that name, otherwise "0".
      /// </summary>
      private static AndCondition GetLayerDefinition(this DBDictionary dictionary, Transaction transaction)
      {
         var layerRecord = dictionary.GetLayerRecord(transaction);
         if (layerRecord != null)
         {
            // A record whose name the layer table no longer holds maps to layer "0".
            var srcLayerName = transaction.GetObjectAs<LayerTable>(dictionary.Database.LayerTableId).Has(layerRecord.Name) ? $"{layerRecord.GetVisibleLayerName()}" : "0";

            return new AndCondition(new ConditionBase[] { new LayerCondition(srcLayerName, Comparison.Equal) });
         }
         var layerName = dictionary.GetLayerName(transaction) ?? "0";

         return new AndCondition(new ConditionBase[] { new LayerCondition(layerName, Comparison.Equal) });
      }
      /// <summary>
      /// Returns the first text (group 1) value of CadLayerName, which the document writer stores,
      /// or null when there is none or the entry is missing.
      /// </summary>
      internal static string GetLayerName(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("CadLayerName")) return null;

         var layerParam = transaction.GetObjectAs<Xrecord>(dictionary["CadLayerName"]);
         return layerParam.Data.Where(x => x.TypeCode == 1).FirstOrDefault().Value?.ToString();
      }
      /// <summary>
      /// GetBranchName, GetDefinitionExpression, GetFeatureLayerName, GetSourceDrawingInfo and
      /// GetSourceTypes share one pattern: null when the entry is missing, otherwise the first
      /// group-1 text value, and null on any exception.
      /// </summary>
      internal static string GetBranchName(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("BRANCH")) return null;

         try
         {
            var branchParam = transaction.GetObjectAs<Xrecord>(dictionary["BRANCH"]);
            var value = branchParam?.Data?.Where(x => x.TypeCode == 1).FirstOrDefault();
            return value?.Value?.ToString();
         }
         catch (Exception)
         {
            return null;
         }
      }
      internal static string GetDefinitionExpression(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("DEFINITIONEXPRESSION")) return null;

         try
         {
            var layerParam = transaction.GetObjectAs<Xrecord>(dictionary["DEFINITIONEXPRESSION"]);
            var value = layerParam?.Data?.Where(x => x.TypeCode == 1).FirstOrDefault();
            return value?.Value?.ToString();
         }
         catch (Exception)
         {
            return null;
         }
      }
      internal static string GetFeatureLayerName(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("FeatureLayerName")) return null;

         try
         {
            var layerParam = transaction.GetObjectAs<Xrecord>(dictionary["FeatureLayerName"]);
            var value = layerParam?.Data?.Where(x => x.TypeCode == 1).FirstOrDefault();
            return value?.Value?.ToString();
         }
         catch (Exception)
         {
            return null;
         }
      }
      private static string GetSourceDrawingInfo(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("SourceDrawingInfo")) return null;

         try
         {
            var layerParam = transaction.GetObjectAs<Xrecord>(dictionary["SourceDrawingInfo"]);
            var value = layerParam?.Data?.Where(x => x.TypeCode == 1).FirstOrDefault();
            return value?.Value?.ToString();
         }
         catch (Exception)
         {
            return null;
         }
      }
      private static string GetSourceTypes(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("SourceTypes")) return null;

         try
         {
            var layerParam = transaction.GetObjectAs<Xrecord>(dictionary["SourceTypes"]);
            var value = layerParam?.Data?.Where(x => x.TypeCode == 1).FirstOrDefault();
            return value?.Value?.ToString();
         }
         catch (Exception)
         {
            return null;
         }
      }
      /// <summary>
      /// Resolves the group-330 ObjectId that the web writer stores in CadLayerName; when it is
      /// absent the id is ObjectId.Null and the lookup gives whatever GetObjectAs returns for it.
      /// </summary>
      private static LayerTableRecord GetLayerRecord(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("CadLayerName")) return null;

         var layerParam = transaction.GetObjectAs<Xrecord>(dictionary["CadLayerName"]);
         var layerId = (ObjectId)(layerParam.Data.Where(x => x.TypeCode == 330).FirstOrDefault().Value ?? ObjectId.Null);
         return transaction.GetObjectAs<LayerTableRecord>(layerId);
      }
      /// <summary>
      /// Uses the OID record when present. Otherwise it scans the attribute records and returns the
      /// key of the first one holding a group-170 value of 7, or an empty string when none matches.
      /// </summary>
      private static string GetObjectIdField(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("OID"))
         {
            // No OID record and no attributes gives an empty string rather than null.
            if (!dictionary.Contains("ESRI_ATTRIBUTES")) return string.Empty;
            foreach (var item in transaction.GetObjectAs<DBDictionary>(dictionary["ESRI_ATTRIBUTES"]))
            {
               var field = transaction.GetObjectAs<Xrecord>(item.Value);
               if (field == null) continue;
               foreach (var typedValue in field.Data)
               {
                  var tv = (TypedValue)typedValue;
                  if (tv.TypeCode != 170 || (short)tv.Value != 7) continue;
                  return item.Key;
               }
            }

            return string.Empty;
         }

         // The first stored value is returned as text.
         var oidParam = (Xrecord)transaction.GetObject(dictionary["OID"], OpenMode.ForRead);
         return oidParam is null ? string.Empty : oidParam.Data.GetArgAt(0).Value.ToString();
      }
      /// <summary>
      /// Chooses the parent's symbol layer from the first layer condition's target, split on
      /// commas, by returning the first name no subtype uses. Example: "Roads,Roads_Major" with one
      /// subtype on "Roads_Major" gives "Roads". When no condition exists, or every name is taken,
      /// the result is "0".
      /// </summary>
      private static string GetParentLayerName(DocumentFeatureLayerDto dto)
      {
         var layerCondition = dto.FilterExpression.Conditions.OfType<LayerCondition>().FirstOrDefault();
         if (layerCondition?.TargetValue == null) return "0";

         // Names are compared exactly as split, so spaces after commas stay part of a name.
         var hla = layerCondition.TargetValue.ToString(CultureInfo.InvariantCulture).Split(',').ToList();

         var subtypeHla = new List<string>();

         foreach (var i in dto.Subtypes)
         {
            subtypeHla.Add(i.AssignedSymbolLayerName);
         }

         foreach (var i in hla)
         {
            if (!subtypeHla.Contains(i))
            {
               return i;
            }
         }

         return "0";
      }
      /// <summary>
      /// A missing entry gives an empty string, which ToWebFeatureLayerDto passes on as the portal
      /// item id.
      /// </summary>
      private static string GetPortalItemId(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("PortalItemId")) return string.Empty;
         var valParam = (Xrecord)transaction.GetObject(dictionary["PortalItemId"], OpenMode.ForRead);
         return valParam is null ? string.Empty : valParam.Data.GetArgAt(0).Value.ToString();
      }
      /// <summary>
      /// A missing entry gives an empty string and empty data gives null; both make
      /// ToWebFeatureLayerDto leave PortalUri null.
      /// </summary>
      private static string GetPortalUrl(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("PortalURL")) return string.Empty;
         var data = transaction.GetObjectAs<Xrecord>(dictionary["PortalURL"]).Data;
         return data?.GetArgAt(0).Value.ToString();
      }
      /// <summary>
      /// Same int-to-enum read as GetEditCapabilities, with the QueryOnly boolean as the fallback
      /// when the record is absent.
      /// </summary>
      private static EditCapabilities GetServiceCapabilities(this DBDictionary dictionary, Transaction transaction)
      {
         // Special Condition for 3.7
         if (!dictionary.Contains("ServiceCapabilities")) return dictionary.Get370ServiceQueryOnly(transaction);

         var capabilitiesParam = transaction.GetObjectAs<Xrecord>(dictionary["ServiceCapabilities"]);
         if (capabilitiesParam == null) return dictionary.Get370ServiceQueryOnly(transaction);

         var data = capabilitiesParam.Data.AsArray();
         return (EditCapabilities)data[0].Value;
      }
      /// <summary>
      /// Null means the layer has no SubtypeField entry; an entry without data reads as an empty
      /// name.
      /// </summary>
      private static string GetSubtypeField(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("SubtypeField")) return null;
         var defSymbName = (Xrecord)transaction.GetObject(dictionary["SubtypeField"], OpenMode.ForRead);
         return defSymbName?.Data?.GetArgAt(0).Value.ToString() ?? string.Empty;
      }
      /// <summary>
      /// Read back as true only for the DXF boolean "1" that the web writer stores.
      /// </summary>
      private static bool GetSupportsCustomSublayers(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("SUPPORTS_CUSTOM_SUBLAYERS")) return false;
         var val = transaction.GetObjectAs<Xrecord>(dictionary["SUPPORTS_CUSTOM_SUBLAYERS"]).Data?.GetArgAt(0).Value.ToString();
         return val == "1";
      }

      private static string GetSubtypeLayerName(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("SubtypeLayer")) return null;
         var layerParam = transaction.GetObjectAs<Xrecord>(dictionary["SubtypeLayer"]);
         return layerParam.Data.Where(x => x.TypeCode == 1).FirstOrDefault().Value?.ToString();
      }
      private static LayerTableRecord GetSubtypeLayerRecord(this DBDictionary dictionary, Transaction transaction)
      {
         if (!dictionary.Contains("SubtypeLayer")) return null;

         var layerParam = transaction.GetObjectAs<Xrecord>(dictionary["SubtypeLayer"]);
         var layerId = (ObjectId)(layerParam.Data.Where(x => x.TypeCode == 330).FirstOrDefault().Value ?? ObjectId.Null);
         return transaction.GetObjectAs<LayerTableRecord>(layerId);
      }
      /// <summary>
      /// A subtype's symbol layer: the layer record's name when SubtypeLayer holds a group-330 id,
      /// otherwise its first text value.
      /// </summary>
      private static string GetSubtypeLayerSymbolLayerName(this DBDictionary dictionary, Transaction transaction)
      {
         var layerRecord = dictionary.GetSubtypeLayerRecord(transaction);
         return layerRecord != null ? layerRecord.Name : dictionary.GetSubtypeLayerName(transaction);
      }
      /// <summary>
      /// Converts the stored SubtypeValue by the subtype field type; null means the caller keys the
      /// subtype by its dictionary entry name.
      /// </summary>
      private static IConvertible GetSubtypeValue(this DBDictionary dictionary, FieldType fieldType, Transaction transaction)
      {
         if (!dictionary.Contains("SubtypeValue")) return null;
         var defSymbName = (Xrecord)transaction.GetObject(dictionary["SubtypeValue"], OpenMode.ForRead);
         if (defSymbName == null || defSymbName.Data == null) return null;
         var typedValue = defSymbName.Data.GetArgAt(0);

         switch (fieldType)
         {
            case FieldType.Text:
               return typedValue.Value.ToString();

            // The "as" casts give null when the boxed value is a different numeric type. Example:
            // an Integer field holding a boxed short yields null, so the entry key becomes the
            // handle.
            case FieldType.SmallInteger:
               return typedValue.Value as short?;

            case FieldType.Integer:
               return typedValue.Value as int?;

            case FieldType.Float:
            case FieldType.Double:
               return typedValue.Value as double?;

            // Values whose type code is one of the listed numeric codes are read as milliseconds
            // after 1 January 1970; anything else is parsed as a date string with the invariant
            // culture.
            case FieldType.Date:
               return typedValue.TypeCode switch
               {
                  (int)TypeCode.Double or (int)TypeCode.Int32 or (int)TypeCode.Int64 => new DateTime(1970, 1, 1).AddMilliseconds(Convert.ToDouble(typedValue.Value)),
                  _ => ((IConvertible)typedValue.Value.ToString()).ToDateTime(CultureInfo.InvariantCulture)
               };

            default:
               return null;
         }
      }
      /// <summary>
      /// Web version of GetDocumentSubtypes, with the same conversion and null-entry behavior.
      /// </summary>
      private static IEnumerable<AfcWebSubtypeLayerDto> GetWebSubtypes(this DBDictionary dictionary, FieldType fieldType, DomainCollection domainManager, Transaction transaction)
      {
         if (!dictionary.Contains("ESRI_Subtypes")) return Enumerable.Empty<AfcWebSubtypeLayerDto>();

         var ret = new List<AfcWebSubtypeLayerDto>();
         var subtypeDictionary = (DBDictionary)transaction.GetObject(dictionary["ESRI_Subtypes"], OpenMode.ForRead);
         foreach (var entry in subtypeDictionary)
         {
            ret.Add(entry.ToWebSubtypeDto(fieldType, domainManager, transaction));
         }

         return ret;
      }
      /// <summary>
      /// Builds one document subtype DTO. Description is always the dictionary key, and Handle is
      /// the converted subtype value, or that key when conversion yields null.
      /// </summary>
      private static AfcDocumentSubtypeLayerDto ToDocumentSubtypeDto(this DBDictionaryEntry entry, FieldType fieldType, DomainCollection domainManager, Transaction transaction)
      {
         var dictionary = transaction.GetObject(entry.Value, OpenMode.ForRead) as DBDictionary;

         if (dictionary == null) return null;

         var dto = new AfcDocumentSubtypeLayerDto
         {
            Handle = dictionary.GetSubtypeValue(fieldType, transaction) ?? entry.Key,
            Description = entry.Key,
            DomainCollection = domainManager,
            Fields = dictionary.GetFields(transaction),
            FilterExpression = dictionary.GetFeatureQuery(transaction),
            AssignedSymbolDescriptor = dictionary.GetFeatureLayerSymbolName(transaction),
            AssignedSymbolType = dictionary.GetFeatureLayerSymbolType(transaction),
            AssignedSymbolLayerName = dictionary.GetSubtypeLayerSymbolLayerName(transaction)
         };

         if (!string.IsNullOrWhiteSpace(dto.AssignedSymbolDescriptor) &&
             string.IsNullOrWhiteSpace(dto.AssignedSymbolType))
         {
            dto.AssignedSymbolType = AfaPointSymbolTypeEnum.Insert.DisplayName;
         }

         return dto;
      }
      private static AfcWebSubtypeLayerDto ToWebSubtypeDto(this DBDictionaryEntry entry, FieldType fieldType, DomainCollection domainManager, Transaction transaction)
      {
         var dictionary = transaction.GetObject(entry.Value, OpenMode.ForRead) as DBDictionary;

         if (dictionary == null) return null;

         var dto = new AfcWebSubtypeLayerDto
         {
            Handle = dictionary.GetSubtypeValue(fieldType, transaction) ?? entry.Key,
            Description = entry.Key,
            DomainCollection = domainManager,
            Fields = dictionary.GetFields(transaction),
            FilterExpression = dictionary.GetFeatureQuery(transaction),
            AssignedSymbolDescriptor = dictionary.GetFeatureLayerSymbolName(transaction),
            AssignedSymbolLayerName = dictionary.GetSubtypeLayerSymbolLayerName(transaction),
            AssignedSymbolType = dictionary.GetFeatureLayerSymbolType(transaction),
         };

         if (!string.IsNullOrWhiteSpace(dto.AssignedSymbolDescriptor) &&
             string.IsNullOrWhiteSpace(dto.AssignedSymbolType))
         {
            dto.AssignedSymbolType = AfaPointSymbolTypeEnum.Insert.DisplayName;
         }

         return dto;
      }
      /// <summary>
      /// Writes one subtype under its description. If its filter cannot be serialized, the subtype
      /// is skipped and no dictionary is created for it.
      /// </summary>
      private static void WriteToDbDictionary(this ISubtype featureSubtype, AfaDocument afaDoc, DBDictionary parent, Transaction transaction)
      {
         Xrecord defQuery;
         // The buffer is built before the dictionary is created, so a failure leaves nothing
         // partly written.
         try
         {
            defQuery = new Xrecord { Data = featureSubtype.FilterExpression.ToResultBuffer() };
         }
         catch (Exception)
         {
            return;
         }

         var dictionary = parent.CreateDBDictionary(featureSubtype.Description, transaction, true);
         dictionary.SetAt("FeatureQuery", defQuery, transaction);

         // The DXF code follows the subtype field's type, which is what lets GetSubtypeValue
         // convert the value back.
         var subtypeValueParam = new Xrecord { Data = new ResultBuffer().Add(FeatureLayerUtils.FieldTypeToDxfCode(featureSubtype.SubtypeField.FieldType), featureSubtype.Value) };
         dictionary.SetAt("SubtypeValue", subtypeValueParam, transaction);

         var defaultSymbolName = new Xrecord { Data = new ResultBuffer().AddDxfString(featureSubtype.Symbol.SymbolDescriptor) };
         dictionary.SetAt("DefaultSymbolName", defaultSymbolName, transaction);

         var defaultSymbolTypeName = new Xrecord { Data = new ResultBuffer().AddDxfString(featureSubtype.Symbol.SymbolType) };
         dictionary.SetAt("DefaultSymbolTypeName", defaultSymbolTypeName, transaction);

         var fieldsDictionary = dictionary.CreateDBDictionary("ESRI_ATTRIBUTES", transaction, true);
         int i = 0;
         foreach (var field in featureSubtype.Fields)
         {
            field.SortOrder = i++;
            field.WriteToDbDictionary(fieldsDictionary, transaction);
         }

         // Store Layer in the 'Subtype' DBDictionary
         if (!string.IsNullOrWhiteSpace(featureSubtype.Symbol.LayerName))
         {
            var subtypeLayerParam = new Xrecord { Data = new ResultBuffer().AddDxfString(featureSubtype.Symbol.LayerName) };
            dictionary.SetAt("SubtypeLayer", subtypeLayerParam, transaction);
         }

         // CadLayerName is written only when a layer id resolves, and it stores the ObjectId,
         // unlike the text SubtypeLayer entry above.
         var layerId = AfaFeatureLayerSymbol.GetLayerId(afaDoc, featureSubtype);
         if (layerId == ObjectId.Null) return;

         var cadLayerNameParam = new Xrecord { Data = new ResultBuffer().AddDxfObjectId(layerId) };
         dictionary.SetAt("CadLayerName", cadLayerNameParam, transaction);
      }

      #endregion
   }
}
