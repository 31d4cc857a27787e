/*
 * Exposes AutoLISP functions that list, read, add, change and remove field definitions on feature
 * layers of the active map. Each function takes a ResultBuffer whose first argument is a layer
 * name and resolves the layer through Active.Map. It then returns either a result buffer of data
 * or a Lisp error built from a localized string. The add and set functions also turn the arguments
 * into a keyed dictionary with ToDictionary, reading it through the property-name constants; add
 * passes that dictionary to AddFieldImpl, which parses the type and length into an AfcFieldDto.
 * Exceptions raised inside each function's try block come back as Lisp errors carrying the
 * exception message.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Features;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Exception = System.Exception;

namespace ArcGISForAutoCAD.FeatureLayer.DocumentFeatureLayer
{
    internal static class FieldDefinitionLspCommands
    {
        /// <summary>
        /// Dictionary keys read by both the add and set functions, so renaming one changes the
        /// argument name Lisp callers must supply.
        /// </summary>
        private const string DefaultValueProperty = "Value";
        private const string FieldLengthProperty = "Length";
        private const string FieldTypeProperty = "Type";
        private const string NameProperty = "Name";
        private const string ReadOnlyProperty = "ReadOnly";
        /// <summary>
        /// Expects the layer name first, then keyed arguments that ToDictionary can read and that
        /// must include Name; fewer than two buffer items is rejected before any lookup.
        /// </summary>
        [LispFunction("esri_fielddef_add")]
        public static object AddFieldDefinition(ResultBuffer rb)
        {
            if (rb == null || rb.GetCount() < 2)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
            }
            try
            {
                var name = rb.GetArgAt(0).Value as string;
                if (string.IsNullOrWhiteSpace(name))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var layer = Active.Map.GetFeatureLayer(name);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }
                // Editability is checked before the arguments are parsed, so a non-editable layer
                // is rejected even when the field definition itself is valid.
                if (!layer.Editable)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureSchemaNoEdit);
                }
                var dict = rb.ToDictionary();
                if (!dict.ContainsKey(NameProperty) || string.IsNullOrWhiteSpace(dict[NameProperty].ToString()))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var testFieldName = dict[NameProperty] as string;
                // This duplicate check uses case-sensitive Equals, unlike the case-insensitive
                // lookup in SetFieldDefinition, so "area" is not caught here when "AREA" already
                // exists.
                var testField = layer.Fields.FirstOrDefault(x => x.FieldName.Equals(testFieldName));
                if (testField != null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FieldNameExists);
                }
                var newFieldName = AddFieldImpl(layer, dict);
                // A null or empty name from AddFieldImpl means AddField returned no field, which
                // is reported as a generic error; otherwise the caller gets back the name taken
                // from the created field.
                return !string.IsNullOrEmpty(newFieldName) ? new ResultBuffer().AddLispString(newFieldName) : new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }
        /// <summary>
        /// Returns one Lisp list holding the layer's field names in the order of layer.Fields; a
        /// layer with no fields is reported as FieldNotFound rather than as an empty list.
        /// </summary>
        [LispFunction("esri_fielddef_names")]
        public static object FieldDefinitionNames(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var name = rb.GetArgAt(0).Value as string;
                if (string.IsNullOrWhiteSpace(name))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var layer = Active.Map.GetFeatureLayer(name);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }
                if (!layer.Fields.Any())
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
                }
                var rb2 = new ResultBuffer();
                rb2.AddLispListBegin();
                // Each name is wrapped with the Text type code so Lisp receives it as a string.
                rb2.AddRange(layer.Fields.Select(f => new TypedValue((int)LispDataType.Text, f.FieldName)));
                rb2.AddLispListEnd();
                return rb2;
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }
        /// <summary>
        /// Arguments are layer name, field name and an optional third subtype name.
        /// </summary>
        [LispFunction("esri_fielddef_get")]
        public static object GetFieldDefinition(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var argumentsCount = rb.GetCount();
                if (argumentsCount < 2)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var layerName = rb.GetArgAt(0).Value as string;
                var fieldName = rb.GetArgAt(1).Value as string;
                // Without a third argument the subtype is empty, which the sublayer lookup below
                // is expected not to match, leaving the layer's own schema.
                var subtype = argumentsCount > 2 ? rb.GetArgAt(2).Value as string : string.Empty;
                if (string.IsNullOrEmpty(layerName) || string.IsNullOrEmpty(fieldName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var layer = Active.Map.GetFeatureLayer(layerName);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }
                // An unknown subtype silently falls back to the layer's own schema instead of
                // failing; for example ("Parcels" "AREA" "Missing") reads AREA from Parcels
                // itself.
                var schema = layer.SubLayers.FirstOrDefault(s => s.Name.Equals(subtype)) as IFeatureSchema ?? (IFeatureSchema)layer;
                // The field match is case-sensitive, and a match is turned into the keyed list
                // built by ToResultBuffer.
                var rb2 = schema.Fields.FirstOrDefault(f => f.FieldName.Equals(fieldName))?.ToResultBuffer() ??
                          new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
                return rb2;
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }
        [LispFunction("esri_fielddef_remove")]
        public static object RemoveFieldDefinition(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                // Both names come from ToString, so non-string arguments are converted to text
                // rather than rejected.
                var layerName = rb.GetArgAt(0).Value.ToString();
                var fieldName = rb.GetArgAt(1).Value.ToString();
                if (string.IsNullOrEmpty(layerName) || string.IsNullOrEmpty(fieldName))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var layer = Active.Map.GetFeatureLayer(layerName);
                if (layer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }
                if (!layer.Editable)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureSchemaNoEdit);
                }
                // True is returned only when DeleteField reports success; false becomes a generic
                // error.
                return layer.DeleteField(fieldName) ? new ResultBuffer().AddReturnBool(true) :
                    new ResultBuffer().AddLispErr(Strings.LispError_GenericError);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }
        [LispFunction("esri_fielddef_set")]
        public static object SetFieldDefinition(ResultBuffer rb)
        {
            try
            {
                if (rb == null || rb.AsArray().Length < 2)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var layerName = rb.GetArgAt(0).Value?.ToString();
                if (string.IsNullOrWhiteSpace(layerName))
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_EmptyName);
                }
                // Unlike the other functions, this one resolves the layer through
                // GetDocumentFeatureLayer, so only document feature layers can be changed.
                var documentLayer = Active.Map.GetDocumentFeatureLayer(layerName);
                if (documentLayer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerCommand_DocumentFeatureLayerNotFound);
                }
                var dict = rb.ToDictionary();
                if (!dict.ContainsKey(NameProperty))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var subtype = string.Empty;
                // The optional Subtype key selects a sublayer whose field definitions are edited
                // instead of the layer's own.
                if (dict.ContainsKey("Subtype"))
                {
                    subtype = dict["Subtype"].ToString();
                }
                // A named subtype must exist; only an empty or blank subtype falls through to the
                // layer's own schema.
                if (!string.IsNullOrWhiteSpace(subtype) && documentLayer.GetSubLayer(subtype) == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_MissingSubtype);
                }
                var schema = (documentLayer.GetSubLayer(subtype) as IFeatureSchema) ?? documentLayer;
                var fieldName = dict[NameProperty].ToString();
                // Field names match case-insensitively with invariant culture, so "area" finds
                // "AREA".
                var field = schema.Fields.FirstOrDefault(x => fieldName.Equals(x.FieldName, StringComparison.InvariantCultureIgnoreCase));
                if (field == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
                }
                if (!field.Editable)
                {
                    return new ResultBuffer().AddLispErr(Strings.Field_NotEditable);
                }
                // The document layer's subtype field cannot be modified through this function.
                if (Equals(documentLayer.SubtypeField?.FieldName, field.FieldName))
                {
                    return new ResultBuffer().AddLispErr(Strings.Field_IsTypeField);
                }
                var isEdited = false;
                // Length can only grow: with a current length of 50, Length 30 is ignored and
                // Length 80 sets it to 80; a non-numeric value is skipped without error.
                if (dict.ContainsKey(FieldLengthProperty) && int.TryParse(Convert.ToString(dict[FieldLengthProperty]), out var fLength) && fLength > field.FieldLength)
                {
                    field.FieldLength = fLength;
                    isEdited = true;
                }
                if (dict.ContainsKey(DefaultValueProperty))
                {
                    // The default is parsed against the field's type and its length as possibly
                    // enlarged above, and counts as an edit only when it differs from the current
                    // default.
                    var value = AfcField.ParseValue(field.FieldType, dict[DefaultValueProperty] as IConvertible, field.FieldLength);
                    if (!Equals(field.DefaultValue, value))
                    {
                        field.DefaultValue = value;
                        isEdited = true;
                    }
                }
                if (dict.ContainsKey(ReadOnlyProperty))
                {
                    // Only the text "1" means read-only; any other value, such as "0" or "T",
                    // clears the flag.
                    var readOnly = dict[ReadOnlyProperty].ToString() == "1";
                    var isTypeField = schema.SubtypeField != null && schema.SubtypeField.FieldName.Equals(field.FieldName);
                    if (readOnly != field.ReadOnly && !isTypeField)
                    {
                        field.ReadOnly = readOnly;
                        isEdited = true;
                    }
                }
                // T is returned when at least one property changed; a call that changes nothing,
                // such as one giving only Name, returns the NoEdits error.
                return isEdited ? new ResultBuffer().AddLispT() : new ResultBuffer().AddLispErr(Strings.LispError_NoEdits);
            }
            catch (Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }
        // Private Methods
        private static string AddFieldImpl(IFeatureSchema schema, IReadOnlyDictionary<string, object> dictionary)
        {
            // Missing keys fall back to a Text type, length 254, the type's default value from
            // AfcField.DefaultTypeValue, and not read-only; bad Type or Length text throws
            // ArgumentException, which AddFieldDefinition returns as a Lisp error.
            var name = dictionary.ContainsKey(NameProperty) ? dictionary[NameProperty].ToString() : string.Empty;
            var type = dictionary.ContainsKey(FieldTypeProperty) ? GetFieldType(dictionary[FieldTypeProperty].ToString()) : FieldType.Text;
            var length = dictionary.ContainsKey(FieldLengthProperty) ? GetFieldLength(dictionary[FieldLengthProperty].ToString()) : 254;
            // A supplied value that does not implement IConvertible becomes null through the as
            // cast.
            var value = dictionary.ContainsKey(DefaultValueProperty) ? dictionary[DefaultValueProperty] as IConvertible : AfcField.DefaultTypeValue(type);
            var readOnly = dictionary.ContainsKey(ReadOnlyProperty) && dictionary[ReadOnlyProperty].ToString() == "1";
            var afcFieldDto = new AfcFieldDto
            {
                FieldName = name,
                FieldType = type,
                FieldLength = length,
                DefaultValue = value,
                ReadOnly = readOnly
            };
            // A null result from AddField propagates as a null name, which the caller treats as
            // failure.
            return schema.AddField(afcFieldDto)?.FieldName;
        }
        private static int GetFieldLength(string fieldLengthString)
        {
            try
            {
                // Invariant culture keeps parsing independent of the AutoCAD session's locale.
                return int.Parse(fieldLengthString, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                // Every parse failure, including overflow, becomes an ArgumentException whose
                // message is the key name "Length", which is the text Lisp then receives.
                throw new ArgumentException(FieldLengthProperty);
            }
        }
        private static FieldType GetFieldType(string fieldType)
        {
            // Besides the enum names, the aliases "string" and "date" are accepted; any other text
            // must match a FieldType name ignoring case, so "TEXT" yields FieldType.Text.
            if (string.Equals(fieldType, "string", StringComparison.OrdinalIgnoreCase))
            {
                // Returns Text field type enum value
                return FieldType.Text;
            }
            if (string.Equals(fieldType, "date", StringComparison.OrdinalIgnoreCase))
            {
                return FieldType.Date;
            }
            var table = Enum.GetValues(typeof(FieldType)).
                Cast<FieldType>().
                Select(ft => ft.ToString()).
                FirstOrDefault(t => t.ToString().Equals(fieldType, StringComparison.OrdinalIgnoreCase));
            if (String.IsNullOrWhiteSpace(table))
            {
                // An unrecognized type name throws with the message "FieldType", which becomes the
                // Lisp error text.
                throw new ArgumentException("FieldType");
            }
            // The matched enum name is parsed back into its FieldType value.
            return (FieldType)Enum.Parse(typeof(FieldType), table);
        }
        /// <summary>
        /// Builds a keyed Lisp list of NAME, TYPE, READONLY as 1 or 0, LENGTH, VALUE and DOMAIN;
        /// VALUE falls back to the type's default when the field has none, and a null field yields
        /// FieldNotFound.
        /// </summary>
        private static ResultBuffer ToResultBuffer(this IAfcField field)
        {
            if (field == null)
            {
                return new ResultBuffer().AddLispErr(Strings.LispError_FieldNotFound);
            }

            return new ResultBuffer()
                   .AddLispListBegin()
                   .AddLispKeyedValue("NAME", field.FieldName)
                   .AddLispKeyedValue("TYPE", field.FieldType)
                   .AddLispKeyedValue("READONLY", field.ReadOnly ? 1 : 0)
                   .AddLispKeyedValue("LENGTH", field.FieldLength)
                   .AddLispKeyedValue("VALUE", field.DefaultValue ?? AfcField.DefaultTypeValue(field.FieldType))
                   .AddLispKeyedValue("DOMAIN", field.DomainName)
                   .AddLispListEnd();
        }
    }
}
