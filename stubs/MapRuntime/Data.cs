// Stand-in for the map runtime: feature service tables, features, attachments, service geodatabases and service descriptions, read and edited over HTTP.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Esri.ArcGISRuntime.ArcGISServices;
using Esri.ArcGISRuntime.Geometry;
using Newtonsoft.Json.Linq;

namespace Esri.ArcGISRuntime.ArcGISServices
{
    public enum VersionAccess { Public, Protected, Private }

    public class MapServiceCapabilities
    {
        internal MapServiceCapabilities(string capabilities)
        {
            var names = (capabilities ?? "").Split(',').Select(c => c.Trim()).ToList();
            SupportsQuery = names.Contains("Query");
            SupportsTilesOnly = names.Contains("TilesOnly");
        }

        public bool SupportsQuery { get; }
        public bool SupportsTilesOnly { get; }
    }

    public class ArcGISMapServiceInfo
    {
        internal ArcGISMapServiceInfo(Uri source, JObject json)
        {
            Source = source;
            Capabilities = new MapServiceCapabilities((string)json["capabilities"]);
        }

        public Uri Source { get; }
        public MapServiceCapabilities Capabilities { get; }
    }

    public class ArcGISImageServiceInfo
    {
        internal ArcGISImageServiceInfo(Uri uri, JObject json)
        {
            Uri = uri;
            Name = (string)json["name"];
            Extent = GeometryJson.ReadEnvelope(json["extent"]);
            RenderingRuleInfos = json["rasterFunctionInfos"]?.OfType<JObject>()
                .Select(f => new Rasters.RenderingRuleInfo((string)f["name"], (string)f["description"], (string)f["help"])).ToList()
                ?? new List<Rasters.RenderingRuleInfo>();
        }

        public Uri Uri { get; }
        public string Name { get; }
        public Envelope Extent { get; }
        public IReadOnlyList<Rasters.RenderingRuleInfo> RenderingRuleInfos { get; }
    }

    public class ArcGISFeatureLayerInfo
    {
        internal ArcGISFeatureLayerInfo(Uri source, JObject json)
        {
            Source = source;
            Json = json;
            DisplayFieldName = (string)json["displayField"];
        }

        internal JObject Json { get; }
        public Uri Source { get; }
        public string DisplayFieldName { get; }
    }
}

namespace Esri.ArcGISRuntime.Data
{
    public class QueryParameters
    {
        public IList<long> ObjectIds { get; } = new List<long>();
        public string WhereClause { get; set; } = "1=1";
    }

    public class Feature
    {
        internal Feature(FeatureTable table, IDictionary<string, object> attributes, Geometry.Geometry geometry)
        {
            FeatureTable = table; Attributes = attributes; Geometry = geometry;
        }

        public FeatureTable FeatureTable { get; }
        public IDictionary<string, object> Attributes { get; }
        public Geometry.Geometry Geometry { get; }
    }

    public class FeatureQueryResult : IEnumerable<Feature>
    {
        private readonly IReadOnlyList<Feature> _features;
        internal FeatureQueryResult(IReadOnlyList<Feature> features) { _features = features; }
        public IEnumerator<Feature> GetEnumerator() => _features.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class RelatedFeatureQueryResult : FeatureQueryResult
    {
        internal RelatedFeatureQueryResult(IReadOnlyList<Feature> features) : base(features) { }
    }

    public abstract class FeatureTable : Loadable
    {
        public string TableName { get; protected set; }
        public Geometry.GeometryType GeometryType { get; protected set; }
        public bool HasZ { get; protected set; }
        public bool HasM { get; protected set; }
        public SpatialReference SpatialReference { get; protected set; }
        public Envelope Extent { get; protected set; }
        public abstract Task<FeatureQueryResult> QueryFeaturesAsync(QueryParameters parameters);
    }

    /// <summary>A feature service layer or table; queries and edits go to its REST resource.</summary>
    public class ArcGISFeatureTable : FeatureTable
    {
        internal ArcGISFeatureTable(Uri source) { Source = source ?? throw new ArgumentNullException(nameof(source)); }

        public Uri Source { get; }
        public ArcGISFeatureLayerInfo LayerInfo { get; private set; }
        public string ObjectIdField { get; private set; }
        public bool HasAttachments { get; private set; }
        internal string VersionName { get; set; }
        internal readonly List<ArcGISFeature> EditedFeatures = new List<ArcGISFeature>();

        protected override async Task OnLoadAsync()
        {
            var json = await Rest.GetAsync(Source).ConfigureAwait(false);
            LayerInfo = new ArcGISFeatureLayerInfo(Source, json);
            TableName = (string)json["name"];
            ObjectIdField = (string)json["objectIdField"] ?? json["fields"]?.FirstOrDefault(f => (string)f["type"] == "esriFieldTypeOID")?.Value<string>("name");
            GeometryType = GeometryJson.ReadGeometryType((string)json["geometryType"]);
            HasAttachments = (bool?)json["hasAttachments"] ?? false;
            HasZ = (bool?)json["hasZ"] ?? false;
            HasM = (bool?)json["hasM"] ?? false;
            Extent = GeometryJson.ReadEnvelope(json["extent"]);
            SpatialReference = Extent?.SpatialReference ?? GeometryJson.ReadSpatialReference(json["sourceSpatialReference"]);
        }

        internal Uri FeatureUri(long objectId, string path) => Rest.Child(Source, objectId + "/" + path);

        private Feature ReadFeature(JObject json, SpatialReference sr, ArcGISFeatureTable table) =>
            new ArcGISFeature(table, ((JObject)json["attributes"])?.Properties().ToDictionary(p => p.Name, p => ((JValue)p.Value).Value) ?? new Dictionary<string, object>(),
                GeometryJson.ReadGeometry(json["geometry"] as JObject, sr));

        public override async Task<FeatureQueryResult> QueryFeaturesAsync(QueryParameters parameters)
        {
            await LoadAsync().ConfigureAwait(false);
            var json = await Rest.PostAsync(Rest.Child(Source, "query"), new Dictionary<string, string>
            {
                { "where", parameters.WhereClause }, { "objectIds", parameters.ObjectIds.Count == 0 ? null : string.Join(",", parameters.ObjectIds) },
                { "outFields", "*" }, { "returnGeometry", "true" }, { "gdbVersion", VersionName }
            }).ConfigureAwait(false);
            var sr = GeometryJson.ReadSpatialReference(json["spatialReference"]) ?? SpatialReference;
            return new FeatureQueryResult(json["features"]?.OfType<JObject>().Select(f => ReadFeature(f, sr, this)).ToList() ?? new List<Feature>());
        }

        /// <summary>One result per relationship of the layer, holding the records related to the feature.</summary>
        public async Task<IReadOnlyList<RelatedFeatureQueryResult>> QueryRelatedFeaturesAsync(ArcGISFeature feature)
        {
            await LoadAsync().ConfigureAwait(false);
            var results = new List<RelatedFeatureQueryResult>();
            foreach (var relationship in LayerInfo.Json["relationships"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var related = new ServiceFeatureTable(new Uri(Regex.Replace(Source.AbsoluteUri.TrimEnd('/'), @"/\d+$", "/" + (int)relationship["relatedTableId"])));
                await related.LoadAsync().ConfigureAwait(false);
                var json = await Rest.PostAsync(Rest.Child(Source, "queryRelatedRecords"), new Dictionary<string, string>
                {
                    { "objectIds", feature.ObjectId.ToString() }, { "relationshipId", (string)relationship["id"] }, { "outFields", "*" }, { "gdbVersion", VersionName }
                }).ConfigureAwait(false);
                var sr = GeometryJson.ReadSpatialReference(json["spatialReference"]) ?? related.SpatialReference;
                results.Add(new RelatedFeatureQueryResult(json["relatedRecordGroups"]?.SelectMany(g => g["relatedRecords"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
                    .Select(r => ReadFeature(r, sr, related)).ToList() ?? new List<Feature>()));
            }
            return results;
        }
    }

    public class ServiceFeatureTable : ArcGISFeatureTable
    {
        public ServiceFeatureTable(Uri uri) : base(uri) { }

        /// <summary>Sends the attachment edits kept on the table's features: one result per feature.</summary>
        public async Task<IReadOnlyList<EditResult>> ApplyEditsAsync()
        {
            // Only attachment edits are sent here. The runtime's ApplyEditsAsync also sends the
            // feature adds, updates and deletes kept on the table.
            var results = new List<EditResult>();
            List<ArcGISFeature> features;
            lock (EditedFeatures) { features = EditedFeatures.ToList(); EditedFeatures.Clear(); }
            foreach (var feature in features)
            {
                var attachmentResults = new List<EditResult>();
                foreach (var added in feature.AddedAttachments)
                {
                    var content = new MultipartFormDataContent();
                    var file = new ByteArrayContent(added.Data);
                    file.Headers.ContentType = MediaTypeHeaderValue.Parse(added.ContentType ?? "application/octet-stream");
                    content.Add(file, "attachment", added.Name);
                    content.Add(new StringContent("json"), "f");
                    if (VersionName != null) content.Add(new StringContent(VersionName), "gdbVersion");
                    attachmentResults.Add(await EditResult.FromAsync(() => Rest.PostAsync(FeatureUri(feature.ObjectId, "addAttachment"), null, content), "addAttachmentResult").ConfigureAwait(false));
                }
                if (feature.DeletedAttachments.Count > 0)
                    attachmentResults.Add(await EditResult.FromAsync(() => Rest.PostAsync(FeatureUri(feature.ObjectId, "deleteAttachments"), new Dictionary<string, string>
                    {
                        { "attachmentIds", string.Join(",", feature.DeletedAttachments.Select(a => a.Id)) }, { "gdbVersion", VersionName }
                    }), "deleteAttachmentResults[0]").ConfigureAwait(false));
                feature.AddedAttachments.Clear();
                feature.DeletedAttachments.Clear();
                results.Add(new FeatureEditResult(feature.ObjectId, attachmentResults));
            }
            return results;
        }
    }

    public class EditResult
    {
        internal EditResult(long objectId, Exception error) { ObjectId = objectId; Error = error; }
        public long ObjectId { get; }
        public Exception Error { get; }
        public virtual bool CompletedWithErrors => Error != null;

        internal static async Task<EditResult> FromAsync(Func<Task<JObject>> send, string path)
        {
            try
            {
                var result = (await send().ConfigureAwait(false)).SelectToken(path);
                var error = (bool?)result?["success"] == true ? null : new Exception((string)result?.SelectToken("error.description") ?? "The edit failed.");
                return new EditResult((long?)result?["objectId"] ?? -1, error);
            }
            catch (Exception e)
            {
                return new EditResult(-1, e);
            }
        }
    }

    public class FeatureEditResult : EditResult
    {
        internal FeatureEditResult(long objectId, IReadOnlyList<EditResult> attachmentResults) : base(objectId, null) { AttachmentResults = attachmentResults; }
        public IReadOnlyList<EditResult> AttachmentResults { get; }
        public override bool CompletedWithErrors => AttachmentResults.Any(a => a.CompletedWithErrors);
    }

    public class Attachment
    {
        private readonly ArcGISFeature _feature;

        internal Attachment(ArcGISFeature feature, long id, string name, string contentType, byte[] data)
        {
            _feature = feature; Id = id; Name = name; ContentType = contentType; Data = data;
        }

        public long Id { get; }
        public string Name { get; }
        public string ContentType { get; }
        internal byte[] Data { get; }

        public async Task<Stream> GetDataAsync() => new MemoryStream(Data ??
            await Rest.GetBytesAsync(((ArcGISFeatureTable)_feature.FeatureTable).FeatureUri(_feature.ObjectId, "attachments/" + Id)).ConfigureAwait(false));
    }

    /// <summary>A feature of a service table; attachment edits are kept until the table applies them.</summary>
    public class ArcGISFeature : Feature, ILoadable
    {
        internal ArcGISFeature(ArcGISFeatureTable table, IDictionary<string, object> attributes, Geometry.Geometry geometry) : base(table, attributes, geometry) { }

        internal long ObjectId => Convert.ToInt64(Attributes[((ArcGISFeatureTable)FeatureTable).ObjectIdField]);
        internal readonly List<Attachment> AddedAttachments = new List<Attachment>();
        internal readonly List<Attachment> DeletedAttachments = new List<Attachment>();

        /// <summary>A queried feature comes with all its fields, so it is loaded from the start.</summary>
        public LoadStatus LoadStatus => LoadStatus.Loaded;
        public Exception LoadError => null;
        public Task LoadAsync() => Task.CompletedTask;
        public Task RetryLoadAsync() => Task.CompletedTask;

        public async Task<IReadOnlyList<Attachment>> GetAttachmentsAsync()
        {
            var table = (ArcGISFeatureTable)FeatureTable;
            var json = await Rest.GetAsync(table.FeatureUri(ObjectId, "attachments"), table.VersionName == null ? null : "gdbVersion=" + Uri.EscapeDataString(table.VersionName)).ConfigureAwait(false);
            return (json["attachmentInfos"]?.OfType<JObject>().Select(a => new Attachment(this, (long)a["id"], (string)a["name"], (string)a["contentType"], null))
                    ?? Enumerable.Empty<Attachment>()).Where(a => DeletedAttachments.All(d => d.Id != a.Id)).Concat(AddedAttachments).ToList();
        }

        public Task<Attachment> AddAttachmentAsync(string name, string contentType, byte[] data)
        {
            var attachment = new Attachment(this, -1, Path.GetFileName(name), contentType, data);
            AddedAttachments.Add(attachment);
            MarkEdited();
            return Task.FromResult(attachment);
        }

        public Task DeleteAttachmentAsync(Attachment attachment)
        {
            if (!AddedAttachments.Remove(attachment)) DeletedAttachments.Add(attachment);
            MarkEdited();
            return Task.CompletedTask;
        }

        private void MarkEdited()
        {
            var edited = ((ArcGISFeatureTable)FeatureTable).EditedFeatures;
            lock (edited) if (!edited.Contains(this)) edited.Add(this);
        }
    }

    public class ServiceVersionInfo
    {
        internal ServiceVersionInfo(JObject json)
        {
            Name = (string)json["versionName"];
            VersionId = Guid.TryParse((string)json["versionGuid"], out var id) ? id : (Guid?)null;
            Description = (string)json["description"];
            Access = (string)json["access"] switch { "public" => VersionAccess.Public, "protected" => VersionAccess.Protected, _ => VersionAccess.Private };
        }

        public string Name { get; }
        public Guid? VersionId { get; }
        public string Description { get; }
        public VersionAccess Access { get; }
    }

    public class ServiceVersionParameters
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public VersionAccess Access { get; set; }
    }

    /// <summary>A feature service with its version management service beside it.</summary>
    public class ServiceGeodatabase : Loadable
    {
        private readonly List<ServiceFeatureTable> _tables = new List<ServiceFeatureTable>();
        private string _versionName;

        public ServiceGeodatabase(Uri serviceUri)
        {
            Uri = new Uri(Regex.Replace(serviceUri.GetLeftPart(UriPartial.Path).TrimEnd('/'), @"/\d+$", ""));
        }

        public Uri Uri { get; }
        public bool SupportsBranchVersioning { get; private set; }
        public string DefaultVersionName { get; private set; }
        private Uri VersionManagementUri => new Uri(Regex.Replace(Uri.AbsoluteUri, "FeatureServer$", "VersionManagementServer", RegexOptions.IgnoreCase));

        protected override async Task OnLoadAsync()
        {
            await Rest.GetAsync(Uri).ConfigureAwait(false);
            try
            {
                DefaultVersionName = (string)(await Rest.GetAsync(VersionManagementUri).ConfigureAwait(false))["defaultVersionName"];
                SupportsBranchVersioning = true;
            }
            catch (Http.ArcGISWebException) { SupportsBranchVersioning = false; }
            catch (HttpRequestException) { SupportsBranchVersioning = false; }
        }

        public async Task<IReadOnlyList<ServiceVersionInfo>> GetVersionsAsync()
        {
            var json = await Rest.GetAsync(Rest.Child(VersionManagementUri, "versionInfos")).ConfigureAwait(false);
            return json["versions"]?.OfType<JObject>().Select(v => new ServiceVersionInfo(v)).ToList() ?? new List<ServiceVersionInfo>();
        }

        public async Task<ServiceVersionInfo> CreateVersionAsync(ServiceVersionParameters parameters)
        {
            var json = await Rest.PostAsync(Rest.Child(VersionManagementUri, "create"), new Dictionary<string, string>
            {
                { "versionName", parameters.Name }, { "description", parameters.Description }, { "accessPermission", parameters.Access.ToString().ToLowerInvariant() }
            }).ConfigureAwait(false);
            return new ServiceVersionInfo((JObject)json["versionInfo"]);
        }

        /// <summary>Every table taken from this geodatabase reads and edits the version switched to.</summary>
        public Task SwitchVersionAsync(string versionName)
        {
            _versionName = versionName;
            foreach (var table in _tables) table.VersionName = versionName;
            return Task.CompletedTask;
        }

        public ServiceFeatureTable GetTable(long layerId)
        {
            var table = _tables.FirstOrDefault(t => t.Source.AbsoluteUri.EndsWith("/" + layerId));
            if (table == null) _tables.Add(table = new ServiceFeatureTable(Rest.Child(Uri, layerId.ToString())));
            table.VersionName = _versionName;
            return table;
        }
    }
}
