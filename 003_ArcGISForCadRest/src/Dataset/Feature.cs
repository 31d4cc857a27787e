/*
 * Holds a feature's attribute dictionary and geometry for JSON. AddAttribute creates the
 * dictionary on first use and overwrites any existing value stored under the same name.
 */
using ArcGISForCad.CommonData;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ArcGISForCad.Rest.Dataset
{
	public class Feature
	{
		[JsonProperty("attributes")]
		public Dictionary<string, IConvertible> Attributes { get; set; }

		[JsonProperty("geometry")]
		public Geometry Geometry { get; set; }

		public void AddAttribute(string name, IConvertible value)
		{
			Attributes = Attributes ?? new Dictionary<string, IConvertible>();
			Attributes[name] = value;
		}
	}
}
