using System;
using System.Collections.Generic;
using ArcGISForCad.Rest.JsonConverters;
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Dataset
{
    /// <summary>
    ///   https://developers.arcgis.com/rest/services-reference/enterprise/layer-feature-service/#fields
    /// </summary>
    public class RestField
    {
        /// <summary>
        /// The object id field that a published layer gets.
        /// </summary>
        public static RestField ObjectIdRestField => new RestField { Name = "OBJECTID", Alias = "OBJECTID", Type = "esriFieldTypeOID" };

        public static RestField GIDRestField => new RestField { Name = "GlobalID", Alias = "GlobalID", Type = "esriFieldTypeGlobalID", Length = 38 };

        /// <summary>
        /// The edit tracking fields: creator, creation date, last editor and last edit date.
        /// </summary>
        public static IEnumerable<RestField> EditFields => new List<RestField>
        {
            new RestField { Name = "created_user", Alias = "created_user", Type = "esriFieldTypeString", Length = 255, Nullable = true },
            new RestField { Name = "created_date", Alias = "created_date", Type = "esriFieldTypeDate", Length = 8, Nullable = true },
            new RestField { Name = "last_edited_user", Alias = "last_edited_user", Type = "esriFieldTypeString", Length = 255, Nullable = true },
            new RestField { Name = "last_edited_date", Alias = "last_edited_date", Type = "esriFieldTypeDate", Length = 8, Nullable = true }
        };

        [JsonProperty("name")] public string Name { get; set; }

        [JsonProperty("type")] public string Type { get; set; }

        [JsonProperty("alias")] public string Alias { get; set; }

        [JsonProperty("length")] public int Length { get; set; }

        [JsonProperty("nullable")] public bool Nullable { get; set; }

        [JsonProperty("editable")] public bool Editable { get; set; }

        [JsonProperty("domain")] public Domain Domain { get; set; }

        [JsonProperty("defaultValue"), JsonConverter(typeof(IConvertibleConverter))] public IConvertible DefaultValue { get; set; }
    }
}
