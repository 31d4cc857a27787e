using System;
using Newtonsoft.Json;
using System.Linq;


namespace ArcGISForCad.CommonData.Rest
{
    /// <summary>
    /// GIS server publishing extensions
    /// </summary>
    public static class PublishingExtensions
    {
        /// <summary>
        /// Returns the value of a hypothetical "capabilities" type parameter
        /// </summary>
        /// <param name="enableSync"></param>
        /// <returns></returns>
        public static string CreateCapabilitiesString(bool enableSync)
        {
            // Without sync, the capabilities string is the same list minus ",Sync".
            if (enableSync == false)
                return PublishingConstants.CRUD;
            return PublishingConstants.DefaultCapabilities;
        }

    }

    /// <summary>
    /// Summary result from the add, update, and delete operations for featuers in a service.
    /// </summary>
    public sealed class FeatureServiceResult
    {
        /// <summary>
        /// The unique feature Object ID.
        /// </summary>
        [JsonProperty("objectId")]
        public long? FeatureId { get; set; }

        /// <summary>
        /// The flag indicating if the operation succeeded.
        /// </summary>
        [JsonProperty("success")]
        public bool Success { get; set; }

        /// <summary>
        /// The error object containing the error message and code.
        /// </summary>
        [JsonProperty("error")]
        public Error Error { get; set; }
    }

}
