/*
 * Translates between the CAD document's field, domain, subtype and layer models and the REST
 * objects of a feature service, in both directions. Incoming REST fields, domains and subtypes
 * become CAD DTO templates through ToCadFieldTemplate, ToCadDomainTemplate and
 * ToWebSubtypeTemplate. Outgoing layers go through CreateLayerDefinition, which builds one
 * RestLayer per document layer from GetRestFields, the document extent and drawing info, and gives
 * names over 90 characters a new name not already taken. Date values move between DateTime and
 * epoch milliseconds. The LayerDefinition helpers change every layer in place and return the same
 * object, so they can be chained after creation.
 */
using ArcGISForCad.Common;
using ArcGISForCad.CommonData;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Rest.Common;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.FeatureService;
using ArcGISForCad.Rest.JsonConverters;
using ArcGISForCad.Rest.Symbology;
using System;
using System.Collections.Generic;
using System.Linq;
using Domain = ArcGISForCad.Rest.Dataset.Domain;

namespace ArcGISForCad.Rest
{
    internal static class RestExtensions
    {
        /// <summary>
        /// Marks a subtype domain that takes the parent field's domain; ToCadDomainTemplate returns
        /// null for it, and BuildFieldDto keeps the domain name copied from the schema field.
        /// </summary>
        private const string InheritedDomainType = "inherited";

        /// <summary>
        /// CreateLayerDefinition uses the one instance built here both as each layer's table extent
        /// and as its extent.
        /// </summary>
        public static Extent GetRestExtent(this Document.AfcDocument doc) => new Extent
        {
            RestSpatialReference = doc.GetRestSpatialReference(),
            XMax = doc.ProjectArea.XMax,
            XMin = doc.ProjectArea.XMin,
            YMax = doc.ProjectArea.YMax,
            YMin = doc.ProjectArea.YMin
        };

        /// <summary>
        /// The spatial reference is carried only as the well-known text of the document's map.
        /// </summary>
        public static RestSpatialReference GetRestSpatialReference(this Document.AfcDocument doc) => new RestSpatialReference { Wkt = doc.Map.Wkt };

        /// <summary>
        /// Reads a REST range of the form [min, max] into the ref arguments. With null or fewer
        /// than two values, min and max keep whatever the caller passed in. Elements after the
        /// second are ignored.
        /// </summary>
        public static void DomainRangeFromRest(List<IComparable> values, FieldType fieldType, ref IComparable min, ref IComparable max)
        {
            if (values == null)
            {
                return;
            }

            if (values.Count < 2)
            {
                return;
            }

            min = values[0];
            max = values[1];

            // handle domain ranges defined as date/time
            if (fieldType != FieldType.DateTime)
            {
                return;
            }

            // For date fields the service sends epoch milliseconds, so 86400000 becomes 1970-01-02
            // 00:00. If either value can't convert to Int64, both are set to null rather than
            // leaving one as a raw number.
            try
            {
                min = DateTimeFromRestLong(Convert.ToInt64(min));
                max = DateTimeFromRestLong(Convert.ToInt64(max));
            }
            catch (Exception)
            {
                // just ignore if this fails
                min = null;
                max = null;
            }
        }

        /// <summary>
        /// Counts milliseconds from midnight on 1 January 1970. The result has
        /// DateTimeKind.Unspecified, so no time zone shift is applied. Negative values give dates
        /// before 1970.
        /// </summary>
        public static DateTime DateTimeFromRestLong(long val) => new DateTime(1970, 1, 1).AddMilliseconds(val);

        /// <summary>
        /// Any DomainType other than the two handled here yields null, which ToRestField passes on
        /// as a field with no domain.
        /// </summary>
        public static Domain ToRestDomain(this AfcDomainDto domainDto)
        {
            switch (domainDto.DomainType)
            {
                case DomainType.CodedValue:
                    return GetCodedValueDomain(domainDto);
                case DomainType.Range:
                    return GetRangeDomain(domainDto);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Throws for a DTO of any other kind, so the switch in ToRestDomain must stay in step with
        /// these guards.
        /// </summary>
        internal static Domain GetCodedValueDomain(AfcDomainDto domainDto)
        {
            if (domainDto.DomainType != DomainType.CodedValue)
            {
                throw new ArgumentOutOfRangeException();
            }

            // Codes are written with the invariant culture, so a code of 1.5 stays "1.5" rather
            // than "1,5" on comma-decimal locales; ToCadDomainTemplate parses them back with
            // ParseValue.
            return new Domain
            {
                Type = "codedValue",
                Name = domainDto.Handle,
                CodedValues = domainDto.CodedValues.Select(kvp => new CodedValue { Code = kvp.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), Value = kvp.Value }).ToList()
            };
        }
        internal static Domain GetRangeDomain(AfcDomainDto domainDto)
        {
            if (domainDto.DomainType != DomainType.Range)
            {
                throw new ArgumentOutOfRangeException();
            }

            // DateTime bounds become Unix timestamps for the wire, the reverse of
            // DomainRangeFromRest. Other values, including null, pass through unchanged.
            var min = domainDto.Min;
            var max = domainDto.Max;
            if (min is DateTime minDate)
            {
                min = UnixTimestampConverter.UnixTimestampFromDateTime(minDate);
            }
            if (max is DateTime dateTime)
            {
                max = UnixTimestampConverter.UnixTimestampFromDateTime(dateTime);
            }

            return new Domain
            {
                Type = "range",
                Name = domainDto.Handle,
                Range = new List<IComparable> { min, max }
            };
        }

        /// <summary>
        /// Callers must handle null, which is returned for inherited and for unrecognised domain
        /// types. Both the range and the coded-value steps run for either kind. A missing Range
        /// leaves Min and Max null, and missing CodedValues gives an empty dictionary.
        /// </summary>
        public static AfcDomainDto ToCadDomainTemplate(this Domain domain, FieldType fieldType)
        {
            var retVal = new AfcDomainDto();

            switch (domain.Type)
            {
                case "range":
                    retVal.DomainType = DomainType.Range;
                    break;
                case "codedValue":
                    retVal.DomainType = DomainType.CodedValue;
                    break;
                case InheritedDomainType:
                    return null;
                default:
                    return null;
            }

            retVal.FieldType = fieldType;
            retVal.Handle = domain.Name;
            IComparable minimum = null;
            IComparable maximum = null;
            DomainRangeFromRest(domain.Range, fieldType, ref minimum, ref maximum);
            retVal.Min = minimum;
            retVal.Max = maximum;

            // Codes arrive as strings and are parsed to the field's type, so the keys match typed
            // field values. Two codes that parse to the same key make ToDictionary throw.
            retVal.CodedValues = domain.CodedValues?.ToDictionary(cv => AfcField.ParseValue(fieldType, cv.Code), cv => cv.Value) ?? new Dictionary<IConvertible, string>();

            return retVal;
        }

        /// <summary>
        /// Lists the REST type strings that GetFieldType maps explicitly. ToCadFieldTemplate checks
        /// it before asking for a type, so other types never reach the Text fallback there.
        /// </summary>
        public static bool IsSupportedFieldType(this RestField restField)
        {
            switch (restField.Type)
            {
                case "esriFieldTypeSmallInteger":
                case "esriFieldTypeOID":
                case "esriFieldTypeInteger":
                case "esriFieldTypeDate":
                case "esriFieldTypeString":
                case "esriFieldTypeFloat":
                case "esriFieldTypeSingle":
                case "esriFieldTypeDouble":
                case "esriFieldTypeGlobalID":
                case "esriFieldTypeGUID":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// OID maps to Integer like ordinary integers. Float and Single both map to Float, and
        /// GlobalID and GUID both map to GUID.
        /// </summary>
        public static FieldType GetFieldType(this RestField restField)
        {
            switch (restField.Type)
            {
                case "esriFieldTypeSmallInteger":
                    return FieldType.Short;
                case "esriFieldTypeOID":
                case "esriFieldTypeInteger":
                    return FieldType.Integer;
                case "esriFieldTypeDate":
                    return FieldType.DateTime;
                case "esriFieldTypeString":
                    return FieldType.Text;
                case "esriFieldTypeFloat":
                case "esriFieldTypeSingle":
                    return FieldType.Float;
                case "esriFieldTypeDouble":
                    return FieldType.Double;
                case "esriFieldTypeGlobalID":
                case "esriFieldTypeGUID":
                    return FieldType.GUID;
                default:
                    // just treat unrecognized field types as text
                    return FieldType.Text;
            }
        }

        /// <summary>
        /// Editor-tracking column names. GetRestFields drops user fields with these names before
        /// appending the standard edit fields, and GetRestLayer lists them in EditFieldsInfo.
        /// </summary>
        internal static readonly InsensitiveComparisonString CreationDateFieldName = new InsensitiveComparisonString("created_date");

        internal static readonly InsensitiveComparisonString CreatorFieldName = new InsensitiveComparisonString("created_user");

        internal static readonly InsensitiveComparisonString EditDateFieldName = new InsensitiveComparisonString("last_edited_date");

        internal static readonly InsensitiveComparisonString EditorFieldName = new InsensitiveComparisonString("last_edited_user");

        /// <summary>
        /// GetRestFields leaves out columns with these names; the service's own object-id field is
        /// appended in place of OBJECTID.
        /// </summary>
        private static readonly InsensitiveComparisonString EntityHandle = new InsensitiveComparisonString("EntityHandle");

        private static readonly InsensitiveComparisonString EntityType = new InsensitiveComparisonString("EntityType");

        private static readonly InsensitiveComparisonString ObjectId = new InsensitiveComparisonString("OBJECTID");

        private static readonly IReadOnlyList<InsensitiveComparisonString> EditingFieldNames = new List<InsensitiveComparisonString>
        {
            CreationDateFieldName,
            CreatorFieldName,
            EditDateFieldName,
            EditorFieldName
        };

        /// <summary>
        /// A field the service marks editable becomes not ReadOnly, while the DTO's Editable flag
        /// is set to false here whatever the service says. For an unsupported type, FieldType keeps
        /// the DTO's initial value.
        /// </summary>
        public static AfcFieldDto ToCadFieldTemplate(this RestField restField)
        {
            var retVal = new AfcFieldDto
            {
                FieldName = restField.Name,
                ReadOnly = !restField.Editable,
                Editable = false,
                DomainName = restField.Domain?.Name ?? string.Empty,
            };

            if (restField.IsSupportedFieldType())
            {
                retVal.FieldType = restField.GetFieldType();
            }

            retVal.FieldLength = restField.Length;

            // A default that can't be parsed to the field type is dropped, and DefaultValue keeps
            // its prior value.
            try
            {
                retVal.DefaultValue = AfcField.ParseValue(retVal.FieldType, restField.DefaultValue);
            }
            catch
            {
                // eat exception
            }

            return retVal;
        }

        /// <summary>
        /// Builds the override for one schema field within a subtype. Null means the subtype sets
        /// neither a default nor a domain for the field, so only overridden fields end up in the
        /// subtype. The deep clone leaves the shared schema field unchanged.
        /// </summary>
        private static AfcFieldDto BuildFieldDto(IAfcField fieldDef, IReadOnlyDictionary<string, object> defaultValues, IReadOnlyDictionary<string, Domain> domains)
        {
            // Ignore fields without domains AND without defaults
            if (!domains.ContainsKey(fieldDef.FieldName) && !defaultValues.ContainsKey(fieldDef.FieldName))
            {
                return null;
            }

            AfcFieldDto retVal = fieldDef.DeepClone();
            InsensitiveComparisonString fieldName = retVal.FieldName;

            if (defaultValues.ContainsKey(fieldName))
            {
                // A default that parses to null leaves the cloned field's default in place.
                var result = AfcField.ParseValue(fieldDef.FieldType, defaultValues[fieldName] as IConvertible);
                if (result != null)
                {
                    retVal.DefaultValue = result;
                }
            }

            // An inherited domain leaves the DomainName copied from the schema field.
            if (domains.ContainsKey(fieldName) && domains[fieldName].Type != InheritedDomainType)
            {
                retVal.DomainName = domains[fieldName].Name;
            }

            return retVal;
        }

        /// <summary>
        /// Null maps are swapped for empty ones, so BuildFieldDto can call ContainsKey without
        /// checks. The output keeps the order of featureSchemaFields.
        /// </summary>
        private static IEnumerable<AfcFieldDto> BuildSubtypeFields(IEnumerable<IAfcField> featureSchemaFields, IReadOnlyDictionary<string, object> defaultValues, IReadOnlyDictionary<string, Domain> domains)
        {
            var retVal = new List<AfcFieldDto>();

            defaultValues = defaultValues ?? new Dictionary<string, object>();
            domains = domains ?? new Dictionary<string, Domain>();

            foreach (IAfcField fieldDef in featureSchemaFields)
            {
                AfcFieldDto dto = BuildFieldDto(fieldDef, defaultValues, domains);

                if (dto != null)
                {
                    retVal.Add(dto);
                }
            }

            return retVal;
        }

        /// <summary>
        /// DefaultValues must be a Dictionary&lt;string, object&gt; at runtime for the cast to
        /// succeed. The parsed subtype code serves both as the layer handle and as the default of
        /// the subtype field.
        /// </summary>
        public static AfcWebSubtypeLayerDto ToWebSubtypeTemplate(this JsonSubtype jsonSubtype, FieldType fieldType, IConvertible typeValue, IFeatureSchema featureSchema)
        {
            var fieldList = BuildSubtypeFields(featureSchema.Fields, (Dictionary<string, object>)jsonSubtype.DefaultValues, jsonSubtype.Domains).ToList();
            var subtypeValue = AfcField.ParseValue(fieldType, typeValue);

            // The subtype field is in the list only if the subtype sets a default or a domain for
            // it; otherwise no default is set here.
            AfcFieldDto subtypeField = fieldList.FirstOrDefault(f => f.FieldName.Equals((string)featureSchema.SubtypeField.FieldName));

            if (subtypeField != null)
            {
                subtypeField.DefaultValue = subtypeValue;
            }

            return new AfcWebSubtypeLayerDto
            {
                Handle = subtypeValue,
                Description = jsonSubtype.Name,
                Fields = fieldList?.ToList()
            };
        }

        /// <summary>
        /// Reverses GetFieldType, except that Float maps to Single. Any other FieldType gives an
        /// empty string.
        /// </summary>
        public static string ToRestFieldType(this FieldType fieldType)
        {
            switch (fieldType)
            {
                case FieldType.Text:
                    return "esriFieldTypeString";
                case FieldType.Short:
                    return "esriFieldTypeSmallInteger";
                case FieldType.Integer:
                    return "esriFieldTypeInteger";
                case FieldType.Float:
                    return "esriFieldTypeSingle";
                case FieldType.Double:
                    return "esriFieldTypeDouble";
                case FieldType.DateTime:
                    return "esriFieldTypeDate";
                case FieldType.GUID:
                    return "esriFieldTypeGUID";
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// The alias repeats the name, and every field is written as nullable and editable. The
        /// domain is deep-cloned before conversion.
        /// </summary>
        public static RestField ToRestField(this IAfcField field)
        {
            return new RestField
            {
                Name = field.FieldName,
                Alias = field.FieldName,
                Type = field.FieldType.ToRestFieldType(),
                DefaultValue = AfcField.ParseValue(field.FieldType, field.DefaultValue),
                Length = field.FieldLength,
                Nullable = true,
                Editable = true,
                Domain = field.Domain?.DeepClone()?.ToRestDomain()
            };
        }

        /// <summary>
        /// Any geometry type other than these three throws. The exception propagates out of
        /// GetRestLayer and GetDefaultDrawingInfo.
        /// </summary>
        public static string ToRestType(this GeometryType geomType)
        {
            switch (geomType)
            {
                case GeometryType.Point:
                    return "esriGeometryPoint";
                case GeometryType.Polyline:
                    return "esriGeometryPolyline";
                case GeometryType.Polygon:
                    return "esriGeometryPolygon";
                default:
                    throw new ArgumentOutOfRangeException(nameof(geomType), geomType, null);
            }
        }

        /// <summary>
        /// The result is the user fields minus the entity-handle, entity-type and object-id
        /// columns, followed by the service object-id and global-id fields. With addEditFields, the
        /// list is rebuilt without user fields named like the editor-tracking columns, and the
        /// standard edit fields are appended, so none of those names appears twice.
        /// </summary>
        internal static List<RestField> GetRestFields(this AfcDocumentFeatureLayer documentFeatureLayer, bool addEditFields)
        {
            var fields = documentFeatureLayer.Fields.Where(f => !Equals(f.FieldName, EntityHandle) && !Equals(f.FieldName, EntityType) && !Equals(f.FieldName, ObjectId)).ToList();
            var retVal = fields.Select(field => field.ToRestField()).ToList();
            var objIdField = RestField.ObjectIdRestField;
            retVal.Add(objIdField);
            retVal.Add(RestField.GIDRestField);

            if (addEditFields)
            {
                // Throws if two of the remaining fields have equal names.
                Dictionary<InsensitiveComparisonString, IAfcField> map = fields.ToDictionary(f => f.FieldName, f => f);

                foreach (InsensitiveComparisonString name in EditingFieldNames.Where(name => map.ContainsKey(name)))
                {
                    map.Remove(name);
                }

                // The collection initializer appends the object-id and global-id fields after the
                // mapped user fields.
                retVal = new List<RestField>(map.Values.Select(f => f.ToRestField()).ToList()) { objIdField, RestField.GIDRestField };

                retVal.AddRange(RestField.EditFields);
            }

            return retVal;
        }

        /// <summary>
        /// Builds the full REST layer with fixed capabilities and query limits. When no name is
        /// passed, the layer's own name cut to 90 characters is used.
        /// </summary>
        internal static RestLayer GetRestLayer(this AfcDocumentFeatureLayer documentFeatureLayer, Extent extent, DrawingInfo drawingInfo, bool allowGeometryUpdates, bool addEditFields, string name = null)
        {
            var fields = documentFeatureLayer.GetRestFields(addEditFields);

            var retVal = new RestLayer
            {
                AdminLayerInfo = new AdminLayerInfo { TableExtent = extent },
                Name = name ?? TruncateName(documentFeatureLayer.Name.ToString()),
                ObjectIdField = RestField.ObjectIdRestField.Name,
                Capabilities = "Create,Update,Delete,Query,Editing,Sync",
                SupportedQueryFormats = "HTML,JSON",
                GeometryType = documentFeatureLayer.GeometryType.ToRestType(),
                AllowGeometryUpdates = allowGeometryUpdates,
                DefaultVisibility = true,
                HasM = false,
                HasAttachments = true,
                Fields = fields,
                Extent = extent,
                SupportsValidateSql = true,
                SupportsApplyEditsWithGlobalIds = false,
                SupportsCalculate = true,
                SupportsCoordinatesQuantization = true,
                SupportsAdvancedQueries = true,
                SupportsRollbackOnFailureParameter = true,
                SupportsStatistics = true,
                SupportsAttachmentsByUploadId = true,
                AdvancedQueryCapabilities = new AdvancedQueryCapabilities
                {
                    SupportsReturningQueryExtent = true,
                    SupportsStatistics = true,
                    SupportsDistinct = true,
                    SupportsPagination = true,
                    SupportsOrderBy = true,
                    SupportsQueryWithDistance = true,
                    SupportsLod = false,
                    SupportsPaginationOnAggregatedQueries = true,
                    SupportsQueryWithResultType = true,
                    SupportsCountDistinct = true,
                    SupportsReturningGeometryCentroid = false,
                    SupportsHavingClause = true,
                    SupportsQueryWithLodSR = false,
                    SupportsTopFeaturesQuery = false,
                    SupportsOrderByOnlyOnLayerFields = false,
                    SupportsPercentileStatistics = true,
                    SupportsQueryAttachments = true,
                    SupportsQueryAttachmentsWithReturnUrl = true,
                    SupportsQueryWithDatumTransformation = true
                },
                MaxRecordCount = 2000,
                MaxRecordCountFactor = 1,
                StandardMaxRecordCountNoGeometry = 16000,
                TileMaxRecordCount = 2000,
                UseStandardizedQueries = true,
                AllowUpdateWithoutMValues = true,
                AllowTrueCurvesUpdates = true,
                OnlyAllowTrueCurveUpdatesByTrueCurveClients = false,
                DrawingInfo = drawingInfo
            };

            var subType = documentFeatureLayer.SubtypeField;

            // Subtype data is written only when both the subtype field and the source types exist.
            // The same field serves as both the type-id field and the subtype field.
            if (subType != null && documentFeatureLayer.SourceTypes != null)
            {
                retVal.TypeIdField = subType.FieldName;
                retVal.SubtypeField = subType.FieldName;
                retVal.Types = new List<object>(documentFeatureLayer.SourceTypes);
            }

            // EditFieldsInfo names the same columns that GetRestFields appended, so both depend on
            // this one flag.
            if (addEditFields)
            {
                retVal.EditFieldsInfo = new EditFieldsInfo { CreationDateField = CreationDateFieldName, CreatorField = CreatorFieldName, EditDateField = EditDateFieldName, EditorField = EditorFieldName };
            }

            return retVal;
        }

        /// <summary>
        /// Every input layer name and every existing map layer name, each cut to 90 characters,
        /// seeds the set of taken names. enableTracking is passed on as addEditFields.
        /// </summary>
        public static LayerDefinition CreateLayerDefinition(this Document.AfcDocument afcDoc, IReadOnlyList<AfcDocumentFeatureLayer> documentFeatureLayers, bool allowGeometryUpdates = true, bool enableTracking = true)
        {
            var extent = afcDoc.GetRestExtent();
            var uniqueNames = new HashSet<InsensitiveComparisonString>(documentFeatureLayers.Select(g => g.Name.ToString().TruncateName()).Union(afcDoc.Map.FeatureLayers.Select(g => g.Name.ToString().TruncateName())).Select(g => new InsensitiveComparisonString(g)));
            var layerDefs = new List<RestLayer>();

            foreach (AfcDocumentFeatureLayer documentFeatureLayer in documentFeatureLayers)
            {
                var strName = documentFeatureLayer.Name.ToString();
                // Only names over 90 characters are renamed. Because this layer's own cut name is
                // already in the set, the generator always appends digits for it.
                var layerName = strName.Length > 90 ? GenerateUniqueFeatureLayerName(strName, uniqueNames, 90) : strName;
                // Adding the chosen name keeps later layers in this call from getting the same
                // generated name.
                uniqueNames.Add(layerName);

                var drawingInfo = afcDoc.GetDefaultDrawingInfo(documentFeatureLayer);

                RestLayer lyr = documentFeatureLayer.GetRestLayer(extent, drawingInfo, allowGeometryUpdates, enableTracking, layerName);
                layerDefs.Add(lyr);
            }

            var layerDef = new LayerDefinition
            {
                Layers = layerDefs
            };

            return layerDef;
        }

        /// <summary>
        /// Trace for a 100-character name: it is cut to 90, which is taken, so "1" is appended to
        /// give 91 characters. That name is free but too long, so it is cut to 89 characters and
        /// checked again. If that 89-character prefix is free, it is returned.
        /// </summary>
        private static string GenerateUniqueFeatureLayerName(string name, HashSet<InsensitiveComparisonString> unavailableNames, int maxLength)
        {
            var truncatedName = name.Truncate(maxLength);
            var i = 0;

            while (true)
            {
                // Layer Name can't already exist
                if (unavailableNames.Contains(truncatedName))
                {
                    do
                    {
                        // Add 1 to our counter until we have a name that doesn't already exist
                        // or we have run out of numbers to make a unique name.
                        if (i + 1 == int.MaxValue)
                        {
                            // Gives up with an empty string once the counter would reach
                            // int.MaxValue.
                            return string.Empty;
                        }
                        ++i;
                        // Digits accumulate rather than replace each other, so successive tries
                        // end in "1", then "12", then "123".
                        truncatedName = truncatedName += i.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    }
                    while (unavailableNames.Contains(truncatedName));

                    // If the new name is too long we need to truncate it in order for
                    // it to still be a valid name.
                    if (truncatedName.Length > maxLength)
                    {
                        // Removes two characters from the end and goes back round the outer loop,
                        // which checks the shorter name again.
                        truncatedName = truncatedName.Substring(0, System.Math.Abs(truncatedName.Length - 2));
                    }
                    else
                    {
                        return truncatedName;
                    }
                }
                else
                {
                    return truncatedName;
                }
            }
        }

        /// <summary>
        /// Sets service-wide Z defaults and returns the same definition for chaining.
        /// </summary>
        public static FeatureServiceDefinition EnableZDefaults(this FeatureServiceDefinition serviceDef, double defaultZ)
        {
            serviceDef.EnableZDefaults = true;
            serviceDef.DefaultZ = defaultZ;
            return serviceDef;
        }

        /// <summary>
        /// Marks every layer as having Z values and sets defaultZ as each layer's ZDefault.
        /// </summary>
        public static LayerDefinition EnableZDefaults(this LayerDefinition lyrDef, double defaultZ)
        {
            foreach (var l in lyrDef.Layers)
            {
                l.HasZ = true;
                l.EnableZDefaults = true;
                l.ZDefault = defaultZ;
            }
            return lyrDef;
        }

        /// <summary>
        /// Blank or whitespace text leaves every layer unchanged.
        /// </summary>
        public static LayerDefinition UpdateCopyrightText(this LayerDefinition lyrDef, string copyrightText)
        {
            if (string.IsNullOrWhiteSpace(copyrightText))
            {
                return lyrDef;
            }

            foreach (var l in lyrDef.Layers)
            {
                l.CopyrightText = copyrightText;
            }

            return lyrDef;
        }

        /// <summary>
        /// Blank input keeps the "HTML,JSON" value set by GetRestLayer.
        /// </summary>
        public static LayerDefinition UpdateSupportedQueryFormat(this LayerDefinition lyrDef, string supportedQueryFormats)
        {
            if (string.IsNullOrWhiteSpace(supportedQueryFormats))
            {
                return lyrDef;
            }

            foreach (var l in lyrDef.Layers)
            {
                l.SupportedQueryFormats = supportedQueryFormats;
            }

            return lyrDef;
        }

        /// <summary>
        /// Applied without any check, replacing the 2000 that GetRestLayer sets.
        /// </summary>
        public static LayerDefinition UpdateMaxRecordCount(this LayerDefinition lyrDef, double maxRecordCount)
        {
            foreach (var l in lyrDef.Layers)
            {
                l.MaxRecordCount = maxRecordCount;
            }

            return lyrDef;
        }

        /// <summary>
        /// The layer's own drawing info takes precedence. Otherwise a default renderer for the
        /// geometry type is coloured from the CAD layer.
        /// </summary>
        public static DrawingInfo GetDefaultDrawingInfo(this Document.AfcDocument document, AfcDocumentFeatureLayer documentFeatureLayer)
        {
            if (documentFeatureLayer.SourceDrawingInfo != null)
            {
                return documentFeatureLayer.SourceDrawingInfo;
            }

            var retVal = DrawingInfo.GetDefaultDrawingInfo(documentFeatureLayer.GeometryType.ToRestType());
            List<int> color = document.ColorFromLayer(documentFeatureLayer);
            return retVal.UpdateColor(color);
        }

        /// <summary>
        /// The colour is replaced only when the renderer has a symbol and a colour is given. The
        /// instance is changed in place and returned.
        /// </summary>
        public static DrawingInfo UpdateColor(this DrawingInfo info, List<int> color)
        {
            if (info.Renderer.Symbol != null && color != null)
            {
                info.Renderer.Symbol.Color = color;
            }

            return info;
        }

        /// <summary>
        /// The same 90-character limit is used for layer names in CreateLayerDefinition and
        /// GetRestLayer.
        /// </summary>
        public static string TruncateName(this string name) => name.Truncate(90);
    }
}
