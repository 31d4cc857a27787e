/*
 * Holds a prototype's attributes, read from its JSON "attributes" property.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArcGISForCad.Rest.Dataset
{
	public class Prototype
	{
		[JsonProperty("attributes")]
		public Dictionary<string, object> Attributes { get; set; }
	}
}
