/*
 * Turns feature-service layer properties into the CAD side's domain templates, fields, sublayer
 * field name and edit capabilities. GetDomainTemplates collects the domains attached to fields. It
 * then adds the per-subtype domains plus one coded-value domain that lists the subtypes
 * themselves, named by GetStandardizedTypeDomainName. GetFields later looks domains up by name in
 * a DomainCollection and gives the sublayer field that generated type domain, so both sides must
 * use the same name.
 */
using ArcGISForCad.Domains;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Subtype;
using ArcGISForCad.Rest;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.FeatureService;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Layers.FeatureLayers
{
    internal static class FeatureServiceLayerExtensions
    {
        /// <summary>
        /// Field domains come first, then subtype domains. Fields whose template conversion returns
        /// null are skipped, and no de-duplication by name happens here.
        /// </summary>
        internal static List<AfcDomainDto> GetDomainTemplates(this FeatureServiceLayerProperties layerProperties)
        {
            // get list of domains
            var importedDomains = new List<AfcDomainDto>();

            // get layer domains
            foreach (var cadField in layerProperties.Fields.Where(f => f.Domain != null))
            {
                var updatedField = cadField.ToCadFieldTemplate();
                if (updatedField is null)
                    continue;
                var cadDomain = cadField.Domain.ToCadDomainTemplate(updatedField.FieldType);
                if (cadDomain != null)
                {
                    importedDomains.Add(cadDomain);
                }
            }

            // get subtype domains
            var subtypeDomains = GetSublayerDomainTemplates(layerProperties);
            importedDomains.AddRange(subtypeDomains);
                       
            return importedDomains;
        }

        /// <summary>
        /// SubtypeField wins. A null, empty or whitespace value falls back to TypeIdField, which
        /// may itself be empty.
        /// </summary>
        internal static string GetSublayerFieldName(this FeatureServiceLayerProperties layerProperties)
        {
            var fieldName = layerProperties.SubtypeField;
            if(string.IsNullOrWhiteSpace(fieldName))
                fieldName = layerProperties.TypeIdField;
            
            return fieldName;
        }
        
        /// <summary>
        /// Each flag is set by a case-sensitive substring test on the capability string. For
        /// example, "Create,Query,Update" gives CanAdd | CanUpdate, and null properties or an empty
        /// string give NoEdit.
        /// </summary>
        internal static EditCapabilities GetEditCapabilities(this FeatureServiceLayerProperties layerProperties)
        {
            var capabilities = EditCapabilities.NoEdit;
            if(string.IsNullOrEmpty(layerProperties?.Capabilities))
                return capabilities;

            if (layerProperties.Capabilities.Contains("Create"))
                capabilities |= EditCapabilities.CanAdd;

            if (layerProperties.Capabilities.Contains("Update"))
                capabilities |= EditCapabilities.CanUpdate;

            if (layerProperties.Capabilities.Contains("Delete"))
                capabilities |= EditCapabilities.CanDelete;

            return capabilities;
        }

        /// <summary>
        /// This name is also the Handle of the coded-value domain built in
        /// GetSublayerDomainTemplates, which is how GetFields finds that domain.
        /// </summary>
        internal static string GetStandardizedTypeDomainName(this FeatureServiceLayerProperties layerProperties)
        {
            return $"{AfcFeatureLayer.StandardizeName(layerProperties.Name)}_TypeDomain";
        }

        /// <summary>
        /// A null domainManager leaves each Domain unset. Fields that can't be converted to a
        /// template are left out.
        /// </summary>
        internal static IEnumerable<AfcField> GetFields(this FeatureServiceLayerProperties layerProperties, DomainCollection domainManager)
        {
            var cadFields = new List<AfcField>();

            foreach (var field in layerProperties.Fields)
            {
                var fieldDto = field.ToCadFieldTemplate();
                if(fieldDto is null)
                    continue;

                var cadField = new AfcField(fieldDto);

                if (!string.IsNullOrEmpty(fieldDto.DomainName))
                    cadField.Domain = domainManager?.Domains[fieldDto.DomainName];

                // The sublayer field always takes the generated type domain, replacing any domain
                // set just above.
                if (string.Equals(cadField.Handle, layerProperties.GetSublayerFieldName(), System.StringComparison.OrdinalIgnoreCase))
                    cadField.Domain = domainManager?.Domains[layerProperties.GetStandardizedTypeDomainName()];

                cadFields.Add(cadField);
            }
            
            return cadFields;
        }

        /// <summary>
        /// Returns nothing when there is no sublayer field name or when that field is DateTime or
        /// GUID. TableSubtypes is used when it has entries, otherwise LayerSubtypes. The field is
        /// matched by exact, case-sensitive name, and if none matches, the type domain falls back
        /// to Text.
        /// </summary>
        private static IEnumerable<AfcDomainDto> GetSublayerDomainTemplates(this FeatureServiceLayerProperties layerProperties)
        {
            var cadDomains = new List<AfcDomainDto>();

            var subtypeFieldName = layerProperties.GetSublayerFieldName();
            if(string.IsNullOrWhiteSpace(subtypeFieldName))
                return cadDomains;

            var subtypeField = layerProperties.Fields.FirstOrDefault(f => f.Name == subtypeFieldName)?.ToCadFieldTemplate();
            if (subtypeField?.FieldType == FieldType.DateTime || subtypeField?.FieldType == FieldType.GUID)
                return cadDomains;

            var sublayers = layerProperties.TableSubtypes;
            if (sublayers == null || !sublayers.Any())
                sublayers = layerProperties.LayerSubtypes;

            if (sublayers == null || !sublayers.Any())
                return cadDomains;

            foreach (var sublayer in sublayers)
            {
                var cadDomain = sublayer.GetDomains(layerProperties.Fields);
                cadDomains.AddRange(cadDomain);
            }

            // create coded values sublayer domain
            var sublayerDomain = new AfcDomainDto()
            {
                Handle = layerProperties.GetStandardizedTypeDomainName(),
                DomainType = DomainType.CodedValue,
                FieldType = subtypeField?.FieldType ?? FieldType.Text,
                CodedValues = new Dictionary<System.IConvertible, string>(),
            };

            // Each sublayer adds one code-to-name entry to the type domain. Codes that aren't
            // IConvertible, or that ParseFieldValue turns into null, are skipped. Two sublayers
            // with the same parsed code make Dictionary.Add throw ArgumentException.
            foreach (var sublayer in sublayers)
            {
                if (!(sublayer.GetSublayerCode() is System.IConvertible fieldValue))
                    continue;

                fieldValue = ParseFieldValue(sublayerDomain.FieldType, fieldValue);
                if (fieldValue is null)
                    continue;
                
                sublayerDomain.CodedValues.Add(fieldValue, sublayer.Name);
            }

            cadDomains.Add(sublayerDomain);

            return cadDomains;
        }

        /// <summary>
        /// SubtypeCode is preferred, and SubLayerId is used when the code is null.
        /// </summary>
        private static object GetSublayerCode(this JsonSubtype sublayer)
        {
            var code = sublayer.SubtypeCode;
            var idField = sublayer.SubLayerId;
            if (code is null)
                code = idField;

            return code;
        }

        /// <summary>
        /// Keys of the subtype's domain map are field names, matched exactly against the layer
        /// fields. Unknown names, unsupported field types and domains that convert to null are
        /// dropped. A null map gives an empty list.
        /// </summary>
        private static List<AfcDomainDto> GetDomains(this JsonSubtype subtype, IEnumerable<RestField> fields)
        {
            var cadDomains = new List<AfcDomainDto>();

            if (subtype.Domains is null)
                return cadDomains;

            foreach (var fieldDomain in subtype.Domains)
            {
                var fieldName = fieldDomain.Key;
                var srcField = fields
                    .FirstOrDefault(f => f.Name == fieldName);

                if (srcField is null || !srcField.IsSupportedFieldType())
                    continue;

                var cadDomain = fieldDomain.Value.ToCadDomainTemplate(srcField.GetFieldType());
                if(cadDomain != null)
                    cadDomains.Add(cadDomain);
            }

            return cadDomains;
        }

        /// <summary>
        /// Returns null for anything unusable so the caller can skip it.
        /// </summary>
        private static System.IConvertible ParseFieldValue(FieldType type, System.IConvertible convertible)
        {
            if(convertible is null)
                return null;

            // skip empty string coded values of non-text fields
            var fieldValue = convertible as string;
            // An empty string is kept only for Text fields. For any other field type, "" returns
            // null before parsing is tried.
            if (fieldValue != null && type != FieldType.Text)
            {
                if (string.IsNullOrEmpty(fieldValue))
                    return null;
            }

            // Any exception from AfcField.ParseValue is turned into null, so a malformed code
            // drops just that entry instead of failing the whole domain.
            try
            {
                // test that host domain is formatted correctly
                return AfcField.ParseValue(type, convertible);
            }
            catch (System.Exception)
            {
                return null;
            }
        }
    }
}
