using Newtonsoft.Json;
using System.Collections.Generic;
using System;

namespace ArcGISForCad.Rest.Dataset
{
	///<summary>
	///A Subtype is a subset of features that have the same attributes. Features that are Subtypes look and behave the same.
	///For example, a Water Line dataset may have Subtypes Dam, Levee, and River.Each of these Subtypes has the same field attributes*,
	///behaves the same when editing, and is drawn the same.Each field of a Subtype might have a Subtype Field Coded Value or Range Domain.
	///If a Subtype_Field does not have a Domain, then it may have a Default Value.
	///If a field of a Subtype neither has a Default Value or a Coded Value or Range Domain,
	///then a value is optional for that field of that Subtype.
	///An individual Subtype or Dataset can have no Subtypes.
	///Dataset can have only one field identified as its Subtype field,
	///and it can have up to 35 Subtypes.
	///</summary>
	public class JsonSubtype
	{
		/// <summary>
		/// dynamic because the service may send a number or a string. It holds whatever Json.NET
		/// reads, such as a long for 3.
		/// </summary>
		[JsonProperty("id")]
		public dynamic SubLayerId { get; set; }
		[JsonProperty("name")]
		public string Name { get; set; }

		/// <summary>
		/// Defines categories for the subtypes. This enables numeric and string types.
		/// </summary>
		[JsonProperty("code")]
		public dynamic SubtypeCode { get; set; }
		[JsonProperty("defaultSubtypeCode")]
		public dynamic DefaultSubtypeCode { get; set; }
		[JsonProperty("templates")]
		public List<Template> Templates { get; set; }
		[JsonProperty("domains")]
		public Dictionary<string, Domain> Domains { get; set; }
		/// <summary>
		/// Maps field names to their default values for this subtype.
		/// </summary>
		[JsonProperty("defaultValues")]
		public Dictionary<string, object> DefaultValues { get; set; }

		/// <summary>
		/// Returns the full JSON form, so logging or string concatenation shows the JSON.
		/// </summary>
		public override string ToString()
		{
			return JsonConvert.SerializeObject(this);
		}

		/// <summary>
		/// Returns null on any serialization failure instead of throwing. A null array gives the
		/// text "null".
		/// </summary>
		public static string SerializeTypes(JsonSubtype[] types)
		{
			try
			{
				return JsonConvert.SerializeObject(types);
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Returns null both for blank input and for malformed JSON, so callers cannot tell the two
		/// apart.
		/// </summary>
		public static JsonSubtype[] DeserializeTypes(string jsonString)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(jsonString)) return null;
				return JsonConvert.DeserializeObject<JsonSubtype[]>(jsonString);
			}
			catch
			{
				return null;
			}
		}
	}

}
