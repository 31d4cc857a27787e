/*
 * Turns identify settings into map service identify parameters, either as a query string from
 * ToString or as a name-value dictionary from ToJsonDictionary. When Corners is set, its envelope
 * is written instead of the point in PickPoint. Both forms fix tolerance at 10, turn off returned
 * geometry and ask for all layers. ToString checks its inputs first and returns an empty string
 * when they are incomplete. Datum transformations are added only by ToJsonDictionary.
 */
using Esri.ArcGISRuntime.Geometry;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using ArcGISForCad.CommonData;
using System.Linq;

namespace ArcGISForCad.Rest.Maps
{
	public class IdentifyMapParameters
	{
		public Envelope Corners { get; set; }

		public string DatumTransformationJsonString { get; set; }

		public int? Dpi { get; set; }

		public double[] MapExtent { get; set; }

		public double[] PickPoint { get; set; }

		public int[] Size { get; set; }

		public RestSpatialReference RestSpatialReference { get; set; }

		public string Token { get; set; }

		public override string ToString()
		{
            var request = new StringBuilder();
			// There must be either a two-value pick point or corners, or the result is empty.
			if ((PickPoint?.Length != 2) && Corners == null)
			{
				return request.ToString();
			}

			// The map extent must have four values, the size two, and Dpi must have a value, or
			// the result is empty.
			if (MapExtent?.Length != 4)
			{
				return request.ToString();
			}
			if (Size?.Length != 2)
			{
				return request.ToString();
			}
			if (!Dpi.HasValue)
			{
				return request.ToString();
			}
			// With Corners null, the first check has already required exactly two pick values.
			if (Corners == null && PickPoint != null)
			{
				request.AppendFormat("geometryType=esriGeometryPoint");
				request.AppendFormat("&geometry={0},{1}", 
					PickPoint[0].ToString(CultureInfo.InvariantCulture), 
					PickPoint[1].ToString(CultureInfo.InvariantCulture));
			}
			// When both geometries are set, only the envelope is written.
			if (Corners != null)
			{
				request.AppendFormat("geometryType=esriGeometryEnvelope");
				request.AppendFormat("&geometry={0},{1},{2},{3}", 
					Corners.XMin.ToString(CultureInfo.InvariantCulture), 
					Corners.YMin.ToString(CultureInfo.InvariantCulture), 
					Corners.XMax.ToString(CultureInfo.InvariantCulture), 
					Corners.YMax.ToString(CultureInfo.InvariantCulture));
			}
			request.AppendFormat("&tolerance=10");
			request.AppendFormat("&mapExtent={0},{1},{2},{3}", 
				MapExtent[0].ToString(CultureInfo.InvariantCulture), 
				MapExtent[1].ToString(CultureInfo.InvariantCulture), 
				MapExtent[2].ToString(CultureInfo.InvariantCulture), 
				MapExtent[3].ToString(CultureInfo.InvariantCulture));
			// For example, Size {800,600} and Dpi 96 give imageDisplay=800,600,96.
			request.AppendFormat("&imageDisplay={0},{1},{2}", Size[0], Size[1], Dpi);
			request.Append("&returnGeometry=false");
			request.Append("&layers=all");
			if (RestSpatialReference != null)
			{
				request.AppendFormat("&SR={0}", RestSpatialReference);
			}
			if (Token != null)
			{
				request.AppendFormat("&token={0}", Token);
			}
			request.Append("&f=json");
			return request.ToString();

		}


		public Dictionary<string, string> ToJsonDictionary()
		{
			// Nothing is validated here. A null or short MapExtent or Size throws when indexed
			// below, and a missing Dpi leaves imageDisplay ending in a comma.
			var request = new Dictionary<string, string>() { { "f", "json" } };

			if (Corners == null && PickPoint != null)
			{
				request.Add("geometryType", @"esriGeometryPoint");
				// The point's values are joined by a comma and a space, as in "12.5, 40", while
				// the envelope's values use plain commas.
				request.Add("geometry",
					PickPoint[0].ToString(CultureInfo.InvariantCulture) + ", "
							+ PickPoint[1].ToString(CultureInfo.InvariantCulture));
			}

			if (Corners != null)
			{
				request.Add("geometryType", @"esriGeometryEnvelope");
				request.Add("geometry", Corners.XMin.ToString(CultureInfo.InvariantCulture) + ',' +
						Corners.YMin.ToString(CultureInfo.InvariantCulture) + ',' +
						Corners.XMax.ToString(CultureInfo.InvariantCulture) + ',' +
						Corners.YMax.ToString(CultureInfo.InvariantCulture));
			}

			// The tolerance is fixed at 10, the same value ToString writes.
			request.Add("tolerance", "10");
			request.Add("mapExtent", MapExtent[0].ToString(CultureInfo.InvariantCulture) + ',' +
					MapExtent[1].ToString(CultureInfo.InvariantCulture) + ',' +
					MapExtent[2].ToString(CultureInfo.InvariantCulture) + ',' +
					MapExtent[3].ToString(CultureInfo.InvariantCulture));

			request.Add("imageDisplay", Size[0].ToString() + ',' + Size[1].ToString() + ',' + Dpi.ToString());

			request.Add("returnGeometry", "false");
			request.Add("layers", "all");
			if (RestSpatialReference != null)
			{
				request.Add("SR", RestSpatialReference.ToString());
			}
			if (!String.IsNullOrWhiteSpace(DatumTransformationJsonString))
			{
				// The stored text is wrapped in brackets, so X becomes [X].
				request.Add("datumTransformations", "[" + DatumTransformationJsonString + "]");
			}

			if (Token != null)
			{
				request.Add("token", Token);
			}

			return request;

		}
	}
}
