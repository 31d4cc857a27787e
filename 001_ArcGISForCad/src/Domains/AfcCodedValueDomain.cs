/*
 * Holds a domain of allowed codes, each paired with a description. Both constructors fill the
 * codes and then add a placeholder "faux null" entry whose code is unused and whose description is
 * a single space, so a null choice gets a slot in the list. DeepClone leaves that placeholder out
 * of the DTO, and the DTO constructor generates a fresh one, so a round trip does not carry the
 * old one forward. Lookups go both ways, from description to code and from code to description.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcGISForCad.Common.FeatureLayer;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Newtonsoft.Json;

namespace ArcGISForCad.Domains
{
    [JsonObject(MemberSerialization.OptIn)]
    public class AfcCodedValueDomain : AfcDomain
    {
        public UniqueCollection<IConvertible, AfcCodedValue> CodedValues { get; } =
            new UniqueCollection<IConvertible, AfcCodedValue>();

        /// <summary>
        /// A null dictionary returns before GenerateFauxNull, so such a domain starts with no codes
        /// and no placeholder.
        /// </summary>
        [Obsolete]
        internal AfcCodedValueDomain(string handle,
            IDictionary<IConvertible, string> codedValues = null,
            FieldType fieldType = FieldType.Integer) : base(handle, fieldType)
        {
            if (codedValues == null)
            {
                return;
            }

            foreach (var pair in codedValues)
            {
                AddCodedValue(pair.Key, pair.Value);
            }

            GenerateFauxNull();
        }

        internal AfcCodedValueDomain(AfcDomainDto dto) : base(dto.Handle, dto.FieldType)
        {
            foreach (var pair in dto.CodedValues)
            {
                AddCodedValue(pair.Key, pair.Value);
            }

            GenerateFauxNull();
        }

        public override DomainType DomainType => DomainType.CodedValue;

        [JsonProperty("codedValuesCount")]
        public int CodedValuesCount => CodedValues.Count;

        [JsonProperty("codedValues")]
        private List<AfcCodedValue> CodedValue => (List<AfcCodedValue>) CodedValues;

        // Faux null handling
        public AfcCodedValue FauxNull { get; private set; }

        /// <summary>
        /// Clears FauxNull first; if no free code is found, or the field type is not handled, it
        /// stays null.
        /// </summary>
        public void GenerateFauxNull()
        {
            //find an unused faux value of the appropriate type
            FauxNull = null;

            switch (FieldType)
            {
                case FieldType.Text:
                    // Text tries "null", then the empty string, then "1" through "255", taking the
                    // first handle no code uses. If all of them are taken, no placeholder is
                    // added.
                    var strTestVal = "null";
                    if (!CodedValues.Any(v => v.Handle.Equals(strTestVal)))
                    {
                        FauxNull = new AfcCodedValue(strTestVal, " ");
                        CodedValues.InsertObject(FauxNull);
                        return;
                    }

                    strTestVal = "";
                    if (!CodedValues.Any(v => v.Handle.Equals(strTestVal)))
                    {
                        FauxNull = new AfcCodedValue(strTestVal, " ");
                        CodedValues.InsertObject(FauxNull);
                        return;
                    }
                    else
                    {
                        for (var i = 1; i <= byte.MaxValue; i++)
                        {
                            strTestVal = Convert.ToString(i);
                            if (!CodedValues.Any(v => v.Handle.Equals(strTestVal)))
                            {
                                FauxNull = new AfcCodedValue(strTestVal, " ");
                                CodedValues.InsertObject(FauxNull);
                                return;
                            }
                        }
                    }

                    break;
                case FieldType.Integer:
                    // Counts down from 0 to the first unused code: codes {0, -1, 5} give -2.
                    var intVal = 0;
                    while (CodedValues.Any(v => v.Handle.Equals(intVal)))
                    {
                        intVal--;
                    }

                    FauxNull = new AfcCodedValue(intVal, " ");
                    CodedValues.InsertObject(FauxNull);

                    break;
                case FieldType.Short:
                    short shortVal = 0;
                    while (CodedValues.Any(v => v.Handle.Equals(shortVal)))
                    {
                        shortVal--;
                    }

                    FauxNull = new AfcCodedValue(shortVal, " ");
                    CodedValues.InsertObject(FauxNull);

                    break;
                // Float fields also get a double placeholder, found by the same countdown.
                case FieldType.Float:
                case FieldType.Double:
                    var doubleVal = 0d;
                    while (CodedValues.Any(v => v.Handle.Equals(doubleVal)))
                    {
                        doubleVal--;
                    }

                    FauxNull = new AfcCodedValue(doubleVal, " ");
                    CodedValues.InsertObject(FauxNull);

                    break;
                case FieldType.DateTime:
                    // The date placeholder is added without checking for an existing code with
                    // that date.
                    FauxNull = new AfcCodedValue(new DateTime(1970, 1, 1), " ");
                    CodedValues.InsertObject(FauxNull);
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Skips the entry whose handle equals FauxNull's, so the DTO holds only real codes.
        /// </summary>
        public override AfcDomainDto DeepClone()
        {
            var dto = new AfcDomainDto
            {
                DomainType = DomainType.CodedValue,
                FieldType = FieldType,
                Handle = string.Copy(Handle)
            };
            foreach (var codedValue in CodedValues)
            {
                if (FauxNull == null || !Equals(codedValue.Handle, FauxNull.Handle))
                {
                    dto.CodedValues.Add(codedValue.Handle, codedValue.Description);
                }
            }

            return dto;
        }

        public bool AddCodedValue(IConvertible code, string description)
        {
            return CodedValues.InsertObject(new AfcCodedValue(code, description));
        }

        public bool DeleteCodedValue(IConvertible code)
        {
            return CodedValues.RemoveObject(code);
        }

        /// <summary>
        /// Reverse lookup by exact ordinal match on description. The first match wins, so a single
        /// space can return the placeholder.
        /// </summary>
        public IConvertible GetCodedValue(string value)
        {
            foreach (var cv in CodedValues)
            {
                if (string.CompareOrdinal(cv.Description, value) == 0)
                {
                    return cv.Handle;
                }
            }

            return null;
        }

        /// <summary>
        /// Uses the given code's own Equals, so its type must match the stored handle: a boxed
        /// short 1 does not equal an int 1.
        /// </summary>
        public string GetDescription(IConvertible code)
        {
            if (code == null)
            {
                return null;
            }

            foreach (var cv in CodedValues)
            {
                if (code.Equals(cv.Handle))
                {
                    return cv.Description;
                }
            }

            return null;
        }
    }
}
