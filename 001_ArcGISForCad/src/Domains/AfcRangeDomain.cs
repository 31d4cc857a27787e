/*
 * Holds an inclusive minimum and maximum for a field and tests values against them. It converts to
 * and from AfcDomainDto through DeepClone and the DTO constructor.
 */
using System;
using ArcGISForCad.Layers.FeatureLayers;
using Newtonsoft.Json;

namespace ArcGISForCad.Domains
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AfcRangeDomain : AfcDomain
    {
        [Obsolete]
        internal AfcRangeDomain(string handle, IComparable min, IComparable max,
            FieldType fieldType = FieldType.Integer) : base(handle, fieldType)
        {
            if (handle == null)
            {
                throw new ArgumentException("handle is null");
            }

            // Orders the bounds so Min is never above Max: arguments (10, 2) give Min 2 and Max
            // 10.
            if (min.CompareTo(max) < 0)
            {
                Min = min;
                Max = max;
            }
            else
            {
                Max = min;
                Min = max;
            }
        }

        /// <summary>
        /// GUID fields are stored as Text. Text, and any type not listed in the switch, leaves Min
        /// and Max null. The bounds are converted to the field's type but not reordered.
        /// </summary>
        internal AfcRangeDomain(AfcDomainDto dto) :
            base(dto.Handle, dto.FieldType == FieldType.Text || dto.FieldType == FieldType.GUID
                ? FieldType.Text
                : dto.FieldType)
        {
            switch (FieldType)
            {
                case FieldType.Short:
                    Min = Convert.ToInt16(dto.Min);
                    Max = Convert.ToInt16(dto.Max);
                    break;
                case FieldType.Integer:
                    Min = Convert.ToInt32(dto.Min);
                    Max = Convert.ToInt32(dto.Max);
                    break;
                case FieldType.Float:
                    Min = Convert.ToSingle(dto.Min);
                    Max = Convert.ToSingle(dto.Max);
                    break;
                case FieldType.Double:
                    Min = Convert.ToDouble(dto.Min);
                    Max = Convert.ToDouble(dto.Max);
                    break;
                case FieldType.DateTime:
                    Min = Convert.ToDateTime(dto.Min);
                    Max = Convert.ToDateTime(dto.Max);
                    break;
            }
        }

        public override DomainType DomainType => DomainType.Range;
        [JsonProperty("min")]
        public IComparable Min { get; }
        [JsonProperty("max")]
        public IComparable Max { get; }

        /// <summary>
        ///     Method to test whether a value is within the valid range for this attribute
        ///     value must be IComparable, defined as:
        /// </summary>
        /// <param name="value">
        ///     Implmeneted in types where an ordering comparison makes sense such as a
        ///     Number or DateTime
        /// </param>
        /// <returns>true or false</returns>
        public bool IsWithinRange(IComparable value)
        {
            if (value == null)
            {
                return false;
            }

            // Both ends are inclusive: with Min 1 and Max 10, both 1 and 10 pass and 11 fails. The
            // value must be comparable with the stored bound type.
            return Min.CompareTo(value) <= 0 && Max.CompareTo(value) >= 0;
        }

        public override AfcDomainDto DeepClone()
        {
            // Min and Max are handed over as the same references, while the handle is copied.
            return new AfcDomainDto
            {
                DomainType = DomainType,
                FieldType = FieldType,
                Handle = string.Copy(Handle),
                Min = Min,
                Max = Max
            };
        }
    }
}
