// Stand-in for the map runtime: maps, layers, rasters, renderers and symbols, images and the locator; services are read over HTTP, nothing is drawn.
using System;
using System.Collections.Generic;
using Color = System.Drawing.Color;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Data;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Portal;
using Esri.ArcGISRuntime.Rasters;
using Esri.ArcGISRuntime.Symbology;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime.Mapping
{
    public class Map
    {
        public Map(SpatialReference spatialReference) { SpatialReference = spatialReference; }
        public SpatialReference SpatialReference { get; }
    }

    public interface ILayerContent
    {
        string Name { get; }
        bool IsVisible { get; set; }
        bool CanChangeVisibility { get; }
        IReadOnlyList<ILayerContent> SublayerContents { get; }
    }

    public abstract class Layer : Loadable
    {
        public string Name { get; set; }
        public Item Item { get; protected set; }
        public SpatialReference SpatialReference { get; protected set; }
        public Envelope FullExtent { get; protected set; }
        public virtual IReadOnlyList<ILayerContent> SublayerContents { get; protected set; } = new List<ILayerContent>();
    }

    public class FeatureLayer : Layer
    {
        public FeatureLayer(Uri uri) : this(new ServiceFeatureTable(uri)) { }

        public FeatureLayer(PortalItem item, long layerId) : this(new ServiceFeatureTable(Rest.Child(item.ServiceUrl, layerId.ToString()))) { Item = item; }

        public FeatureLayer(FeatureTable featureTable) { FeatureTable = featureTable; }

        public FeatureTable FeatureTable { get; }
        public string DefinitionExpression { get; set; }
        public Renderer Renderer { get; set; }

        protected override async Task OnLoadAsync()
        {
            await FeatureTable.LoadAsync().ConfigureAwait(false);
            Name ??= FeatureTable.TableName;
            SpatialReference = FeatureTable.SpatialReference;
            FullExtent = FeatureTable.Extent;
            Renderer ??= Renderer.FromJson((FeatureTable as ArcGISFeatureTable)?.LayerInfo?.Json.SelectToken("drawingInfo.renderer") as JObject);
        }
    }

    public class ArcGISSublayer : ILayerContent
    {
        internal ArcGISSublayer(JObject json, IReadOnlyList<ILayerContent> sublayers)
        {
            Id = (long)json["id"];
            Name = (string)json["name"];
            IsVisible = (bool?)json["defaultVisibility"] ?? true;
            SublayerContents = sublayers;
        }

        public long Id { get; }
        public string Name { get; }
        public bool IsVisible { get; set; }
        public bool CanChangeVisibility => true;
        public IReadOnlyList<ILayerContent> SublayerContents { get; }
    }

    /// <summary>A map service layer: reads the service description and its tree of sublayers.</summary>
    public abstract class ArcGISMapServiceLayer : Layer
    {
        private protected ArcGISMapServiceLayer(Uri source) { Source = source; }

        public Uri Source { get; private set; }
        public ArcGISMapServiceInfo ServiceInfo { get; private set; }

        protected override async Task OnLoadAsync()
        {
            Source ??= (Item as PortalItem)?.ServiceUrl ?? throw new InvalidOperationException("The layer has no service.");
            var json = await Rest.GetAsync(Source).ConfigureAwait(false);
            ServiceInfo = new ArcGISMapServiceInfo(Source, json);
            Name ??= Item?.Title ?? (string)json["mapName"];
            FullExtent = GeometryJson.ReadEnvelope(json["fullExtent"]);
            SpatialReference = GeometryJson.ReadSpatialReference(json["spatialReference"]) ?? FullExtent?.SpatialReference;
            var layers = json["layers"]?.OfType<JObject>().ToList() ?? new List<JObject>();
            IReadOnlyList<ILayerContent> Children(long parent) => layers.Where(l => ((long?)l["parentLayerId"] ?? -1) == parent)
                .Select(l => (ILayerContent)new ArcGISSublayer(l, Children((long)l["id"]))).ToList();
            SublayerContents = Children(-1);
        }
    }

    public class ArcGISMapImageLayer : ArcGISMapServiceLayer
    {
        public ArcGISMapImageLayer(Uri uri) : base(uri) { }
        public ArcGISMapImageLayer(PortalItem item) : base(null) { Item = item; }
    }

    public class ArcGISTiledLayer : ArcGISMapServiceLayer
    {
        public ArcGISTiledLayer(Uri uri) : base(uri) { }
    }

    public class RasterLayer : Layer
    {
        public RasterLayer(Raster raster) { Raster = raster; }
        public RasterLayer(PortalItem item) { Item = item; }

        public Raster Raster { get; set; }

        protected override async Task OnLoadAsync()
        {
            Raster ??= new ImageServiceRaster((Item as PortalItem)?.ServiceUrl ?? throw new InvalidOperationException("The layer has no raster."));
            await Raster.LoadAsync().ConfigureAwait(false);
            var info = (Raster as ImageServiceRaster)?.ServiceInfo;
            Name ??= Item?.Title ?? info?.Name;
            FullExtent = info?.Extent;
            SpatialReference = FullExtent?.SpatialReference;
        }
    }
}

namespace Esri.ArcGISRuntime.Rasters
{
    public abstract class Raster : Loadable { }

    public class ImageServiceRaster : Raster
    {
        public ImageServiceRaster(Uri uri) { Uri = uri ?? throw new ArgumentNullException(nameof(uri)); }

        public Uri Uri { get; }
        public ArcGISImageServiceInfo ServiceInfo { get; private set; }

        protected override async Task OnLoadAsync() => ServiceInfo = new ArcGISImageServiceInfo(Uri, await Rest.GetAsync(Uri).ConfigureAwait(false));
    }

    public class RenderingRuleInfo
    {
        internal RenderingRuleInfo(string name, string description, string help) { Name = name; Description = description; Help = help; }
        public string Name { get; }
        public string Description { get; }
        public string Help { get; }
    }
}

namespace Esri.ArcGISRuntime.Symbology
{
    public abstract class Symbol
    {
        internal static Color ReadColor(JToken json) => json is JArray c && c.Count >= 3
            ? Color.FromArgb(c.Count > 3 ? (int)c[3] : 255, (int)c[0], (int)c[1], (int)c[2]) : Color.Empty;

        /// <summary>The simple marker, line and fill symbols; other kinds are not read.</summary>
        internal static Symbol FromJson(JToken json) => (string)json?["type"] switch
        {
            "esriSMS" => new SimpleMarkerSymbol { Color = ReadColor(json["color"]) },
            "esriSLS" => new SimpleLineSymbol { Color = ReadColor(json["color"]) },
            "esriSFS" => new SimpleFillSymbol { Color = ReadColor(json["color"]) },
            _ => null
        };
    }

    public abstract class LineSymbol : Symbol { public Color Color { get; set; } }
    public abstract class FillSymbol : Symbol { public Color Color { get; set; } }
    public abstract class MultilayerSymbol : Symbol { public Color Color { get; set; } }
    public class SimpleMarkerSymbol : Symbol { public Color Color { get; set; } }
    public class SimpleLineSymbol : LineSymbol { }
    public class SimpleFillSymbol : FillSymbol { }

    public abstract class Renderer
    {
        /// <summary>
        /// Only simple and unique-value renderers are read here, and each unique value keeps its
        /// label and symbol but not its values; the runtime also reads class-breaks and other
        /// renderer kinds.
        /// </summary>
        internal static Renderer FromJson(JObject json) => (string)json?["type"] switch
        {
            "simple" => new SimpleRenderer { Symbol = Symbol.FromJson(json["symbol"]) },
            "uniqueValue" => new UniqueValueRenderer
            {
                DefaultSymbol = Symbol.FromJson(json["defaultSymbol"]),
                UniqueValues = json["uniqueValueInfos"]?.Select(u => new UniqueValue { Label = (string)u["label"], Symbol = Symbol.FromJson(u["symbol"]) }).ToList() ?? new List<UniqueValue>()
            },
            _ => null
        };
    }

    public class SimpleRenderer : Renderer { public Symbol Symbol { get; set; } }

    public class UniqueValue
    {
        public string Label { get; set; }
        public Symbol Symbol { get; set; }
    }

    public class UniqueValueRenderer : Renderer
    {
        public Symbol DefaultSymbol { get; set; }
        public IList<UniqueValue> UniqueValues { get; set; } = new List<UniqueValue>();
    }
}

namespace Esri.ArcGISRuntime.UI
{
    /// <summary>An image at a URL, read over HTTP when loaded.</summary>
    public class RuntimeImage : Loadable
    {
        public RuntimeImage(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
        internal byte[] Data { get; private set; }
        protected override async Task OnLoadAsync() => Data = await Rest.GetBytesAsync(Uri).ConfigureAwait(false);
    }

    public static class RuntimeImageExtensions
    {
        public static async Task<ImageSource> ToImageSourceAsync(this RuntimeImage image)
        {
            await image.LoadAsync().ConfigureAwait(false);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.StreamSource = new MemoryStream(image.Data);
            bitmap.EndInit();
            bitmap.Freeze();
            return bitmap;
        }
    }
}

namespace Esri.ArcGISRuntime.Tasks.Geocoding
{
    public class LocatorInfo
    {
        internal LocatorInfo(JObject json)
        {
            Description = (string)json["serviceDescription"];
            Properties = (json["locatorProperties"] as JObject)?.Properties().ToDictionary(p => p.Name, p => p.Value.ToString()) ?? new Dictionary<string, string>();
            SupportsAddresses = ((string)json["capabilities"] ?? "").Split(',').Select(c => c.Trim()).Contains("Geocode");
        }

        public string Description { get; }
        public Dictionary<string, string> Properties { get; }
        public bool SupportsAddresses { get; }
    }

    public class GeocodeParameters
    {
        public SpatialReference OutputSpatialReference { get; set; }
        public Geometry.Geometry SearchArea { get; set; }
        public int MaxResults { get; set; }
        public IList<string> ResultAttributeNames { get; } = new List<string>();
    }

    public class GeocodeResult
    {
        internal GeocodeResult(JObject json, SpatialReference sr)
        {
            Label = (string)json["address"];
            Score = (double?)json["score"] ?? 0;
            Attributes = (json["attributes"] as JObject)?.Properties().ToDictionary(p => p.Name, p => ((JValue)p.Value).Value) ?? new Dictionary<string, object>();
            DisplayLocation = GeometryJson.ReadGeometry(json["location"] as JObject, sr) as MapPoint;
        }

        public string Label { get; }
        public double Score { get; }
        public IReadOnlyDictionary<string, object> Attributes { get; }
        public MapPoint DisplayLocation { get; }
    }

    public class SuggestResult
    {
        internal SuggestResult(JObject json) { Label = (string)json["text"]; IsCollection = (bool?)json["isCollection"] ?? false; }
        public string Label { get; }
        public bool IsCollection { get; }
    }

    /// <summary>A geocode service: its description is read on creation, searches go to findAddressCandidates.</summary>
    public class LocatorTask
    {
        private LocatorTask(Uri uri) { Uri = uri; }

        public Uri Uri { get; }
        public LocatorInfo LocatorInfo { get; private set; }

        public static async Task<LocatorTask> CreateAsync(Uri uri) =>
            new LocatorTask(uri) { LocatorInfo = new LocatorInfo(await Rest.GetAsync(uri).ConfigureAwait(false)) };

        private static string SpatialReferenceJson(SpatialReference sr) => sr == null ? null
            : sr.Wkid != 0 ? new JObject { ["wkid"] = sr.Wkid }.ToString(Newtonsoft.Json.Formatting.None) : new JObject { ["wkt"] = sr.WkText }.ToString(Newtonsoft.Json.Formatting.None);

        public async Task<IReadOnlyList<GeocodeResult>> GeocodeAsync(string searchText, GeocodeParameters parameters)
        {
            var area = parameters.SearchArea?.Extent;
            var json = await Rest.PostAsync(Rest.Child(Uri, "findAddressCandidates"), new Dictionary<string, string>
            {
                { "SingleLine", searchText },
                { "outFields", parameters.ResultAttributeNames.Count == 0 ? null : string.Join(",", parameters.ResultAttributeNames) },
                { "maxLocations", parameters.MaxResults > 0 ? parameters.MaxResults.ToString() : null },
                { "outSR", SpatialReferenceJson(parameters.OutputSpatialReference) },
                { "searchExtent", area == null || area.IsEmpty ? null : new JObject
                    {
                        ["xmin"] = area.XMin, ["ymin"] = area.YMin, ["xmax"] = area.XMax, ["ymax"] = area.YMax,
                        ["spatialReference"] = area.SpatialReference == null ? null : JObject.Parse(SpatialReferenceJson(area.SpatialReference))
                    }.ToString(Newtonsoft.Json.Formatting.None) }
            }).ConfigureAwait(false);
            var sr = GeometryJson.ReadSpatialReference(json["spatialReference"]) ?? parameters.OutputSpatialReference;
            return json["candidates"]?.OfType<JObject>().Select(c => new GeocodeResult(c, sr)).ToList() ?? new List<GeocodeResult>();
        }
    }
}
