using System;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Esri.ArcGISRuntime.Http;
using Esri.ArcGISRuntime.Portal;

namespace ArcGISForCad.Rest.Portal
{
  // https://developers.arcgis.com/rest/users-groups-and-items/item-data.htm
  // https://developers.arcgis.com/rest/users-groups-and-items/imagery-layer-item-data.htm
  public class ImageryLayerPortalItemData : PortalItemData
  {
    /// <summary>
    /// Null until loaded; the public getters below guard it with null checks so they return null
    /// rather than throw.
    /// </summary>
    internal RestImageryLayerPortalItemData RestPortalItemData { get; private set; }

    public string ProcessingTemplateName => RestPortalItemData?.RenderingRule?.ProcessingTemplateName;
    /// <summary>
    /// The inner value is not nullable, so a loaded item without an opacity key reports 0, not
    /// null.
    /// </summary>
    public double? Opacity => RestPortalItemData?.Opacity;

    public static async Task<ImageryLayerPortalItemData> CreateAsync(Uri url)
    {
      // Null input returns null instead of throwing; callers must treat null as "no item data" for
      // every failure.
      if (url == null) return null;

      try
      {
        var portalItem = new ImageryLayerPortalItemData(url);

        // Any load or parse failure is swallowed and also reported as null.
        return await portalItem.LoadImageryLayerPortalItemData();
      }
      catch
      {
        return null;
      }
    }

    /// <summary>
    /// Private so the object is only produced through CreateAsync, which performs the load.
    /// </summary>
    private ImageryLayerPortalItemData(Uri url)
    {
      PortalItemDataUrl = url;
    }

    private async Task<ImageryLayerPortalItemData> LoadImageryLayerPortalItemData()
    {
      // If the fetch returned null, DeserializeObject throws, which CreateAsync turns into a null
      // result.
      RestPortalItemData = JsonConvert.DeserializeObject<RestImageryLayerPortalItemData>(
        await GetPortalItemDataJsonString()
      );
      return this;
    }
  }

  // https://developers.arcgis.com/rest/users-groups-and-items/item-data.htm
  public abstract class PortalItemData
  {
    protected Uri PortalItemDataUrl { get; set; }

    /// <summary>
    ///   Can also take the following optional parameters
    ///   f
    ///   The response format. The default response format is html. Values: html | json
    ///   token
    ///   This parameter is required if a username and password, API key, or OAuth identity are not specified in
    ///   ArcGISRuntimeEnvironment.ApiKey or the client has NOT called ArcGISRuntimeEnvironment.Initialize and passed in credentials
    ///   from an ArcGIS Identity.
    /// </summary>
    /// <returns></returns>
    protected async Task<string> GetPortalItemDataJsonString()
    {
      try
      {
        using (var agHandler = new ArcGISHttpMessageHandler())
        using (var agClient = new HttpClient(agHandler))
        {
          // Appends "/data?f=json" to the item URL as given; a URL ending in a slash gives a
          // double slash. A null URL yields the relative "/data?f=json", which makes the request
          // fail.
          var response = await agClient.GetAsync(PortalItemDataUrl?.ToString() + "/data?f=json");
          // The body is returned for any status code, so an error page or error JSON reaches the
          // caller as if it were item data.
          return await response.Content.ReadAsStringAsync();
        }
      }
      catch (Exception)
      {
        // Network failures return null rather than throwing.
        return null;
      }
    }
  }

  // https://developers.arcgis.com/rest/users-groups-and-items/imagery-layer-item-data.htm
  internal class RestImageryLayerPortalItemData
  {
    // The ids of the bands for this imagery layer.
    [JsonProperty("bandIds")] internal int[] BandIds { get; set; }

    /// <summary>
    /// A field, not a property; Json.NET maps it through the attribute even though it is internal.
    /// </summary>
    [JsonProperty("renderingRule")] internal RestRenderingRule RenderingRule;

    [JsonProperty("visibility")] internal bool Visibility { get; set; }
    /// <summary>
    /// Internal members are read only because each carries JsonProperty.
    /// </summary>
    [JsonProperty("opacity")] internal double Opacity { get; set; }

  }

  internal class RestRenderingRule
  {
    // https://developers.arcgis.com/rest/users-groups-and-items/imagery-layer-item-data.htm#ESRI_SECTION3_ACDB6594F54944F8AF676FAF57D39005
    [JsonProperty("rasterFunction")] internal string ProcessingTemplateName;
  }
}
