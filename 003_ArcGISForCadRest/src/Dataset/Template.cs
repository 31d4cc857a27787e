/*
 * Maps a template's JSON description and name, plus the prototype that holds its attributes.
 */
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Dataset
{
	public class Template
	{
		[JsonProperty("description")]
		public string Description { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("prototype")]
		public Prototype Prototype { get; set; }
	}
}
