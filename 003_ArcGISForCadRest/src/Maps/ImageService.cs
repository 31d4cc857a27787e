/*
 * Extends MapService for image services. Export is hidden by a version that posts the same export
 * parameters to exportImage. The service's properties are read by a GET with f=json and then
 * deserialized.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace ArcGISForCad.Rest.Maps
{
	public class ImageService : MapService
	{
		/// <summary>
		/// Because this uses new rather than override, a call through a MapService reference runs
		/// the base export instead.
		/// </summary>
		public new async Task<HttpResponseMessage> Export(ExportMapParameters parameters)
		{
			try
			{
				var queryUrl = Uri + "/exportImage";
				var payload = RequestHandler.PackagePayload(parameters.ToJsonDictionary());

				using (var agHandler = new Esri.ArcGISRuntime.Http.ArcGISHttpMessageHandler())
				{
					using (var agClient = new HttpClient(agHandler))
					{
						var response = await agClient.PostAsync(queryUrl, payload);
						return response;
					}
				}
			}
			catch (Exception)
			{
				// Unlike the base Export, a failure here reaches the caller rather than yielding
				// null.
				throw;
			}
		}

		public async Task<ImageServiceProperties> GetImageServicePropertiesAsync()
		{
			var response = await HttpGetImageServerAsync();

			return JsonConvert.DeserializeObject<ImageServiceProperties>(
					await response.Content.ReadAsStringAsync());
		}

		private async Task<HttpResponseMessage> HttpGetImageServerAsync()
		{
			using (var agHandler = new Esri.ArcGISRuntime.Http.ArcGISHttpMessageHandler())
			{
				using (var agClient = new HttpClient(agHandler))
				{
					return await agClient.GetAsync(this.Uri + "?f=json");
				}
			}
		}
	}
}
