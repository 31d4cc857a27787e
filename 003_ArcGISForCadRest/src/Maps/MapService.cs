/*
 * Posts export and identify requests to the map service at Uri, appending the operation name to it
 * and packaging each parameters object's dictionary with RequestHandler.PackagePayload. Each call
 * creates its own ArcGIS Runtime handler and client and disposes of them after the response.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace ArcGISForCad.Rest.Maps
{
	public class MapService
	{
		public Uri Uri { get; set; }
		
		public async Task<HttpResponseMessage> Export(ExportMapParameters parameters)
		{
			try
			{
				// Uri is joined as text, so a trailing slash on it gives a double slash.
				var queryUrl = Uri + "/export";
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
				// Any exception, including one thrown while building the parameters, returns null.
				return null;
			}
		}

		public async Task<HttpResponseMessage> Identify(IdentifyMapParameters parameters)
		{
			try
			{
				var queryUrl = Uri + "/identify";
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
				return null;
			}
		}

	}
}
