/*
 * Stores a field definition as an Xrecord under the field name in a DBDictionary, and rebuilds an
 * AfcFieldDto from such a record. ToResultBuffer lays out the values and ToFieldDto reads the same
 * layout back. The type's group code with the default value comes first. Then come an optional 170
 * type marker, a length, read-only and non-editable text flags, the sort order under code 91, and
 * possibly a hard pointer to a domain dictionary. WriteToDbDictionary adds that pointer when the
 * domain exists under ESRI_DOMAINS, and reading follows it only when a transaction is given.
 * ToLispDataType maps field types to Lisp types.
 */
using System;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Domain;
using ArcGISForCad.Common;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.FeatureLayer;

namespace ArcGISForAutoCAD.Features
{
    public static class FieldExtensions
    {
        /// <summary>
        /// Save the field to the feature data dictionary.
        /// </summary>
        /// <param name="field">Field object.</param>
        public static void WriteToDbDictionary(this IAfcField field, DBDictionary dict, Transaction transaction)
        {
            // Does nothing, silently, for a null argument or a field not marked to persist.
            if (field == null || dict == null || transaction == null || !field.ShouldPersist)
                return;

            var resBuf = ToResultBuffer(field);

            // A domain is linked only if the named objects dictionary has an ESRI_DOMAINS
            // dictionary that holds the standardized domain name; otherwise the field is saved
            // without a domain pointer.
            if (!string.IsNullOrEmpty(field.DomainName))
            {
                var domainsDict = (DBDictionary)transaction.GetObject(dict.Database.NamedObjectsDictionaryId, OpenMode.ForRead);
                if (domainsDict.Contains("ESRI_DOMAINS"))
                {
                    var esriDomainsDict = (DBDictionary)transaction.GetObject(domainsDict.GetAt("ESRI_DOMAINS"), OpenMode.ForRead);
                    var domainKey = field.DomainName.StandardizeDictionaryKey();
                    if (esriDomainsDict.Contains(domainKey))
                    {
                        // ToFieldDto later follows this hard pointer to read DomainName back.
                        resBuf.Add(new TypedValue((int)DxfCode.HardPointerId, esriDomainsDict.GetAt(domainKey)));
                    }
                }
            }
            var xRecord = new Xrecord { Data = resBuf };
            // The record is stored under the field name, which ToFieldDto(DBDictionaryEntry) later
            // uses as the field name.
            dict.SetAt(field.FieldName, xRecord, transaction);
        }

        /// <summary>
        /// Convert a resource buffer into a Field.
        /// </summary>
        /// <param name="resBuf">Current resource buffer</param>
        /// <param name="name">Name of the field</param>
        /// <returns>AfcFieldDto of the resource buffer with the specified name</returns>
        internal static AfcFieldDto ToFieldDto(this ResultBuffer resBuf, string name, Transaction transaction)
        {
            var field = new AfcFieldDto { FieldName = name };
            var arraydData = resBuf.AsArray();
            // Expects at least one value, because the first entry carries the type and default
            // value; an empty buffer makes index 0 throw.
            var data = arraydData[0];

            switch (data.TypeCode)
            {
                // Only these four group codes set the type, by casting the group code itself to
                // FieldType. Any other first code leaves FieldType at its default and DefaultValue
                // null.
                case (int)DxfCode.Text:
                case (int)DxfCode.Real:
                case (int)DxfCode.Int16:
                case (int)DxfCode.Int32:
                    field.FieldType = (FieldType)data.TypeCode;
                    field.DefaultValue = data.Value as IConvertible;
                    break;
                default:
                    break;
            }

            // Skipping the first entry keeps the default value from being read as a length, flag
            // or marker, for example an Int32 field's default or a Text field whose default is
            // "ESRI_ReadOnly".
            foreach (var typeVal in arraydData.Skip(1))
            {
                // A length is read only while the type is Text. The 170 marker never sets Text, so
                // it cannot change the outcome of this check.
                if (typeVal.TypeCode == (int)DxfCode.Int32 && field.FieldType == FieldType.Text)
                {
                    field.FieldLength = (int)typeVal.Value;
                }
                if (typeVal.TypeCode == 91)
                {
                    field.SortOrder = (int)typeVal.Value;
                }
                // Acad does not have SHORT, INT64, GUID types
                // AFC uses some special data to store them.
                if (typeVal.TypeCode == 170)
                {
                    // The marker value overrides the base type: 5 means Int64, 3 Short and 11
                    // Guid, matching what ToResultBuffer writes. A non-short value or any other
                    // number leaves the type unchanged.
                    var val = typeVal.Value;
                    if (val is short)
                        switch ((short)val)
                        {
                            case 5:
                                field.FieldType = FieldType.Int64;
                                break;
                            case 3:
                                field.FieldType = FieldType.Short;
                                break;
                            case 11:
                                field.FieldType = FieldType.Guid;
                                break;
                            default:
                                break;
                        }
                }

                // Check if editable or read only
                if (typeVal.TypeCode == (int)DxfCode.Text)
                {
                    // Flags are matched case-insensitively and can only set ReadOnly or clear
                    // Editable, so a missing flag keeps the DTO's initial value.
                    if (((string)typeVal.Value).Equals("ESRI_ReadOnly", StringComparison.OrdinalIgnoreCase))
                        field.ReadOnly = true;
                    if (((string)typeVal.Value).Equals("ESRI_NonEditable", StringComparison.OrdinalIgnoreCase))
                        field.Editable = false;
                }
                // Check if field has domain
                if (transaction != null && typeVal.TypeCode == (int)DxfCode.HardPointerId)
                {
                    // The pointed-to dictionary's HandleName record is preferred over KeyName. The
                    // domain name is the first value of whichever record is found.
                    var dbDict = transaction.GetObject((ObjectId)typeVal.Value, OpenMode.ForRead) as DBDictionary;
                    if (dbDict != null)
                    {
                        if (dbDict.Contains("HandleName"))
                        {
                            var range = transaction.GetObject(dbDict.GetAt("HandleName"), OpenMode.ForRead) as Xrecord;
                            field.DomainName = range?.Data?.GetArgAt(0).Value.ToString();
                        }
                        else if (dbDict.Contains("KeyName"))
                        {
                            var keyValue = transaction.GetObject(dbDict.GetAt("KeyName"), OpenMode.ForRead) as Xrecord;
                            field.DomainName = keyValue?.Data?.GetArgAt(0).Value.ToString();
                        }
                    }
                }
            }
            return field;
        }

        public static ResultBuffer ToResultBuffer(this IAfcField field)
        {
            // The first entry pairs the DXF code for the field type with the default value;
            // ToFieldDto reads it back from index 0.
            var resBuf = new ResultBuffer(new TypedValue((int)FeatureLayerUtils.FieldTypeToDxfCode(field.FieldType), field.DefaultValue));

            // Types with no DXF equivalent get a 170 marker after the first entry; an Int64 field,
            // for example, adds (170, 5).
            switch (field.FieldType)
            {
                case FieldType.Int64:
                    resBuf.Add(new TypedValue(170, 5));
                    break;
                case FieldType.Short:
                    resBuf.Add(new TypedValue(170, 3));
                    break;
                case FieldType.Guid:
                    resBuf.Add(new TypedValue(170, 11));
                    break;
                default:
                    break; // No data needed to be stored
            }
            // Zero or negative lengths are not written, so they read back as the DTO's default
            // length.
            if (field.FieldLength > 0)
            {
                resBuf.Add(new TypedValue((int)DxfCode.Int32, field.FieldLength));
            }
            if (field.ReadOnly)
            {
                resBuf.Add(new TypedValue((int)DxfCode.Text, "ESRI_ReadOnly"));
            }
            if (!field.Editable)
            {
                resBuf.Add(new TypedValue((int)DxfCode.Text, "ESRI_NonEditable"));
            }
            // The sort order is always written, as the last entry, under code 91.
            resBuf.Add(new TypedValue(91, field.SortOrder));
            return resBuf;
        }

        internal static AfcFieldDto ToFieldDto(this DBDictionaryEntry entry, Transaction transaction)
        {
            // When the entry resolves to no object, the returned DTO carries only the entry's key
            // as its name.
            var xRecord = (Xrecord)transaction.GetObject(entry.Value, OpenMode.ForRead);
            if (xRecord == null)
                return new AfcFieldDto { FieldName = entry.Key };

            return xRecord.Data.ToFieldDto(entry.Key, transaction);
        }

        /// <summary>
        /// Int64 and Guid map to Text, Short maps to Double, and unlisted types fall back to Text.
        /// </summary>
        internal static LispDataType ToLispDataType(this FieldType fieldDataType)
        {
            switch (fieldDataType)
            {
                case FieldType.Text:
                case FieldType.Int64:
                case FieldType.Guid:
                    return LispDataType.Text;
                case FieldType.Int16:
                    return LispDataType.Int16;
                case FieldType.Int32:
                    return LispDataType.Int32;
                case FieldType.Double:
                case FieldType.Short:
                    return LispDataType.Double;
                default:
                    return LispDataType.Text;
            }
        }
    }
}
