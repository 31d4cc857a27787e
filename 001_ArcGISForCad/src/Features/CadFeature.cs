/*
 * Abstract feature that stores attribute values by field name, with geometry supplied by
 * subclasses. Reads go through the IAfcField indexer, which falls back to field defaults and shows
 * descriptions for coded value domains. Writes go through SetAttribute(IAfcField), which converts
 * the value with AfcField, checks it against the domain, then stores it through the name overload
 * that sets HasAttributeEdits. While IsInitializing is true, read-only checks are skipped so
 * values can be loaded. CreateDataTable builds a grid table from a schema and features,
 * GetUniqueFieldValues reads distinct values from that table, and DeepClone emits a REST Feature
 * with dates as epoch milliseconds.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.CommonData;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Rest.Dataset;
using Newtonsoft.Json;

namespace ArcGISForCad.Features
{
    [JsonObject(MemberSerialization.OptIn)]
    public abstract class CadFeature : IDeepCloneable<Rest.Dataset.Feature>
    {
        /// <summary>
        /// Keys are standardized through AfcFeatureLayer.StandardizeName on every write and
        /// removal.
        /// </summary>
        private readonly Dictionary<InsensitiveComparisonString, IConvertible> _attributes = new Dictionary<InsensitiveComparisonString, IConvertible>();

        /// <summary>
        /// While true, SetAttribute skips its null-field, null-value and read-only guards;
        /// subclasses clear it once loading is done.
        /// </summary>
        protected bool IsInitializing = true;

        /// <summary>
        ///     Gets all IAfcField to value.
        /// </summary>
        /// <value>
        ///     All attributes.
        /// </value>
        [JsonProperty("attributes")]
        public IReadOnlyDictionary<InsensitiveComparisonString, IConvertible> Attributes => _attributes;

        /// <summary>
        /// Set by any successful change or removal and cleared only by MarkUnmodified.
        /// </summary>
        public bool HasAttributeEdits { get; private set; }

        public bool IsReadOnly { get; protected set; }

        /// <summary>
        /// Attribute keys become plain strings and each value passes through CloneFeatureAttribute,
        /// so DateTimes leave as millisecond counts.
        /// </summary>
        Feature IDeepCloneable<Feature>.DeepClone()
        {
            return new Feature
            {
                Geometry = GetGeometry(),
                Attributes = _attributes.ToDictionary(kvp => kvp.Key.ToString(), kvp => CloneFeatureAttribute(kvp.Value))
            };
        }

        /// <summary>
        /// A null field gives null. For a coded value domain, the stored code (or the domain's
        /// FauxNull handle when unset) is returned as its description, or as session-culture text
        /// when no coded value matches, so callers receive display text, not the code. Otherwise
        /// the stored value or the field default is returned.
        /// </summary>
        public virtual IConvertible this[IAfcField field]
        {
            get
            {
                if (field == null)
                    return null;

                if (field.Domain is AfcCodedValueDomain codedValueDomain)
                {
                    var value = _attributes.ContainsKey(field.FieldName) ? _attributes[field.FieldName] : codedValueDomain.FauxNull.Handle;
                    return codedValueDomain.CodedValues[value]?.Description ?? value.ToString(AfcSession.CurrentSession.CurrentCulture);
                }

                var result = _attributes.ContainsKey(field.FieldName) ? _attributes[field.FieldName] : field.DefaultValue;
                return result ?? null;
            }
        }

        /// <summary>
        ///     Gets the IAfcField to value.
        /// </summary>
        /// <value>
        ///     The IAfcField to value.
        /// </value>
        public virtual IConvertible this[InsensitiveComparisonString fieldName, IFeatureSchema featureSchema]
        {
            get
            {
                // Linear search of the schema's fields; an unknown name yields null.
                var field = featureSchema.Fields.FirstOrDefault(f => f.FieldName.Equals(fieldName));
                return field != null ? this[field] : null;
            }
        }

        /// <summary>
        ///     Gets the IAfcField to value.
        /// </summary>
        /// <value>
        ///     The IAfcField to value.
        /// </value>
        internal virtual IConvertible this[string fieldName] => fieldName != null && _attributes.ContainsKey(fieldName) ? _attributes[fieldName] : null;

        /// <summary>
        /// Adds one hidden column holding the feature object, then one column per schema field
        /// typed from FieldType, tagging each with its field under "__FIELD__". Rows are filled
        /// from GetAttributes, so missing values show defaults and coded fields show descriptions.
        /// </summary>
        internal static DataTable CreateDataTable(IFeatureSchema featureSchema, IReadOnlyList<CadFeature> featureSet)
        {
            if (featureSchema == null) throw new ArgumentNullException(nameof(featureSchema));

            var result = new DataTable($"{featureSchema.Name} - Attribute Table");
            var fields = featureSchema.Fields.ToList();

            // The hidden column lets a grid row be mapped back to its feature without showing it.
            result.Columns.Add(new DataColumn("__CADFEATURE__", typeof(CadFeature)) { ColumnMapping = MappingType.Hidden });

            foreach (var field in fields)
            {
                Type t;

                switch (field.FieldType)
                {
                    case FieldType.Text:
                        t = typeof(string);
                        break;
                    case FieldType.GUID:
                        t = typeof(string);
                        break;
                    case FieldType.Double:
                        t = typeof(double);
                        break;
                    case FieldType.Short:
                        t = typeof(short);
                        break;
                    case FieldType.Integer:
                        t = typeof(int);
                        break;
                    case FieldType.Float:
                        t = typeof(float);
                        break;
                    case FieldType.DateTime:
                        t = typeof(DateTime);
                        break;
                    default:
                        t = typeof(string);
                        break;
                }

                // If the column has a coded value domain, the UI column fill should be the description, which is a string.
                if (field.Domain is AfcCodedValueDomain)
                    t = typeof(string);

                var column = new DataColumn(field.FieldName, t);
                column.ExtendedProperties.Add("__FIELD__", field);

                result.Columns.Add(column);
            }

            foreach (var cadFeature in featureSet)
            {
                var row = result.NewRow();
                // Uses the feature's resolved subtype schema, so values are keyed by that schema's
                // fields.
                var attributes = cadFeature.GetAttributes(featureSchema);
                row["__CADFEATURE__"] = cadFeature;

                foreach (var kvp in attributes)
                    try
                    {
                        // DataRow needs DBNull rather than null for empty cells.
                        row[kvp.Key.FieldName] = kvp.Value ?? DBNull.Value;
                    }
                    catch (Exception)
                    {
                        // When the value does not fit the column type, the type default is stored,
                        // e.g. "abc" in an int column becomes 0.
                        row[kvp.Key.FieldName] = AfcField.DefaultTypeValue(kvp.Key.FieldType);
                    }


                result.Rows.Add(row);
            }

            return result;
        }

        /// <summary>
        /// Builds the full table and scans one column, keeping values not already present by
        /// Equals. DBNull implements IConvertible, so empty cells appear as a single DBNull entry.
        /// Coded fields yield descriptions, and any exception yields an empty list.
        /// </summary>
        public static List<IConvertible> GetUniqueFieldValues(IFeatureSchema featureSchema, IReadOnlyList<CadFeature> featureSet, IAfcField field)
        {
            var result = new List<IConvertible>();

            try
            {
                var dt = CreateDataTable(featureSchema, featureSet);

                if (!dt.Columns.Contains(field.FieldName))
                    return result;

                var fieldIndex = dt.Columns.IndexOf(field.FieldName);

                for (var i = 0; i < dt.Rows.Count; i++)
                {
                    var c = dt.Rows[i][fieldIndex] as IConvertible;
                    if (c != null)
                        if (!result.Contains(c))
                            result.Add(c);
                }

                return result;
            }
            catch
            {
                return new List<IConvertible>();
            }
        }

        public abstract override bool Equals(object obj);

        /// <summary>
        ///     Gets all attributes with schema default or null value or revert to default.
        /// </summary>
        /// <param name="featureSchema">The feature schema.</param>
        /// <returns></returns>
        public Dictionary<IAfcField, IConvertible> GetAttributes(IFeatureSchema featureSchema)
        {
            // Every field of the resolved schema maps to the indexer's value. ToDictionary throws
            // if two fields compare equal.
            return GetFeatureSchema(featureSchema).Fields.ToDictionary(field => field, field => this[field]);
        }

        public abstract Geometry GetGeometry();

        public abstract override int GetHashCode();

        /// <summary>
        /// Resolves the feature schema as either the provided feature schema or the argued subtype!
        /// </summary>
        /// <param name="featureSchema">The feature schema.</param>
        /// <returns></returns>
        public IFeatureSchema GetFeatureSchema(IFeatureSchema featureSchema)
        {
            // Without subtypes the given schema is returned. Otherwise the raw subtype field value
            // picks the subtype whose Value equals it, and the parent schema is returned when none
            // matches or the value is unset.
            if (!featureSchema.HasSubtypes)
                return featureSchema;

            var thisSubtypeValue = this[featureSchema.SubtypeField.FieldName];
            var subtypes = featureSchema.Subtypes.Values.FirstOrDefault(x => x.Value.Equals(thisSubtypeValue));
            return subtypes ?? featureSchema;
        }

        public void MarkUnmodified()
        {
            HasAttributeEdits = false;
        }

        /// <summary>
        /// Returns false for an empty name, a read-only feature or an absent key; unlike
        /// SetAttribute, it ignores IsInitializing.
        /// </summary>
        internal bool RemoveAttribute(string fieldName)
        {
            if (string.IsNullOrEmpty(fieldName) || IsReadOnly)
                return false;

            var fixedFieldName = AfcFeatureLayer.StandardizeName(fieldName);

            if (!_attributes.ContainsKey(fixedFieldName))
                return false;

            _attributes.Remove(fixedFieldName);

            return HasAttributeEdits = true;
        }

        /// <summary>
        /// With a coded value domain, a non-null result of GetCodedValue on the input's invariant
        /// text replaces the input. The result must then pass CanParseValue, be converted by
        /// ParseValue without truncation, and satisfy the domain before it is stored. Any
        /// exception, such as a null field during initialization, returns false.
        /// </summary>
        public virtual bool SetAttribute(IAfcField field, IConvertible value)
        {
            if (!IsInitializing)
            {
                if (field == null || value == null || field.ReadOnly || IsReadOnly)
                    return false;
            }

            try
            {
                var tmp = (field.Domain as AfcCodedValueDomain)?.GetCodedValue(value.ToString(CultureInfo.InvariantCulture));
                if (!AfcField.CanParseValue(field.FieldType, tmp ?? value)) //Failed to parse input data, revert value and throw error.
                    return false;

                var parsedValue = AfcField.ParseValue(field.FieldType, tmp ?? value);
                if (!ParseDomain(field.Domain, parsedValue))
                    return false;

                return SetAttribute(field.FieldName, parsedValue);
            }
            catch (Exception)
            {
                return false;
            }
        }

        internal bool SetAttribute(string fieldName, IConvertible value)
        {
            // A null value or an empty name is refused even during initialization.
            if (value == null || string.IsNullOrEmpty(fieldName)) return false;

            if (!IsInitializing)
            {
                if (string.IsNullOrEmpty(fieldName) || IsReadOnly)
                    return false;
            }

            var fixedFieldName = AfcFeatureLayer.StandardizeName(fieldName);

            // An equal stored value returns true without flagging an edit; Equals is
            // type-sensitive, so a short 5 replaces a stored int 5.
            if (_attributes.ContainsKey(fixedFieldName) && _attributes[fixedFieldName].Equals(value))
                return true;

            _attributes[fixedFieldName] = value;

            return HasAttributeEdits = true;
        }


        /// <summary>
        /// No domain passes. A coded domain requires the value to equal a code handle by
        /// object.Equals, so the CLR type must match too. A range domain requires an IComparable
        /// within the range, and any other domain type throws, which the caller turns into false.
        /// </summary>
        private static bool ParseDomain(IAfcDomain domain, IConvertible convertible)
        {
            if (domain == null) return true;
            switch (domain.DomainType)
            {
                case DomainType.CodedValue:
                    return ((AfcCodedValueDomain) domain).CodedValues.Any(x => Equals(x.Handle, convertible));
                case DomainType.Range:
                    var rangeDomain = (AfcRangeDomain) domain;
                    return convertible is IComparable comparable && rangeDomain.IsWithinRange(comparable);
                default: throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// DateTimes become whole milliseconds after 1970-01-01, truncated by integer division,
        /// e.g. 1970-01-02 gives 86400000 and earlier dates give negative counts; the DateTime kind
        /// is not considered.
        /// </summary>
        private IConvertible CloneFeatureAttribute(IConvertible value)
        {
            if (value is DateTime dt)
            {
                var epoch = new DateTime(1970, 1, 1);
                return (dt - epoch).Ticks / TimeSpan.TicksPerMillisecond;
            }

            return value;
        }
    }
}
