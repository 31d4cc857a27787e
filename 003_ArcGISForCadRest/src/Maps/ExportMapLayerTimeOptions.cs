using ArcGISForCad.Rest.Common;
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Maps
{
	/// <summary>
	/// Time options of one layer in an export. ToString gives the layer's entry of the
	/// layerTimeOptions object, for example "0":{"useTime":true,...}.
	/// </summary>
	public class ExportMapLayerTimeOptions
	{
		[JsonIgnore]
		public int LayerId { get; set; }

		[JsonProperty("useTime")]
		public bool UseTime { get; set; }

		[JsonProperty("timeDataCumulative")]
		public bool TimeDataCumulative { get; set; }

		[JsonProperty("timeOffset")]
		public double TimeOffset { get; set; }

		[JsonIgnore]
		public TimeUnit TimeOffsetUnits { get; set; }

		[JsonProperty("timeOffsetUnits")]
		private string RestTimeOffsetUnits => "esriTimeUnits" + TimeOffsetUnits;

		public override string ToString()
		{
			return $"\"{LayerId}\":{JsonConvert.SerializeObject(this)}";
		}
	}
}
