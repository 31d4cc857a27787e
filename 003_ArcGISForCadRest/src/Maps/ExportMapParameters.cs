using Esri.ArcGISRuntime.Geometry;
using ArcGISForCad.Rest.Common;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ArcGISForCad.CommonData;

namespace ArcGISForCad.Rest.Maps
{
	/// <summary>
	/// Request fields for a map export. ToJsonDictionary writes only the properties that are set
	/// and leaves out anything null or too short.
	/// </summary>
	public class ExportMapParameters
	{
		public double[] BoundingBox { get; set; }
		public RestSpatialReference BoundingBoxSpatialReference { get; set; }

		public string DatumTransformationsJsonString { get; set; }

		/// <summary>
		/// The device resolution of the map output image. The default is 96. 
		/// For example, a value of 200 would cause the map and its contents to be drawn such that 
		/// objects would appear to be twice as large when displayed on a device. 
		/// Typical web applications would use the default, 96; however, you might want 
		/// a higher resolution output for use in a printing scenario.
		/// </summary>
		public int? Dpi { get; set; }

		/// <summary>
		/// Specifies the time extent to be used for exporting the map image instead of using the value from time. 
		/// </summary>
		public DateTime? EndTime { get; set; }

		/// <summary>
		/// The default is Png.
		/// An output format that can be combined with the 24-bit transparency setting field transparent to create 
		/// a nonrectangular or semitransparent map display when overlaid on a basemap.
		/// </summary>
		public ExportMapImageFormat? ImageFormat { get; set; }
		/// <summary>
		/// Specifies the spatial reference of the output image.
		/// </summary>
		public object ImageSpatialReference { get; set; }

		/// <summary>
		/// Allows you to filter the features of individual layers with the same 
		/// filter you'd use for querying.Example of a query where field is layer
		/// 2 and filter is "STATE_NAME = 'California'": layerDefs={"2":"STATE_NAME = 'California'"}
		/// </summary>
		public ExportMapLayerDefinition[] LayerDefinitions { get; set; }

		/// <summary>
		/// Determines which layers appear on map image. If no layers are specified in 
		/// this parameter, layerdefs are ignored.
		/// </summary>
		public long[] Layers { get; set; }
		public ExportMapLayersMode? LayersMode { get; set; }

		/// <summary>
		/// Duration-time options for individual layers.
		/// </summary>
		public ExportMapLayerTimeOptions[] LayerTimeOptions { get; set; }

		/// <summary>
		/// For raster layers: apply a mosaic rule or raster function to this image as a whole
		/// </summary>
		public string RasterFunction { get; set; }

		public ExportMapResponseFormat? ResponseFormat { get; set; }

		public int[] Size { get; set; }

		/// <summary>
		/// Specifies the time extent to be used for exporting the map image instead of using the value from time. 
		/// </summary>
		public DateTime? Time { get; set; }

		public string Token { get; set; }

		public bool? Transparent { get; set; }

		public Dictionary<string, string> ToJsonDictionary()
		{
			// Every request asks for a JSON response. The ResponseFormat property does not change
			// this.
			var request = new Dictionary<string, string> { { "f", "json" } };

			// With fewer than four values no bbox field is sent, and values past the fourth are
			// ignored. bboxSR is sent only together with bbox.
			if (BoundingBox?.Length >= 4)
			{
				// Invariant culture keeps "." as the decimal mark. Otherwise a value like 1.5
				// could become "1,5" and clash with the comma separator.
				var bboxStr = BoundingBox[0].ToString(CultureInfo.InvariantCulture) + "," + BoundingBox[1].ToString(CultureInfo.InvariantCulture) +
						"," + BoundingBox[2].ToString(CultureInfo.InvariantCulture) + "," + BoundingBox[3].ToString(CultureInfo.InvariantCulture);
				request.Add("bbox", bboxStr);

				if (BoundingBoxSpatialReference != null)
				{
					request.Add("bboxSR", BoundingBoxSpatialReference.ToString());
				}
			}

			// Sent as "Size[0],Size[1]", for example "800,600".
			if (Size?.Length >= 2)
			{
				request.Add("size", Size[0].ToString() + "," + Size[1].ToString());	
			}

			if (Dpi.HasValue)
			{
				request.Add("dpi", Dpi.ToString());
			}

			if (ImageSpatialReference != null)
			{
				request.Add("imageSR", ImageSpatialReference.ToString());
			}

			if (ImageFormat.HasValue)
			{
				// The enum name is lowercased, so Png becomes "png".
				request.Add("format", ImageFormat.Value.ToString().ToLower());
			}

			if (LayerDefinitions != null)
			{
				// Each definition's ToString output is joined with ";".
				var layerDefString = string.Join(";", LayerDefinitions);
				request.Add("layerDefs", layerDefString);
			}

			// layers is sent only when there is a non-empty list and a mode. For example, ids 0
			// and 2 give "<mode in lower case>:0,2".
			if (Layers?.Length > 0)
			{
				if (LayersMode.HasValue)
				{
					request.Add("layers", LayersMode.Value.ToString().ToLower() + ":" +
							string.Join(",", Layers));
				}
			}

			if (Transparent.HasValue)
			{
				// bool.ToString gives "True" or "False", with a capital letter.
				request.Add("transparent", Transparent.ToString());
			}

			if (!string.IsNullOrWhiteSpace(RasterFunction))
			{
				// The name is placed inside {"rasterFunction":"<name>"} exactly as given.
				var renderString = "{\"rasterFunction\":\"" + RasterFunction + "\"}";
				request.Add("renderingRule", renderString);
			}

			if (!string.IsNullOrWhiteSpace(DatumTransformationsJsonString))
			{
				// The caller passes one or more comma-separated JSON objects, and the brackets
				// make them a JSON array.
				request.Add("datumTransformations", "[" + DatumTransformationsJsonString + "]");
			}

			// EndTime is read only when Time is set. Values are milliseconds since the Unix epoch,
			// so one day after the epoch gives 86400000, and a range is "start,end".
			if (Time.HasValue)
			{
				if (EndTime.HasValue)
				{
					request.Add("time", Time.Value.ToJavaScriptTicks().ToString() + ',' +
							EndTime.Value.ToJavaScriptTicks().ToString());

				}
				else
				{
					request.Add("time", (Time.Value).ToJavaScriptTicks().ToString());
				}
			}

			if ((LayerTimeOptions != null) && (LayerTimeOptions.Any()))
			{
				// The ToString output of each entry is joined with commas inside one pair of
				// braces.
				request.Add("layerTimeOptions", "{" + string.Join(",", LayerTimeOptions) + "}");
			}

			// An empty token is still sent. Only a null token is left out.
			if (Token != null)
			{
				request.Add("token", Token);
			}

			return request;

		}
	}
}
