/*
 * Maps a JSON domain object: its type, name and description, plus coded values or a range. Either
 * list is left out of serialized output when it is null.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ArcGISForCad.Rest.Dataset
{
	public class Domain
	{
		[JsonProperty("type")]
		public string Type { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }
		[JsonProperty("description")]
		public string Description { get; set; }
		[JsonProperty("codedValues", NullValueHandling = NullValueHandling.Ignore)]
		public List<CodedValue> CodedValues { get; set; }
		[JsonProperty("range", NullValueHandling = NullValueHandling.Ignore)]
		public List<IComparable> Range { get; set; }
	}
}
