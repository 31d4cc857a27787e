using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using ArcGISForCad.CommonData;
using Esri.ArcGISRuntime.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ArcGISForCad.Rest.FeatureService
{
    /// <summary>
    /// Who may see and change the edits of others in a new feature service.
    /// </summary>
    public class EditorTrackingInfo
    {
        public static EditorTrackingInfo Default => new EditorTrackingInfo();

        [JsonProperty("enableEditorTracking")] public bool EnableEditorTracking { get; set; } = true;
        [JsonProperty("enableOwnershipAccessControl")] public bool EnableOwnershipAccessControl { get; set; }
        [JsonProperty("allowOthersToUpdate")] public bool AllowOthersToUpdate { get; set; } = true;
        [JsonProperty("allowOthersToDelete")] public bool AllowOthersToDelete { get; set; } = true;
    }

    /// <summary>
    /// The create parameters of a new hosted feature service; the tags go to its portal item.
    /// </summary>
    public class FeatureServiceDefinition
    {
        public FeatureServiceDefinition(RestSpatialReference spatialReference)
        {
            SpatialReference = spatialReference;
        }

        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("spatialReference", NullValueHandling = NullValueHandling.Ignore)] public RestSpatialReference SpatialReference { get; set; }
        [JsonProperty("capabilities")] public string Capabilities { get; set; }
        [JsonProperty("description")] public string Description { get; set; }
        [JsonProperty("copyrightText")] public string CopyrightText { get; set; }
        [JsonProperty("maxRecordCount")] public int MaxRecordCount { get; set; }
        [JsonProperty("supportedQueryFormats")] public string SupportedQueryFormats { get; set; }
        [JsonProperty("editorTrackingInfo", NullValueHandling = NullValueHandling.Ignore)] public EditorTrackingInfo EditorTrackingInfo { get; set; }
        [JsonProperty("enableZDefaults")] public bool EnableZDefaults { get; set; }
        [JsonProperty("zDefault")] public double DefaultZ { get; set; }
        [JsonIgnore] public List<string> Tags { get; set; }
    }

    /// <summary>
    /// The answer to createService; Description holds the error message when it failed.
    /// </summary>
    public class FeatureServiceCreateResponse
    {
        [JsonProperty("success")] public bool Success { get; set; }
        [JsonProperty("itemId")] public string ItemId { get; set; }
        [JsonProperty("name")] public string Name { get; set; }
        [JsonProperty("encodedServiceURL")] public Uri EncodedServiceUri { get; set; }
        [JsonProperty("serviceurl")] public string ServiceUri { get; set; }
        [JsonIgnore] public string Description { get; set; }
    }

    /// <summary>
    /// Creates hosted feature services through a portal's sharing REST API. The url is the
    /// sharing root for name checks and the user's content for createService.
    /// </summary>
    public class FeatureServiceFactory
    {
        private readonly string _url;

        public FeatureServiceFactory(string url)
        {
            _url = url.TrimEnd('/');
        }

        public bool CheckIfServiceNameAvailable(string name, string organizationId) =>
            Post($"{_url}/portals/{organizationId}/isServiceNameAvailable",
                new Dictionary<string, string> { { "name", name }, { "type", "Feature Service" } })["available"]?.Value<bool>() == true;

        public FeatureServiceCreateResponse CreateFeatureServiceAsync(FeatureServiceDefinition definition)
        {
            var json = Post($"{_url}/createService", new Dictionary<string, string>
            {
                { "createParameters", JsonConvert.SerializeObject(definition) },
                { "outputType", "featureService" },
                { "tags", definition.Tags == null ? null : string.Join(",", definition.Tags) }
            });
            var response = json.ToObject<FeatureServiceCreateResponse>();
            response.Description = json["error"]?["message"]?.Value<string>();
            return response;
        }

        /// <summary>
        /// Adds the layers through the admin endpoint of the service (".../rest/admin/services/...").
        /// </summary>
        public LayerDefinitionCreateResponse AddLayerDefinitionAsync(Uri serviceUri, LayerDefinition layerDefinition)
        {
            var adminUri = serviceUri.AbsoluteUri.Replace("/rest/services/", "/rest/admin/services/").TrimEnd('/') + "/addToDefinition";
            return Post(adminUri, new Dictionary<string, string> { { "addToDefinition", JsonConvert.SerializeObject(layerDefinition) } })
                .ToObject<LayerDefinitionCreateResponse>();
        }

        private static JObject Post(string url, Dictionary<string, string> parameters)
        {
            parameters["f"] = "json";
            using var client = new HttpClient(new ArcGISHttpMessageHandler());
            using var content = new FormUrlEncodedContent(parameters.Where(p => p.Value != null));
            using var response = client.PostAsync(new Uri(url), content).Result;
            return JObject.Parse(response.Content.ReadAsStringAsync().Result);
        }
    }
}
