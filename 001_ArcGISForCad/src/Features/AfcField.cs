/*
 * Describes one attribute field (name, type, length, default value, optional domain) and supplies
 * static helpers that turn loose IConvertible input into the value type a field type expects.
 * FieldType and FieldLength are coupled: setting either runs CalculateFieldLengthForType, so
 * text-like types get a bounded length and other types get -1. ParseValue throws on input it
 * cannot convert, and CanParseValue and SafeParseValue wrap it to return false or a type default
 * instead. AfcFieldDto is a settable counterpart with the same length rules, seeded from a lazily
 * built prototype, and both classes' DeepClone return one.
 */
using System;
using System.Globalization;
using ArcGISForCad.App;
using ArcGISForCad.Common;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Newtonsoft.Json;

namespace ArcGISForCad.Features
{
    /// <summary>
    /// OptIn means only members marked JsonProperty are written: default value, domain name, field
    /// type and read-only flag; name, length and the other flags are not.
    /// </summary>
    [JsonObject(MemberSerialization.OptIn)]
    public class AfcField : IHandle<InsensitiveComparisonString>, IAfcField, IDeepCloneable<AfcFieldDto>
    {
        /// <summary>
        /// Upper bound that CalculateFieldLengthForType applies to Text and DateTime lengths.
        /// </summary>
        public const int MaxFieldLength = 254;

        public const int MaxFieldNameLength = 128;

        /// <summary>
        /// Holds only a domain whose FieldType matches this field, or null; see the Domain setter.
        /// </summary>
        private IAfcDomain _domain;

        /// <summary>
        /// -1 means no length applies, which is what every non-text-like type gets.
        /// </summary>
        private int _fieldLength = -1;

        private FieldType _fieldType;

        /// <summary>
        /// FieldType is assigned before FieldLength, DefaultValue and Domain because all three are
        /// checked or converted against it. Persisted fields get their name standardized; others
        /// keep the template name as given. The default goes through SafeParseValue, so an
        /// unparsable template default becomes the type default instead of throwing.
        /// </summary>
        [JsonConstructor]
        internal AfcField(IAfcField fieldTemplate)
        {
            ShouldPersist = fieldTemplate.ShouldPersist;
            FieldName = ShouldPersist ? AfcFeatureLayer.StandardizeName(fieldTemplate.FieldName) : fieldTemplate.FieldName;
            FieldType = fieldTemplate.FieldType;
            FieldLength = fieldTemplate.FieldLength;
            DefaultValue = SafeParseValue(FieldType, fieldTemplate.DefaultValue);
            ReadOnly = fieldTemplate.ReadOnly;
            Editable = fieldTemplate.Editable;
            // Silently ignored when the template's domain has a different FieldType, leaving the
            // field without a domain.
            Domain = fieldTemplate.Domain;
            SortOrder = fieldTemplate.SortOrder;
        }

        /// <summary>
        ///     Gets or sets the default value.
        /// </summary>
        /// <value>
        ///     The default value.
        /// </value>
        [JsonProperty("defaultValue")]
        public IConvertible DefaultValue { get; set; }

        public IAfcDomain Domain
        {
            get { return _domain; }
            // A null value always clears the domain; a mismatched type leaves the previous domain
            // in place without any error.
            set
            {
                if (value == null || FieldType == value.FieldType)
                {
                    _domain = value;
                }
            }
        }

        /// <summary>
        /// Serialized as the domain handle, or an empty string when there is no domain.
        /// </summary>
        [JsonProperty("domain")]
        public string DomainName
        {
            get { return Domain?.Handle ?? string.Empty; }
        }

        /// <summary>
        ///     Gets a value indicating whether this <see cref="AfcField" /> is editable.
        /// </summary>
        /// <value>
        ///     <c>true</c> if editable; otherwise, <c>false</c>.
        /// </value>
        public bool Editable { get; }

        public int FieldLength
        {
            get { return _fieldLength; }
            // Clamped against the current type, e.g. Text with 300 stores 254 and Integer with 50
            // stores -1.
            set { _fieldLength = CalculateFieldLengthForType(value, FieldType); }
        }

        /// <summary>
        ///     Gets the type of the field.
        /// </summary>
        /// <value>
        ///     The type of the field.
        /// </value>
        [JsonProperty("fieldType")]
        public FieldType FieldType
        {
            get { return _fieldType; }
            // Changing the type recomputes the stored length, e.g. switching from Integer (-1) to
            // Text yields 254.
            private set
            {
                _fieldType = value;
                _fieldLength = CalculateFieldLengthForType(_fieldLength, _fieldType);
            }
        }

        /// <summary>
        ///     Gets the name of the field.
        /// </summary>
        /// <value>
        ///     The name of the field.
        /// </value>
        public InsensitiveComparisonString FieldName { get; }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="AfcField" /> is read-only.
        /// </summary>
        /// <value>
        ///     <c>true</c> if read-only; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty("readOnly")]
        public bool ReadOnly { get; set; }

        /// <summary>
        ///     Gets or sets a value indicating whether this <see cref="AfcField" /> should persist writing.
        /// </summary>
        /// <value>
        ///     <c>true</c> if should persist; otherwise, <c>false</c>.
        /// </value>
        public bool ShouldPersist { get; set; }

        /// <summary>
        ///     Gets or sets the sort order.
        /// </summary>
        /// <value>
        ///     The sort order.
        /// </value>
        public int SortOrder { get; set; }

        /// <summary>
        /// GUID is always 38. For Text and DateTime, a positive suggestion is capped at 254 and
        /// zero or negative becomes 254, e.g. Text 100 gives 100 and DateTime -1 gives 254. Every
        /// other type gets -1.
        /// </summary>
        public static int CalculateFieldLengthForType(int suggestedLength, FieldType fieldType)
        {
            switch (fieldType)
            {
                case FieldType.Text:
                case FieldType.DateTime:
                case FieldType.GUID:
                {
                    if (fieldType == FieldType.GUID)
                        return 38;

                    return suggestedLength > 0 ? Math.Min(suggestedLength, MaxFieldLength) : MaxFieldLength;
                }
                default:
                {
                    return -1;
                }
            }
        }

        /// <summary>
        /// Null is rejected, and an empty string is rejected for types other than Text and GUID.
        /// Anything else is tested by running ParseValue without a length and reporting whether it
        /// threw.
        /// </summary>
        public static bool CanParseValue(FieldType type, IConvertible convertible)
        {
            if (convertible == null)
                return false;

            if (type != FieldType.Text && type != FieldType.GUID) // Guid edits through the WBS can use empty strings.
            {
                if (string.IsNullOrEmpty(convertible.ToString(CultureInfo.InvariantCulture)))
                    return false;
            }

            try
            {
                ParseValue(type, convertible);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Fallback values used when parsing fails or a value is empty. DateTime falls back to
        /// 1970-01-01, GUID to DBNull rather than an empty string, and an unlisted type throws.
        /// </summary>
        public static IConvertible DefaultTypeValue(FieldType type)
        {
            switch (type)
            {
                case FieldType.Text:
                    return string.Empty;
                case FieldType.Short:
                    return (short) 0;
                case FieldType.Integer:
                    return 0;
                case FieldType.Float:
                    return 0f;
                case FieldType.Double:
                    return 0d;
                case FieldType.DateTime:
                    return new DateTime(1970, 1, 1);
                case FieldType.GUID:
                    return DBNull.Value;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Maps CLR type codes to field types: unsigned and 64-bit integers collapse to Integer,
        /// Decimal to Double, and anything unmatched (e.g. Boolean or Char) to Text. The argument
        /// must be non-null because GetTypeCode is called on it directly.
        /// </summary>
        public static FieldType GetFieldType(IConvertible convertible)
        {
            switch (convertible.GetTypeCode())
            {
                case TypeCode.Int16:
                case TypeCode.UInt16:
                    return FieldType.Short;
                case TypeCode.Int32:
                case TypeCode.UInt32:
                case TypeCode.Int64:
                case TypeCode.UInt64:
                    return FieldType.Integer;
                case TypeCode.Single:
                    return FieldType.Float;
                case TypeCode.Double:
                case TypeCode.Decimal:
                    return FieldType.Double;
                case TypeCode.DateTime:
                    return FieldType.DateTime;
                case TypeCode.String:
                    return FieldType.Text;
                default:
                    return FieldType.Text;
            }
        }

        /// <summary>
        /// Numeric types convert with the session culture and can throw, e.g. 40000 to Short
        /// overflows and "abc" to Integer fails to parse. Text is truncated only when fieldLength
        /// is positive; a null fieldLength compares false, so the whole string is returned.
        /// </summary>
        public static IConvertible ParseValue(FieldType type, IConvertible convertible, int? fieldLength = null)
        {
            if (convertible == null)
                return null;
            switch (type)
            {
                case FieldType.Text:
                    var textResult = convertible.ToString(AfcSession.CurrentSession.CurrentCulture);
                    return fieldLength > 0 ? textResult.Truncate(fieldLength.Value) : textResult;

                case FieldType.Short:
                    return convertible.ToInt16(AfcSession.CurrentSession.CurrentCulture);
                case FieldType.Integer:
                    return convertible.ToInt32(AfcSession.CurrentSession.CurrentCulture);
                case FieldType.Float:
                    return convertible.ToSingle(AfcSession.CurrentSession.CurrentCulture);
                case FieldType.Double:
                    return convertible.ToDouble(AfcSession.CurrentSession.CurrentCulture);
                case FieldType.DateTime:
                    if (convertible.GetTypeCode() == TypeCode.DateTime) return (DateTime) convertible;
                    // Numbers of these three type codes are taken as milliseconds after
                    // 1970-01-01, e.g. 86400000 gives 1970-01-02; Single, Decimal and Int16 are
                    // not listed and fall through to the throw.
                    if (convertible.GetTypeCode() == TypeCode.Double || convertible.GetTypeCode() == TypeCode.Int32 || convertible.GetTypeCode() == TypeCode.Int64)
                        return new DateTime(1970, 1, 1).AddMilliseconds(convertible.ToDouble(CultureInfo.InvariantCulture));

                    if (convertible.GetTypeCode() == TypeCode.String)
                    {
                        var str = convertible as string;

                        // A string is first tried as invariant-culture date text, then as a
                        // millisecond count; double.TryParse without a provider uses the current
                        // thread culture.
                        if (DateTime.TryParse(str, CultureInfo.InvariantCulture, DateTimeStyles.None, out var result))
                            return result;

                        if (double.TryParse(str, out var jsDoubleStr))
                            return new DateTime(1970, 1, 1).AddMilliseconds(jsDoubleStr);
                    }

                    // Any DateTime input not handled above ends here, with "type" as the exception
                    // message.
                    throw new ArgumentException(nameof(type));
                case FieldType.GUID:
                    // GUID text is kept as-is; only an empty result becomes DBNull, matching
                    // DefaultTypeValue.
                    var guidResult = convertible.ToString(AfcSession.CurrentSession.CurrentCulture);

                    if (guidResult.Length == 0)
                        return DBNull.Value;

                    return guidResult;
                default:
                    throw new ArgumentOutOfRangeException(nameof(type), type, null);
            }
        }

        /// <summary>
        /// Null passes through as null. For types other than Text an empty string, and for any
        /// listed type a parse failure, becomes the type default, e.g. Integer with "abc" gives 0.
        /// An unlisted type still throws from DefaultTypeValue.
        /// </summary>
        public static IConvertible SafeParseValue(FieldType type, IConvertible convertible)
        {
            if (convertible == null)
                return null;

            if (convertible is string s && type != FieldType.Text)
            {
                if (string.IsNullOrEmpty(s))
                    return DefaultTypeValue(type);
            }

            try
            {
                return ParseValue(type, convertible);
            }
            catch (Exception)
            {
                return DefaultTypeValue(type);
            }
        }

        /// <summary>
        /// The DTO's setters reapply the length rules; FieldType is assigned before FieldLength so
        /// the copied length is checked against the copied type. The domain is carried only by
        /// name.
        /// </summary>
        public AfcFieldDto DeepClone()
        {
            return new AfcFieldDto
            {
                FieldName = (InsensitiveComparisonString) string.Copy(FieldName),
                FieldType = FieldType,
                DefaultValue = DefaultValue,
                FieldLength = FieldLength,
                ReadOnly = ReadOnly,
                DomainName = string.Copy(DomainName),
                Editable = Editable,
                ShouldPersist = ShouldPersist,
                SortOrder = SortOrder
            };
        }

        /// <summary>
        /// Equal when name, type and domain name (ignoring case) match; default value, length and
        /// flags are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            var other = obj as AfcField;
            return other != null && FieldName.Equals(other.FieldName) && FieldType == other.FieldType && DomainName.Equals(other.DomainName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            // Sums the hash codes of the three members that Equals compares.
            return FieldName.GetHashCode() + FieldType.GetHashCode() + DomainName.GetHashCode();
        }

        public override string ToString()
        {
            return FieldName;
        }

        public InsensitiveComparisonString Handle => FieldName;
    }

    /// <summary>
    /// Settable form of a field, used as a clone target and template. Domain is always null; the
    /// domain is referenced only by DomainName.
    /// </summary>
    public class AfcFieldDto : IAfcField, IDeepCloneable<AfcFieldDto>
    {
        /// <summary>
        /// Prototype created on first access through DefaultDto and reused afterwards.
        /// </summary>
        private static AfcFieldDto _defaultDto;

        private int _fieldLength;

        private FieldType _fieldType;

        /// <summary>
        /// Copies each value from the prototype, so a new DTO starts as an editable, persisted
        /// Integer field named "FieldName" with length -1 and default 0. SortOrder is not copied
        /// and stays 0.
        /// </summary>
        public AfcFieldDto()
        {
            FieldName = (InsensitiveComparisonString) string.Copy(DefaultDto.FieldName);
            FieldType = DefaultDto.FieldType;
            DomainName = string.Copy(DefaultDto.DomainName);
            DefaultValue = DefaultDto.DefaultValue;
            ReadOnly = DefaultDto.ReadOnly;
            FieldLength = DefaultDto.FieldLength;
            Editable = DefaultDto.Editable;
            ShouldPersist = DefaultDto.ShouldPersist;
        }

        /// <summary>
        /// The unused parameter only gives the prototype constructor a separate signature.
        /// </summary>
        private AfcFieldDto(bool ignoreMe)
        {
            FieldName = "FieldName";
            FieldType = FieldType.Integer;
            DomainName = string.Empty;
            DefaultValue = 0;
            ReadOnly = false;
            // _fieldLength starts at 0, so this is a change, and the clamp against Integer stores
            // -1.
            FieldLength = -1;
            Editable = true;
            ShouldPersist = true;
        }

        public IConvertible DefaultValue { get; set; }

        public IAfcDomain Domain => null;

        public string DomainName { get; set; }

        public bool Editable { get; set; }

        public int FieldLength
        {
            get => _fieldLength;
            set
            {
                // Skips recalculation when the value is unchanged.
                if (_fieldLength == value)
                    return;

                _fieldLength = AfcField.CalculateFieldLengthForType(value, FieldType);
            }
        }

        public FieldType FieldType
        {
            get => _fieldType;
            set
            {
                // As in AfcField, a type change recomputes the stored length against the new type.
                if (_fieldType == value)
                    return;

                _fieldType = value;
                _fieldLength = AfcField.CalculateFieldLengthForType(_fieldLength, _fieldType);
            }
        }

        public InsensitiveComparisonString FieldName { get; set; }

        public bool ReadOnly { get; set; }

        public int SortOrder { get; set; }

        public bool ShouldPersist { get; set; }

        private static AfcFieldDto DefaultDto => _defaultDto ?? (_defaultDto = new AfcFieldDto(true));

        /// <summary>
        /// FieldType is set before FieldLength so the copied length survives the clamp, e.g. Text
        /// with 100 stays 100 instead of becoming 254.
        /// </summary>
        public AfcFieldDto DeepClone()
        {
            return new AfcFieldDto
            {
                FieldName = (InsensitiveComparisonString) string.Copy(FieldName),
                FieldType = FieldType,
                DomainName = string.Copy(DomainName),
                DefaultValue = DefaultValue,
                ReadOnly = ReadOnly,
                FieldLength = FieldLength,
                Editable = Editable,
                ShouldPersist = ShouldPersist,
                SortOrder = SortOrder
            };
        }
    }
}
