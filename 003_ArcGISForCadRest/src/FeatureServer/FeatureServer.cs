/*
 * Reads a feature service's layer list by GET-ing its root URL with f=json through an ArcGIS
 * Runtime HTTP handler. ServiceLayers deserializes that response. ServiceLayerIds and
 * GetServiceLayerUrlsAsync both build on ServiceLayers, turning the layers into ids or into
 * per-layer URLs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using ArcGISForCad.Rest.Common;
using ArcGISForCad.Rest.FeatureService;
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.FeatureServer
{
	public static class FeatureServer
	{
		internal class FeatureServiceDetails
		{
			public List<FeatureServiceLayerProperties> Layers { get; set; }
		}

		public static async Task<List<int>> ServiceLayerIds(Uri serverUrl)
		{
			var idList = new List<int>();
			foreach (FeatureServiceLayerProperties fl in await ServiceLayers(serverUrl))
			{
				idList.Add(fl.ID);
			}
			return idList;
		}

		public static async Task<List<FeatureServiceLayerProperties>> ServiceLayers(Uri serverUrl)
		{
			var response = await HttpGetFeatureServer(serverUrl);
			var json = JsonConvert.DeserializeObject<FeatureServiceDetails>(
					await response.Content.ReadAsStringAsync());
			// A response with no layers array leaves Layers null, and ToList then throws.
			return json.Layers.ToList();
		}

		public static async Task<List<Uri>> GetServiceLayerUrlsAsync(Uri serverUrl)
		{
			try
			{
				var urlList = new List<Uri>();

				foreach (FeatureServiceLayerProperties fl in await ServiceLayers(serverUrl))
				{
					var lid = fl.ID.ToString();
					// For example, a server URL ending in FeatureServer with layer 0 gives a URL
					// ending in FeatureServer/0.
					urlList.Add(serverUrl.Append(lid));
				}
				return urlList;
			}
			catch (Exception)
			{
				// Any failure, including an HTTP or parse error inside ServiceLayers, yields null
				// rather than a partial list.
				return null;
			}
		}

		private static async Task<HttpResponseMessage> HttpGetFeatureServer(Uri url)
		{
			using (var agHandler = new Esri.ArcGISRuntime.Http.ArcGISHttpMessageHandler())
			{
				using (var agClient = new HttpClient(agHandler))
				{
					return await agClient.GetAsync(url?.ToString() + "?f=json");
				}
			}
		}
	}
}
