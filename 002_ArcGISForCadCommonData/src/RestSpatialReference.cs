using Newtonsoft.Json;
using System;
using System.Text;

namespace ArcGISForCad.CommonData
{
    /// <summary>
    /// The spatial reference of the ArcGIS Server or feature layer.
    /// </summary>
    public class RestSpatialReference
    {
        /// <summary>
        /// Gets and sets the LatestVcsWkid.
        /// </summary>
        [JsonProperty("latestVcsWkid", NullValueHandling = NullValueHandling.Ignore)]
        public int? LatestVcsWkid { get; set; }

        /// <summary>
        /// Gets and sets the LatestWkid.
        /// </summary>
        [JsonProperty("latestWkid", NullValueHandling = NullValueHandling.Ignore)]
        public int? LatestWkid { get; set; }

        /// <summary>
        /// Gets and sets the VcsWkid.
        /// </summary>
        [JsonProperty("vcsWkid", NullValueHandling = NullValueHandling.Ignore)]
        public int? VcsWkid { get; set; }

        /// <summary>
        /// Gets and sets the Wkid.
        /// </summary>
        [JsonProperty("wkid", NullValueHandling = NullValueHandling.Ignore)]
        public int? Wkid { get; set; }

        /// <summary>
        /// Gets or sets the optional WKT coordinate system definition.
        /// </summary>
        [JsonProperty("wkt", NullValueHandling = NullValueHandling.Ignore)]
        public string Wkt { get; set; }

        /// <summary>
        /// Prints the WKT as JSON.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            // Without WKT this returns only the wkid number, or an empty string when Wkid is null,
            // not a JSON object.
            if (string.IsNullOrEmpty(Wkt))
                return Wkid.ToString();

            StringBuilder builder = new StringBuilder();
            // Only double quotes are escaped, so backslashes or control characters in the WKT pass
            // through unchanged into the JSON text.
            string cleanWKT = Wkt.Replace("\"", "\\\"");
            builder.AppendFormat("{{\"wkt\" : \"{0}\"}}", cleanWKT);
            return builder.ToString();
        }
    }
}
