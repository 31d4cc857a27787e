using Newtonsoft.Json;

namespace ArcGISForCad.CommonData.Rest
{
    /// <summary>
    /// The rest api error object.
    /// </summary>
    public sealed class Error
    {
        /// <summary>
        /// The error code.
        /// </summary>
        [JsonProperty(PropertyName = "code")]
        public int Code { get; set; }

        /// <summary>
        /// The error description.
        /// </summary>
        [JsonProperty(PropertyName = "description")]
        public string Description { get; set; }
    }
}
