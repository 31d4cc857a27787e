/*
 * Moves domain definitions between the in-memory domain model, AutoCAD dictionaries and AutoLISP
 * result buffers. WriteToDbDictionary stores each domain in a child dictionary whose key comes
 * from StandardizeDictionaryKey, with Xrecords for the original handle, the field type, the domain
 * type and either coded values or a min/max pair. ToCadDomainDto reads the same Xrecord keys back
 * into a DTO and fills in defaults where a key is missing, so the reader and writer must agree on
 * key names, value order and the field-type encoding. GetDomain and the two buffer builders serve
 * the Lisp commands.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.FeatureLayer;
using ArcGISForAutoCAD.Features;
using ArcGISForCad.Common;
using ArcGISForCad.CommonData;
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Resources.Localization;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace ArcGISForAutoCAD.Domain
{
    public static class DomainExtensions
    {
        //converts name into proper one to use to saving in
        public static InsensitiveComparisonString StandardizeDictionaryKey(this string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return "T";
            }

            name = name.Trim();

            name = AfcFeatureLayer.InvalidCharacters.Aggregate(name, (current, invalidCharacter) => current.Replace(invalidCharacter, '_'));

            // Trimming and one-for-one replacement leave at least one character here; the T prefix
            // counts toward the 128-character limit checked next.
            if (!char.IsLetter(name[0]))
            {
                name = "T" + name;
            }

            // If the remaining name is too long, cut it off.
            if (name.Length > 128)
            {
                name = name.Substring(0, 128);
            }

            return name;
        }

        #region DomainToResultBuffer

        // converts domain definition to a lisp result buffer
        internal static ResultBuffer DomainToResultBuffer(this AfcDomain domain)
        {
            try
            {
                var returnedObject = new ResultBuffer();

                returnedObject.AddDottedPair(LispDataType.Text, Strings.Common_Name, LispDataType.Text, domain.Handle);
                returnedObject.AddDottedPair(LispDataType.Text, Strings.Common_Type, LispDataType.Text, domain.DomainType.ToString());
                returnedObject.AddDottedPair(LispDataType.Text, Strings.Field_FieldType, LispDataType.Text, domain.FieldType.ToString());

                return returnedObject;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exception)
            {
                return new ResultBuffer().AddLispErr(exception.Message);
            }
        }

        /// <summary>
        /// Wraps the values in one Lisp list. A coded value domain gives one pair per code, with
        /// the code in the Lisp type matching the field type and its description as text. A range
        /// domain gives a Min pair and a Max pair. For example, codes 1 Paved and 2 Gravel yield
        /// one pair for 1 with Paved and one for 2 with Gravel.
        /// </summary>
        internal static ResultBuffer DomainValuesToResultBuffer(this AfcDomain domain)
        {
            try
            {
                var returnedObject = new ResultBuffer();

                returnedObject.AddLispListBegin();

                var type = domain.FieldType.ToLispDataType();

                if (domain.DomainType == DomainType.CodedValue)
                {
                    foreach (var value in (domain as AfcCodedValueDomain).CodedValues)
                    {
                        returnedObject.AddDottedPair(type, value.Handle, LispDataType.Text, value.Description);
                    }
                }
                else
                {
                    var dom = domain as AfcRangeDomain;
                    returnedObject.AddDottedPair(LispDataType.Text, Strings.Common_Min, type, dom.Min);
                    returnedObject.AddDottedPair(LispDataType.Text, Strings.Common_Max, type, dom.Max);
                }

                returnedObject.AddLispListEnd();

                return returnedObject;
            }
            catch (Autodesk.AutoCAD.Runtime.Exception exception)
            {
                return new ResultBuffer().AddLispErr(exception.Message);
            }
        }

        #endregion DomainToResultBuffer

        #region CadToDomainDto

        //parses DBDictionaryEntry from cad and converts it to dto it
        public static AfcDomainDto ToCadDomainDto(this DBDictionaryEntry entry, Transaction transaction)
        {
            var mainDictionary = transaction.GetObject(entry.Value, OpenMode.ForRead) as DBDictionary;
            if (mainDictionary == null) return null;

            var type = GetDomainType(mainDictionary, transaction);
            var fieldType = GetFieldType(mainDictionary, transaction);
            var handle = GetDomainHandle(mainDictionary, transaction);

            // GetDomainHandle returns empty when there is no HandleName record, so the dictionary
            // key, which may be the standardized form, serves as the handle instead.
            if (handle == string.Empty)
            {
                handle = entry.Key;
            }

            var domain = new AfcDomainDto
            {
                Handle = handle,
                DomainType = type,
                FieldType = fieldType
            };

            switch (domain.DomainType)
            {
                case DomainType.CodedValue:
                    LoadCodedValues(domain, mainDictionary, transaction);
                    break;

                case DomainType.Range:
                    LoadRange(domain, mainDictionary, transaction);
                    break;
            }

            return domain;
        }

        //retrieves name from dictionary
        private static string GetDomainHandle(this DBDictionary dictionary, Transaction transaction)
        {
            if (!dictionary.Contains("HandleName"))
            {
                return string.Empty;
            }

            return ((Xrecord)transaction.GetObject(dictionary["HandleName"], OpenMode.ForRead))
                .Data
                .GetArgAt(0).Value
                .ToString();
        }

        //retrieves domain type from dictionary
        private static DomainType GetDomainType(this DBDictionary dictionary, Transaction transaction)
        {
            if (!dictionary.Contains("DomainType")) return DomainType.CodedValue;

            switch (((Xrecord)transaction.GetObject(dictionary["DomainType"], OpenMode.ForRead)).Data
                .GetArgAt(0).Value
                .ToString())
            {
                case "CodedValueDomain":
                    return DomainType.CodedValue;

                case "RangeDomain":
                    return DomainType.Range;

                default:
                    return DomainType.CodedValue;
            }
        }

        //retrieves domain field type from dictionary
        private static FieldType GetFieldType(this DBDictionary dictionary, Transaction transaction)
        {
            if (!dictionary.Contains("DomainFieldType")) return FieldType.ID;

            var xrecord = (Xrecord)transaction.GetObject(dictionary["DomainFieldType"], OpenMode.ForRead);
            var list = xrecord.Data.AsArray();

            var res = list[0];
            FieldType type = FieldType.ID;
            if (res.TypeCode == (short)DxfCode.Int32)
            {
                switch ((int)res.Value)
                {
                    case (int)FieldType.Integer:
                    case (int)FieldType.Double:
                    case (int)FieldType.SmallInteger:
                    case (int)FieldType.ID:
                        type = (FieldType)res.Value;
                        break;
                }
            }

            //There are only three subtypes apparently
            var subType = list.Length <= 1 ? new TypedValue() : xrecord.Data.GetArgAt(1);

            if (subType.TypeCode != 170)
            {
                return type;
            }

            if (!(subType.Value is short))
            {
                return type;
            }

            if ((short)subType.Value == 5)
            {
                return FieldType.Single;
            }

            if ((short)subType.Value == 3)
            {
                return FieldType.Short;
            }

            if ((short)subType.Value == 11)
            {
                return FieldType.Long;
            }

            return type;
        }

        //try to load coded values from cad
        private static void LoadCodedValues(this AfcDomainDto dto, DBDictionary dictionary, Transaction transaction)
        {
            if (!dictionary.Contains("CodedValues")) return;

            var strings = (transaction.GetObject(dictionary["CodedValues"], OpenMode.ForRead) as Xrecord)?.Data?
                .AsArray()
                .Select(r => r.Value.ToString());
            if (strings == null) return;

            var isCode = false;
            IConvertible code = string.Empty;
            var description = string.Empty;

            foreach (var value in strings)
            {
                if (isCode)
                {
                    // Parses the stored text as the domain's field type, which ToCadDomainDto set
                    // before calling this.
                    code = AfcField.SafeParseValue(dto.FieldType, value);
                }
                else
                {
                    description = value;
                }

                if (isCode && !dto.CodedValues.ContainsKey(code))
                {
                    dto.CodedValues.Add(code, description);
                }

                isCode = !isCode;
            }
        }

        //try to load max/min pair from cad
        private static void LoadRange(this AfcDomainDto dto, DBDictionary dictionary, Transaction transaction)
        {
            if (!dictionary.Contains("DomainMaximum") || !dictionary.Contains("DomainMinimum")) return;

            var max = (Xrecord)transaction.GetObject(dictionary["DomainMaximum"], OpenMode.ForRead);
            var min = (Xrecord)transaction.GetObject(dictionary["DomainMinimum"], OpenMode.ForRead);

            var maximum = AfcField.ParseValue(dto.FieldType, max.Data.GetArgAt(0).Value.ToString(), null);
            var minimum = AfcField.ParseValue(dto.FieldType, min.Data.GetArgAt(0).Value.ToString(), null);

            dto.Max = maximum as IComparable;
            dto.Min = minimum as IComparable;
        }

        #endregion CadToDomainDto

        /// <summary>
        /// Matches handles ignoring case under the current culture. With no match, First throws and
        /// the catch returns null, which the Lisp commands report as no domains found; any other
        /// exception here also yields null.
        /// </summary>
        internal static AfcDomain GetDomain(this DomainCollection domainCollection, string domainName)
        {
            try
            {
                return domainCollection.Domains.Where(x => string.Equals(x.Handle, domainName, StringComparison.CurrentCultureIgnoreCase)).First();
            }
            catch
            {
                return null;
            }
        }

        #region WriteToDbDictionary

        // trasfers domain definition to cad
        public static void WriteToDbDictionary(this AfcDomain domain,
            DBDictionary parent, Transaction transaction)
        {
            var dictionary = CustomFactory.CreateDBDictionary(parent, (string)StandardizeDictionaryKey(domain.Handle),
                transaction, false);

            var dxf = new Xrecord
            {
                Data = new ResultBuffer().AddDxfString(domain.Handle)
            };
            dictionary.SetAt("HandleName", dxf, transaction);

            var fieldTypeBuffer = new ResultBuffer();
            switch (domain.FieldType)
            {
                case FieldType.Integer:
                case FieldType.Double:
                case FieldType.SmallInteger:
                case FieldType.ID:
                    fieldTypeBuffer.Add(new TypedValue((int)DxfCode.Int32, (int)domain.FieldType));
                    break;

                default:
                    fieldTypeBuffer.Add(new TypedValue((int)DxfCode.Int32,
                        (int)FieldType.ID));
                    break;
            }

            //subtypes
            switch (domain.FieldType)
            {
                case FieldType.Single:
                    fieldTypeBuffer.Add(new TypedValue(170, 5));
                    break;

                case FieldType.Short:
                    fieldTypeBuffer.Add(new TypedValue(170, 3));
                    break;

                case FieldType.Long:
                    fieldTypeBuffer.Add(new TypedValue(170, 11));
                    break;
            }

            var domainFieldType = new Xrecord
            {
                Data = fieldTypeBuffer
            };
            dictionary.SetAt("DomainFieldType", domainFieldType, transaction);

            switch (domain.DomainType)
            {
                case DomainType.CodedValue:
                    (domain as AfcCodedValueDomain).WriteToDbDictionary(dictionary, transaction);
                    break;

                case DomainType.Range:
                    (domain as AfcRangeDomain).WriteToDbDictionary(dictionary, transaction);
                    break;
            }
        }

        //writes range domain to cad
        private static void WriteToDbDictionary(this AfcRangeDomain domain, DBDictionary dict, Transaction transaction)
        {
            var xrecord = new Xrecord
            {
                Data = new ResultBuffer().AddDxfString("RangeDomain")
            };
            dict.SetAt("DomainType", xrecord, transaction);

            var max = new Xrecord
            {
                Data = new ResultBuffer(new TypedValue(FeatureLayerUtils.FieldTypeToDxfCode(domain.FieldType), domain.Max))
            };

            dict.SetAt("DomainMaximum", max, transaction);

            var min = new Xrecord
            {
                Data = new ResultBuffer(new TypedValue(FeatureLayerUtils.FieldTypeToDxfCode(domain.FieldType),
                    domain.Min))
            };

            dict.SetAt("DomainMinimum", min, transaction);
        }

        //writes coded value domain to cad
        private static void WriteToDbDictionary(this AfcCodedValueDomain domain, DBDictionary dict, Transaction transaction)
        {
            var xrecord = new Xrecord
            {
                Data = new ResultBuffer().AddDxfString("CodedValueDomain")
            };

            dict.SetAt("DomainType", xrecord, transaction);

            var buffer = new ResultBuffer();

            foreach (var s in domain.CodedValues.Where(cv => !cv.Handle.Equals(domain.FauxNull.Handle)).SelectMany(cv =>
                         new List<string> { cv.Description, cv.Handle.ToString(CultureInfo.InvariantCulture) }))
            {
                buffer.AddDxfString(s);
            }

            var xr = new Xrecord
            {
                Data = buffer
            };

            dict.SetAt("CodedValues", xr, transaction);
        }

        #endregion WriteToDbDictionary
    }
}
