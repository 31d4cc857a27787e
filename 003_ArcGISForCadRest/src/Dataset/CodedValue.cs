using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Dataset
{
	public class CodedValue
	{
		/// <summary>
		/// The code is kept as a string whatever JSON type it arrives as. The display name is bound
		/// from "name".
		/// </summary>
		[JsonProperty("code")]
		public string Code { get; set; }

		/// <summary>
		/// the display name for the corresponding code value
		/// </summary>
		[JsonProperty("name")]
		public string Value { get; set; }

	}
}
