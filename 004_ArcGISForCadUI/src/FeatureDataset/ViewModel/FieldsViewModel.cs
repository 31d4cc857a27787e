using System;
using System.Globalization;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    /// <summary>
    /// A list of Fields as a subset of each layers fields
    /// </summary>
    internal class FieldsViewModel : FeatureDatasetViewModelBase<IAfcField>, IComparable<FieldsViewModel>, IComparable,
        IEquatable<FieldsViewModel>
    {
        #region Fields

        /// <summary>
        /// This is used to give a unique hash to new instances,
        /// since all new fields must have various fields that are 
        /// default values
        /// </summary>
        private readonly Guid _guid;

        /// <summary>
        /// Holds the value for <see cref="CurrentValue"/>
        /// </summary>
        private IConvertible? _currentValue;

        /// <summary>
        /// Holds the value of <see cref="FieldLength"/>
        /// </summary>
        private int _fieldLength;

        /// <summary>
        /// Holds the value for <see cref="FieldType"/>
        /// </summary>
        private FieldType _fieldType;


        /// <summary>
        /// Holds the value of <see cref="Name"/>
        /// </summary>
        private string _name;

        /// <summary>
        /// Holds the value of <see cref="ReadOnly"/>
        /// </summary>
        private bool _readOnly;

        /// <summary>
        /// Holds the initial field length, so we can determine if it can be larger than the pre-existing field length. 
        /// This value should only be determined at construction.
        /// </summary>
        private readonly int _initialFieldLength;

        /// <summary>
        /// Determines if the value is a valid URL
        /// </summary>
        private bool _isUrl;

        #endregion


        #region Constructors

        /// <summary>
        /// Constructor for the field view model
        /// </summary>
        /// <param name="baseObject">A Field <seealso cref="IAfcField"/> from the <seealso cref="AfcResultDataset"/></param>
        public FieldsViewModel(IAfcField baseObject, bool readOnly, bool isTypeField) : base(baseObject)
        {
            // Gives each instance its own hash, because new fields all start with the same default
            // name, type and value.
            _guid = Guid.NewGuid();
            IsNewField = baseObject is AfcFieldDto;

            Editable = Field.Editable;
            _name = Field.FieldName;
            _currentValue = baseObject.DefaultValue;
            _fieldType = Field.FieldType;
            _fieldLength = Field.FieldLength;
            _initialFieldLength = Field.FieldLength;
            _readOnly = readOnly;
            IsTypeField = isTypeField;
        }

        /// <summary>
        /// Allows setting the current value on initialize
        /// </summary>
        public FieldsViewModel(IAfcField baseObject, bool readOnly, bool isTypeField, IConvertible? currentValue, bool validateUrl = true) :
            this(baseObject, readOnly, isTypeField)
        {
            // A null value keeps the field's default value from the base constructor.
            if (currentValue != null)
            {
                _currentValue = currentValue;
            }

            // The URL check runs only for text fields, and callers can skip it with validateUrl.
            if (baseObject.FieldType == FieldType.Text && validateUrl)
            {
                _determineUrlStatus();
            }
        }

        private void _determineUrlStatus()
        {
            // Only absolute URIs count. A null value gives false.
            IsUrl = Uri.TryCreate(CurrentValue?.ToString(CultureInfo.InvariantCulture), UriKind.Absolute,
                out var result);
        }

        /// <summary>
        /// A new field's name, type and length can always be changed, whatever the field's own
        /// Editable flag says.
        /// </summary>
        public bool CanEditField => IsNewField || Editable;

        public bool CanEditValue => !ReadOnly;

        public bool IsTypeField { get; }

        #endregion

        #region Properties

        /// <summary>
        /// Gets or sets the current value of this field
        /// </summary>
        public IConvertible? CurrentValue
        {
            get => _currentValue;
            set
            {
                // Without a faux null, only text and GlobalID fields can be cleared. Blank or null
                // input on any other type is silently dropped.
                if (!HasFauxNull && FieldType != FieldType.Text && FieldType != FieldType.GlobalID)
                {
                    if (string.IsNullOrWhiteSpace(value?.ToString(CultureInfo.InvariantCulture))) return;
                }

                // If we are a GUID, force validate that it's a valid GUID under the hood.
                // Except... explicitely user entered values null OR empty string.
                if (FieldType == FieldType.GlobalID && value != null && value.ToString(CultureInfo.InvariantCulture).Length > 0)
                {
                    if (!Guid.TryParse(value.ToString(CultureInfo.InvariantCulture), out var result))
                    {
                        // Text that does not parse as a GUID is ignored, and the previous value
                        // stays.
                        return;
                    }

                    // Stored in braced upper-case form, such as
                    // "{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}", whatever form the user typed.
                    _currentValue = result.ToString("B").ToUpper();
                    return;
                }


                if (!Set(nameof(CurrentValue), ref _currentValue, value)) return;

                if (FieldType == FieldType.Text)
                {
                    _determineUrlStatus();
                }
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field can be edited.
        /// </summary>
        public bool Editable
        {
            get;
        }

        /// <summary>
        /// Gets the underlying field
        /// </summary>
        public IAfcField Field => Instance;

        /// <summary>
        /// Gets the length of each field. Only valid for <see cref="FieldType.Text"/> and 
        /// <see cref="FieldType.GlobalID"/> 
        /// </summary>
        public int FieldLength
        {
            get => _fieldLength;
            set
            {
                if (!CanEditField) return;
                // An initial length of -1 means no upper limit. Otherwise a text field may shrink
                // but never grow past its existing length.
                if (FieldType == FieldType.Text && _initialFieldLength !=-1)
                {
                    // Do not allow extending the field length. That is defined upstream in the DLL!
                    if (value > _initialFieldLength)
                    {
                        return;
                    }
                }

                // Only lengths that CalculateFieldLengthForType returns unchanged for this type
                // are accepted. Any other value is rejected rather than adjusted.
                if (AfcField.CalculateFieldLengthForType(value, FieldType) != value)
                {
                    return;
                }
                if (!Set(nameof(FieldLength), ref _fieldLength, value)) return;
                // The underlying field is updated only when the length actually changed.
                Field.FieldLength = FieldLength;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this field has a faux null
        /// </summary>
        public bool HasFauxNull => (Field.Domain as AfcCodedValueDomain)?.FauxNull != null;

        /// <summary>
        /// Gets a value indicating that the field has been marked as new, not 
        /// part of the database
        /// </summary>
        public bool IsNewField { get; }

        public bool IsUrl
        {
            get => _isUrl;
            set => Set(nameof(IsUrl), ref _isUrl, value);
        }

        /// <summary>
        /// Gets or sets a value indicating whether the field is read only
        /// </summary>
        public bool ReadOnly
        {
            get => _readOnly;
            set
            {
                if (!CanEditField) return;
                // The read-only state of the type field is fixed.
                if (IsTypeField) return;
                if (!Set(nameof(ReadOnly), ref _readOnly, value)) return;
                Field.ReadOnly = value;
            }
        }

        /// <summary>
        /// Gets or sets the type of a field
        /// </summary>
        public FieldType FieldType
        {
            get => _fieldType;
            set
            {
                // IsNewField is set only when the field was constructed from an AfcFieldDto, which
                // is what makes the casts below valid.
                if (!IsNewField) return;
                if (!Set(nameof(FieldType), ref _fieldType, value)) return;
                ((AfcFieldDto) Field).FieldType = value;
                // This also sets the field length default value
                ((AfcFieldDto) Field).DefaultValue = AfcField.DefaultTypeValue(((AfcFieldDto) Field).FieldType);
                // Re-read after the default is assigned, because that step also resets the field
                // length. The backing fields are written directly, so the length and value setter
                // rules are not applied to these defaults.
                _fieldLength = Field.FieldLength;
                _currentValue = Field.DefaultValue;
                Notify(nameof(FieldLength));
                Notify(nameof(CurrentValue));
            }
        }

        /// <summary>
        /// Gets or sets the name of a field
        /// </summary>
        public string Name
        {
            get => _name;
            set
            {
                if (!IsNewField) return;
                if (!Set(nameof(Name), ref _name, value)) return;
                ((AfcFieldDto) Field).FieldName = value;
            }
        }

        #endregion

        #region Methods

        public static int CompareConvertibleValues(IConvertible val1, IConvertible val2)
        {
            // A null value sorts before any non-null value, and two nulls are equal.
            if (val1 == null) return val2 == null ? 0 : -1;
            if (val2 == null) return 1;
            // Both values must be of the same comparable type. Primitive CompareTo throws an
            // ArgumentException for a different type.
            return ((IComparable) val1).CompareTo(val2);
        }

        #endregion

        /// <inheritdoc />
        public int CompareTo(FieldsViewModel? other)
        {
            if (other != null)
            {
                return CompareConvertibleValues(CurrentValue, other.CurrentValue);
            }

            // A null instance sorts before this one.
            return 1;
        }

        /// <inheritdoc />
        public int CompareTo(object? obj)
        {
            if (obj == null)
            {
                return 1;
            }

            if (obj is FieldsViewModel other)
            {
                return CompareTo(other);
            }

            // Only other FieldsViewModel instances can be compared.
            throw new ArgumentException("Object is not a FieldsViewModel");
        }

        /// <inheritdoc />
        public bool Equals(FieldsViewModel? other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Equality rests on the per-instance Guid hash, so a second view model built over the
            // same field is not equal to this one.
            return Equals(GetHashCode(), other.GetHashCode());
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            return obj.GetType() == GetType() && Equals((FieldsViewModel) obj);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return _guid.GetHashCode();
        }
    }
}
