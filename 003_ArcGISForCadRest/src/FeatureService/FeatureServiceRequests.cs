/*
 * Wraps one ArcGIS REST feature layer URL. It reads the layer's schema, object ids, attributes,
 * geometries, counts and last-edit times through form-encoded POSTs to its query endpoint, and
 * writes adds, updates and deletes through applyEdits and deleteFeatures. The constructor reads
 * the layer description once to learn the object id field and the server's record limit. That
 * limit later sizes the comma-joined id batches built by BatchJobObjectIds. The optional Envelope
 * filter, spatial reference, version name and datum transformation are shared state that each
 * request folds into its parameter dictionary. Raw geometry tokens from GetFeatures can be turned
 * into points, multipoints, polylines and polygons by the static Parse methods, which build each
 * part segment by segment.
 */
using ArcGISForCad.CommonData;
using ArcGISForCad.CommonData.Annotations;
using ArcGISForCad.CommonData.Rest;
using ArcGISForCad.Rest.Common;
using ArcGISForCad.Rest.Dataset;
using ArcGISForCad.Rest.JsonConverters;
using Esri.ArcGISRuntime.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;

namespace ArcGISForCad.Rest.FeatureService
{
    #region FeatureServiceRequests
    /// <summary>
    /// Provides requests for reading feature service
    /// </summary>
    public class FeatureServiceRequests : RequestHandler
    {
        #region Constants
        /// <summary>
        /// Where clause that matches every row, so queries are narrowed by objectIds or by geometry
        /// rather than by attribute values.
        /// </summary>
        private const string WildWhereClause = "1=1";
        #endregion

        #region Static Fields
        /// <summary>
        /// Omits null members when serializing features and the spatial reference, so absent values
        /// are left out of the request JSON instead of being sent as null.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSerializerSettings = new JsonSerializerSettings {NullValueHandling = NullValueHandling.Ignore};

        /// <summary>
        ///     For each operation the relevant object path from the response
        /// </summary>
        private static readonly Dictionary<OperationType, string> OperationToken = new Dictionary<OperationType, string>
        {
            {OperationType.Add, "addResults"},
            {OperationType.Update, "updateResults"},
            {OperationType.Delete, "deleteResults"}
        };
        #endregion

        #region Fields
        /// <summary>
        /// Fallback of 1000 ids per request; the constructor replaces it with the layer's
        /// MaxRecordCount when the layer description can be read.
        /// </summary>
        private readonly int _maxServiceRecordCount = 1000;

        /// <summary>
        ///     Oid field name
        /// </summary>
        private readonly string _oidFieldName;
        #endregion

        #region Constructors
        /// <summary>
        /// Constructing the object makes a network request, because the layer description supplies
        /// the object id field and the record limit. When that read fails the object is still
        /// built, but the id field name stays null and the 1000 default limit remains.
        /// </summary>
        public FeatureServiceRequests(string url) : base(url)
        {
            var layerInfo = GetLayerProperties();
            if (layerInfo == null)
            {
                return;
            }

            _oidFieldName = layerInfo.ObjectIdField;
            _maxServiceRecordCount = layerInfo.MaxRecordCount;
            //If the specified oid name is not valid, try to get it from the list of fields
            if (string.IsNullOrWhiteSpace(_oidFieldName))
            {
                // Falls back to the first field whose type is esriFieldTypeOID; the name stays
                // null if no such field exists.
                _oidFieldName = layerInfo.Fields.FirstOrDefault(f => f.Type.Equals("esriFieldTypeOID"))?.Name;
            }
        }
        #endregion

        #region Properties

        /// <summary>
        /// Gets the batch size to be used with paging
        /// </summary>
        public int FetchFeatureBatchSize { get; } = 250;
        /// <summary>
        /// A single instance is built once per object. GetAttributes copies it before adding
        /// objectIds, so the collection initializer's Add never meets a duplicate key on the next
        /// batch.
        /// </summary>
        private Dictionary<string, string> AttributeQueryParameters { get; } = new Dictionary<string, string>
        {
            {"f", "json"},
            {"where", WildWhereClause},
            {"returnGeometry", "false"},
            {"outFields", "*"}
        };
        /// <summary>
        /// Optional JSON sent as datumTransformation on adds, updates and geometry queries; it is
        /// skipped when null or empty.
        /// </summary>
        public string DatumTransformationJsonString { get; set; }

        /// <summary>
        /// Geodatabase version sent as gdbVersion. Some parameter sets below include it directly,
        /// and the query and edit methods also set it when it is not blank.
        /// </summary>
        public string VersionName { get; set; }

        /// <summary>
        /// A new dictionary is returned on each get. Without a valid extent, rows are filtered only
        /// by the where clause and gdbVersion is included here. With a valid extent, the envelope
        /// is added as the query geometry and gdbVersion is left to GetLastEditTime.
        /// </summary>
        private Dictionary<string, string> EditTimeOnlyParameters
        {
            get
            {
                if (!IsValidExtent)
                {
                    return new Dictionary<string, string>
                    {
                        {"f", "json"},
                        {"returnGeometry", "false"},
                        {"outFields", "last_edited_date"},
                        {
                            "inSR", JsonConvert.SerializeObject(RestSpatialReference, Formatting.None,
                                                                JsonSerializerSettings)
                        },
                        {"where", WildWhereClause},
                        {"gdbVersion", VersionName}
                    };
                }
                else
                {
                    return new Dictionary<string, string>
                    {
                        {"f", "json"},
                        {"returnGeometry", "false"},
                        {"outFields", "last_edited_date"},
                        {"geometryType", "esriGeometryEnvelope"},
                        {"geometry", FilterGeometry},
                        {
                            "inSR", JsonConvert.SerializeObject(RestSpatialReference, Formatting.None,
                                                                JsonSerializerSettings)
                        },
                        {"where", WildWhereClause}
                    };
                }
            }
        }

        /// <summary>
        /// Count-only query parameters, built fresh on each get. The envelope filter is added only
        /// when IsValidExtent holds; otherwise the count covers every row that matches the where
        /// clause.
        /// </summary>
        private Dictionary<string, string> FeatureCountOnlyParameters
        {
            get
            {
                if (!IsValidExtent)
                {
                    return new Dictionary<string, string>
                    {
                        {"f", "json"},
                        {"returnCountOnly", "true"},
                        {
                            "inSR", JsonConvert.SerializeObject(RestSpatialReference, Formatting.None,
                                                                JsonSerializerSettings)
                        },
                        {"where", WildWhereClause},
                        {"gdbVersion", VersionName}
                    };
                }
                else
                {
                    return new Dictionary<string, string>
                    {
                        {"f", "json"},
                        {"returnCountOnly", "true"},
                        {"geometryType", "esriGeometryEnvelope"},
                        {"geometry", FilterGeometry},
                        {
                            "inSR", JsonConvert.SerializeObject(RestSpatialReference, Formatting.None,
                                                                JsonSerializerSettings)
                        },
                        {"where", WildWhereClause},
                        {"gdbVersion", VersionName}
                    };
                }
            }
        }

        /// <summary>
        /// Asks the query endpoint for object ids only; GetObjectIds merges these after
        /// QueryFilterParameters.
        /// </summary>
        private Dictionary<string, string> IdQueryParameters
        {
            get
            {
                return new Dictionary<string, string>
                {
                    {"f", "json"},
                    {"returnIdsOnly", "true"},
                    {"where", WildWhereClause},
                    {"gdbVersion", VersionName}
                };
            }
        }

        /// <summary>
        /// Layer-level applyEdits endpoint shared by AddFeatures and UpdateFeatures.
        /// </summary>
        private string ApplyEditsUrl => TargetUrl + "/applyEdits";

        private string DeleteUrl => TargetUrl + "/deleteFeatures";

        /// <summary>
        /// Each bound is formatted with G17 and the invariant culture, so the decimal separator is
        /// always '.' and the value round-trips; 1234.5 becomes "1234.5" on any locale. An absent
        /// Envelope yields an empty string.
        /// </summary>
        private string XMin => (Envelope?.XMin.ToString("G17", CultureInfo.InvariantCulture)) ?? string.Empty;

        private string XMax => (Envelope?.XMax.ToString("G17", CultureInfo.InvariantCulture)) ?? string.Empty;

        public string YMin => (Envelope?.YMin.ToString("G17", CultureInfo.InvariantCulture)) ?? string.Empty;

        private string YMax => (Envelope?.YMax.ToString("G17", CultureInfo.InvariantCulture)) ?? string.Empty;

        /// <summary>
        /// Builds the envelope as "xmin,ymin,xmax,ymax": bounds xmin 0, ymin 10, xmax 100 and ymax
        /// 50 give "0,10,100,50". The value is null when no usable extent exists.
        /// </summary>
        private string FilterGeometry
        {
            get
            {
                if (Envelope == null || !IsValidExtent)
                {
                    return null;
                }

                return string.Join(",", XMin, YMin, XMax, YMax);
            }
        }

        /// <summary>
        /// An extent is usable only when Envelope exists and none of its four bounds is NaN. A
        /// single NaN bound removes the spatial filter from the count and edit-time queries.
        /// </summary>
        private bool IsValidExtent
        {
            get
            {
                return Envelope != null &&
                       !( double.IsNaN(Envelope.XMin) ||
                          double.IsNaN(Envelope.YMin) ||
                          double.IsNaN(Envelope.XMax) ||
                          double.IsNaN(Envelope.YMax) );
            }
        }

        /// <summary>
        /// Requests geometry with z values and true curves, projected into RestSpatialReference.
        /// The curve output is what ParsePolygon and ParsePolyline read from curveRings and
        /// curvePaths.
        /// </summary>
        private Dictionary<string, string> GeometryParameters
        {
            get
            {
                return new Dictionary<string, string>
                {
                    {"f", "json"},
                    {"returnGeometry", "true"},
                    {"returnZ", "true"},
                    {"returnTrueCurves", "true"},
                    {"outSR", JsonConvert.SerializeObject(RestSpatialReference, Formatting.None, JsonSerializerSettings)}
                };
            }
        }

        /// <summary>
        /// Spatial filter for feature and id queries: rows intersecting the envelope in
        /// RestSpatialReference, combined with the catch-all where clause. FilterGeometry supplies
        /// null here when no valid extent is set.
        /// </summary>
        private Dictionary<string, string> QueryFilterParameters
        {
            get
            {
                return new Dictionary<string, string>
                {
                    {"where", WildWhereClause},
                    {"inSR", JsonConvert.SerializeObject(RestSpatialReference, Formatting.None, JsonSerializerSettings)},
                    {"geometryType", "esriGeometryEnvelope"},
                    {"geometry", FilterGeometry},
                    {"spatialRel", "esriSpatialRelIntersects"}
                };
            }
        }

        private string QueryUrl => TargetUrl + "/query";

        /// <summary>
        /// Parent of the layer URL, found by dropping the last '/' segment: ".../FeatureServer/3"
        /// gives ".../FeatureServer". TargetUrl must contain at least one '/', because Aggregate
        /// needs a non-empty sequence.
        /// </summary>
        private string ServerUrl
        {
            get
            {
                var tokens = TargetUrl.Split('/');
                return tokens
                       .Take(tokens.Length - 1)
                       .Aggregate((total, next) => total + "/" + next);
            }
        }
        #endregion

        #region Methods
        #region Parse
        /// <summary>
        /// Reads the "points" array of an Esri multipoint object. Non-array entries are ignored,
        /// and each coordinate array becomes a MapPoint scaled by zFactor. Returns null when the
        /// property is absent or no point was added, so callers never receive an empty multipoint.
        /// </summary>
        public static MultiPoint ParseMultiPoint(JToken token, double zFactor)
        {
            var points = ( token as JObject )?.Property("points");
            if (points == null)
            {
                return null;
            }

            var multipoint = new MultiPoint();
            foreach (var p in points.Value.Where(t => t.Type == JTokenType.Array).Select(t => t as JArray))
            {
                var mp = new MapPoint(p, zFactor);
                multipoint.AddPoint(mp);
            }

            return multipoint.Points.Count > 0 ? multipoint : null;
        }

        public static IEnumerable<MultiPoint> ParseMultiPoints(IEnumerable<JToken> jsonTokens, double zFactor)
        {
            // A null sequence yields nothing. Non-object tokens, and tokens that parse to null,
            // are dropped, so the output can be shorter than the input.
            if (jsonTokens == null)
            {
                yield break;
            }

            foreach (var mp in jsonTokens.Where(t => t.Type == JTokenType.Object)
                                         .Select(token => ParseMultiPoint(token, zFactor)))
            {
                if (mp != null)
                {
                    yield return mp;
                }
            }
        }

        public static MapPoint ParsePoint(JToken jsonToken, double zFactor = 1)
        {
            // A token that is not a JObject is passed on as null by the as cast.
            return new MapPoint(jsonToken as JObject, zFactor);
        }

        public static IEnumerable<MapPoint> ParsePoints(IEnumerable<JToken> jsonTokens, double zFactor)
        {
            // jsonTokens must not be null. Non-object tokens are filtered out, and each point is
            // built only when the lazy sequence is enumerated.
            return jsonTokens.Where(token => token.Type == JTokenType.Object)
                             .Select((token, i) => ParsePoint(token, zFactor));
        }

        /// <summary>
        /// curveRings is preferred over rings so that true-curve geometry keeps its arcs, and each
        /// ring becomes one Part through BuildPart. Returns null when neither property exists or no
        /// part was added.
        /// </summary>
        public static Polygon ParsePolygon(JToken token, double zFactor)
        {
            var obj = token as JObject;
            var rings = obj?.Property("curveRings") ?? obj?.Property("rings");
            if (rings == null)
            {
                return null;
            }

            var polygon = new Polygon();
            foreach (var ring in rings.Value)
            {
                polygon.AddPart(BuildPart(ring, zFactor));
            }

            return polygon.Parts.Count > 0 ? polygon : null;
        }

        /// <summary>
        ///     Returns a sequence of polygon objects derived from json tokens
        /// </summary>
        /// <param name="jsonTokens"></param>
        /// <returns></returns>
        public static IEnumerable<Polygon> ParsePolygons(IEnumerable<JToken> jsonTokens, double zFactor)
        {
            // A null sequence yields nothing, and polygons that parse to null are dropped, so
            // fewer polygons than tokens may come back.
            if (jsonTokens == null)
            {
                yield break;
            }

            foreach (var polygon in jsonTokens.Where(t => t.Type == JTokenType.Object)
                                              .Select(token => ParsePolygon(token, zFactor)))
            {
                if (polygon != null)
                {
                    yield return polygon;
                }
            }
        }

        /// <summary>
        /// Follows the same steps as ParsePolygon with paths: each path array becomes one Part, and
        /// null is returned when the object has no paths or none were added.
        /// </summary>
        public static Polyline ParsePolyline(JToken jsonToken, double zFactor)
        {
            var token = jsonToken as JObject;
            // True-curve paths take priority, as rings do for polygons.
            var paths = token?.Property("curvePaths") ?? token?.Property("paths");
            if (paths == null)
            {
                return null;
            }

            var polyline = new Polyline();
            foreach (var path in paths.Value)
            {
                polyline.AddPart(BuildPart(path, zFactor));
            }

            return polyline.Parts.Count > 0 ? polyline : null;
        }

        public static IEnumerable<Polyline> ParsePolylines(IEnumerable<JToken> jsonTokens, double zFactor)
        {
            // A null sequence yields nothing, and tokens that produce no polyline are left out of
            // the output.
            if (jsonTokens == null)
            {
                yield break;
            }

            foreach (var polyline in jsonTokens.Where(t => t.Type == JTokenType.Object)
                                               .Select(token => ParsePolyline(token, zFactor)))
            {
                if (polyline != null)
                {
                    yield return polyline;
                }
            }
        }
        #endregion
        /// <summary>
        /// Used to add a new feature to a feature service
        /// </summary>
        /// <param name="features"></param>
        /// <returns></returns>
        public List<FeatureServiceResult> AddFeatures(List<Feature> features)
        {
            // A null list sends no request and returns an empty result.
            if (features == null)
            {
                return new List<FeatureServiceResult>();
            }

            // All features are sent as one JSON array under adds, with null members omitted by the
            // shared serializer settings.
            var payload = new Dictionary<string, string>
            {
                {"f", "json"},
                {
                    "adds", JsonConvert.SerializeObject(features, Formatting.None,
                                                        JsonSerializerSettings)
                }
            };

            if (!string.IsNullOrEmpty(DatumTransformationJsonString))
            {
                payload.Add("datumTransformation", DatumTransformationJsonString);
            }

            if (!string.IsNullOrWhiteSpace(VersionName))
            {
                payload["gdbVersion"] = VersionName;
            }

            var content = PackagePayload(payload);
            var jObject = (JObject) JsonConvert.DeserializeObject(PostAsync(ApplyEditsUrl, content));
            // BuildResults reads the addResults array of the reply and gives one result per
            // element.
            return BuildResults(jObject, OperationType.Add);
        }

        /// <summary>
        /// Sends the ids to the deleteFeatures endpoint rather than applyEdits, and reads the
        /// deleteResults array of the reply. A null or empty list makes no request.
        /// </summary>
        public List<FeatureServiceResult> DeleteFeatures(IReadOnlyList<long> objectIds)
        {
            if (objectIds == null || !objectIds.Any())
            {
                return new List<FeatureServiceResult>();
            }

            // Ids are joined as "12,15,40"; joining that single string again below leaves it
            // unchanged.
            var ids = string.Join(",", objectIds);

            if (string.IsNullOrEmpty(ids))
            {
                return new List<FeatureServiceResult>();
            }

            var payload = new Dictionary<string, string>
            {
                {"f", "json"},
                {"objectIds", string.Join(",", ids)}
            };

            if (!string.IsNullOrWhiteSpace(VersionName))
            {
                payload["gdbVersion"] = VersionName;
            }

            var content = PackagePayload(payload);
            var jObject = (JObject)JsonConvert.DeserializeObject(PostAsync(DeleteUrl, content));
            return BuildResults(jObject, OperationType.Delete);
        }

        /// <summary>
        ///     Gets the attributes for a set of object ids
        /// </summary>
        /// <param name="objectId"></param>
        /// <returns></returns>
        public IEnumerable<Tuple<long, Dictionary<string, JToken>>> GetAttributes(IEnumerable<long> objectId)
        {
            // Results are collected eagerly across all batches, and the batch size follows the
            // service record limit: 2500 ids with a limit of 1000 make three requests of 1000,
            // 1000 and 500 ids.
            var results = new List<Tuple<long, Dictionary<string, JToken>>>();
            var batches = BatchJobObjectIds(objectId.GetEnumerator(), _maxServiceRecordCount);
            foreach (var batch in batches)
            {
                // The shared parameter set is copied so that each batch gets its own objectIds
                // entry.
                var riDict = new Dictionary<string, string>(AttributeQueryParameters) {{"objectIds", batch}};
                var content = PackagePayload(riDict);

                var str = PostAsync(QueryUrl, content);

                // An empty reply skips only this batch; later batches are still requested.
                if (string.IsNullOrEmpty(str))
                {
                    continue;
                }

                var jObject = (JObject) JsonConvert.DeserializeObject(str);

                // A reply without a fields array is treated as holding no data for this batch.
                if (jObject.SelectToken("$.fields") == null)
                {
                    continue;
                }

                // The recursive path picks up every attributes object in the reply, one per
                // returned feature.
                foreach (var token in jObject.SelectTokens("$..attributes"))
                {
                    var token1 = token as JObject;
                    if (token1 == null)
                    {
                        continue;
                    }

                    var attributes = token1.Properties().ToDictionary(p => p.Name, p => p.Value);
                    // The object id is read from the layer's id field. Rows without that field get
                    // -1 and, like any id of 0 or less, are dropped.
                    var oid = attributes.TryGetValue(_oidFieldName, out var token2) ? long.Parse(token2.ToString()) : -1;
                    if (oid > 0)
                    {
                        results.Add(new Tuple<long, Dictionary<string, JToken>>(oid, attributes));
                    }
                }
            }

            return results;
        }

        /// <summary>
        /// Runs a returnCountOnly query under the current extent filter, where a caller's where
        /// clause replaces the catch-all one. Returns -1 when the reply is empty, otherwise the
        /// count property of the reply.
        /// </summary>
        public long GetFeatureCount(string where = null)
        {
            var parameters = new Dictionary<string, string>().AddRange(FeatureCountOnlyParameters);
            if (!string.IsNullOrEmpty(where))
            {
                parameters["where"] = where;
            }

            var content = PackagePayload(parameters);
            var count = PostAsync(QueryUrl, content);

            return string.IsNullOrEmpty(count) ? -1 : ( (JToken) (JObject) JsonConvert.DeserializeObject(count) ).SelectToken("$.count").Value<long>();
        }

        /// <summary>
        ///     Gets the feature <geometry> and <attribute> for all feature that match the where clause
        /// </summary>
        /// <param name="where"></param>
        public IEnumerable<Tuple<JToken, Dictionary<string, JToken>>> GetFeatures(string where = "1=1")
        {
            // Because this method is an iterator, the id query runs only when the returned
            // sequence is first enumerated.
            var ids = GetObjectIds(@where);
            foreach (var feature in GetFeatures(ids)) yield return feature;
        }

        /// <summary>
        ///     Gets all the features for the <see cref="objectIds" />
        /// </summary>
        /// <param name="objectIds"></param>
        /// <returns></returns>
        public IEnumerable<Tuple<JToken, Dictionary<string, JToken>>> GetFeatures(IEnumerable<long> objectIds)
        {
            // The layer description is read again each time the sequence is enumerated; when it
            // cannot be read, nothing is yielded.
            if (GetLayerProperties() == null)
            {
                yield break;
            }

            // Batches are capped at the smaller of the record limit and FetchFeatureBatchSize: a
            // limit of 2000 gives 250 ids per request, and a limit of 100 gives 100.
            var batches = BatchJobObjectIds(objectIds.GetEnumerator(),
                                            Math.Min(_maxServiceRecordCount, FetchFeatureBatchSize));
            foreach (var batch in batches)
            {
                // Combines the id list with the geometry output options and the spatial filter, so
                // that when an extent is set a listed feature is returned only if it intersects
                // the envelope.
                var parameters = new Dictionary<string, string>
                {
                    {"objectIds", batch},
                    {"outFields", "*"}
                }.AddRange(GeometryParameters).AddRange(QueryFilterParameters);

                // Add is safe here because neither key is present in the merged sets above.
                if (!string.IsNullOrEmpty(DatumTransformationJsonString))
                {
                    parameters.Add("datumTransformation", DatumTransformationJsonString);
                }

                if (!string.IsNullOrEmpty(VersionName))
                {
                    parameters.Add("gdbVersion", VersionName);
                }
                var content = PackagePayload(parameters);

                var str = PostAsync(QueryUrl, content);
                if (string.IsNullOrEmpty(str))
                {
                    continue;
                }

                var jObject = (JObject) JsonConvert.DeserializeObject(str);
                var features = jObject.SelectToken("$.features");
                // Each feature is yielded as its raw geometry token plus an attribute dictionary,
                // leaving the geometry for the Parse methods.
                foreach (var feature in features.OfType<JObject>())
                {
                    var attributes = (JObject) feature["attributes"];

                    // Without a known id field, no feature from this batch is returned.
                    if (string.IsNullOrEmpty(_oidFieldName))
                    {
                        continue;
                    }

                    var dict = attributes.Properties().ToDictionary(p => p.Name, p => p.Value);
                    var geometryToken = feature.Property("geometry")?.Value;
                    // Features without geometry, or whose id value does not parse as a whole
                    // number, are skipped.
                    if (geometryToken != null && long.TryParse(attributes.Property(_oidFieldName).Value.ToString(), out _))
                    {
                        yield return new Tuple<JToken, Dictionary<string, JToken>>(geometryToken, dict);
                    }
                }
            }
        }

        /// <summary>
        ///     Gets the layer properties from the service
        /// </summary>
        /// <returns></returns>
        public FeatureServiceLayerProperties GetLayerProperties()
        {
            // Posts f=json to the layer URL itself and maps the reply onto
            // FeatureServiceLayerProperties. Any exception from the request or the parse gives
            // null, which the constructor and GetFeatures treat as an unreadable layer.
            try
            {
                var payload = new Dictionary<string, string>
                {
                    {"f", "json"}
                };

                var content = new FormUrlEncodedContent(payload);
                var jsonString = PostAsync(TargetUrl, content);

                var settings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter> {IConvertibleConverter.Singleton}
                };

                return string.IsNullOrEmpty(jsonString) ? null : JsonConvert.DeserializeObject<FeatureServiceLayerProperties>(jsonString, settings);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        ///     Returns the last edit time
        /// </summary>
        /// <returns></returns>
        public long GetLastEditTime(string lastEditedField, string where, IEnumerable<long> objectIds)
        {
            // Returns the largest value of lastEditedField across all batches of objectIds, or a
            // sentinel. -1 means a blank field name, an empty reply, or no values found; -2 means
            // a reply had features but no attributes. An empty reply or the -2 case returns at
            // once, without requesting later batches.
            if (string.IsNullOrEmpty(lastEditedField))
            {
                return -1;
            }

            var lastTimeStamp = (long) -1;
            // Batch values 100, null and 250 give 250, and a second batch holding 300 raises the
            // result to 300. With no ids there are no batches, and -1 is returned.
            var batches = BatchJobObjectIds(objectIds.GetEnumerator(), _maxServiceRecordCount);
            foreach (var batch in batches)
            {
                var completeParameters = new Dictionary<string, string>(EditTimeOnlyParameters) {{"objectIds", batch}};

                if (!string.IsNullOrEmpty(where))
                {
                    completeParameters["where"] = where;
                }

                if (!string.IsNullOrWhiteSpace(VersionName))
                {
                    completeParameters["gdbVersion"] = VersionName;
                }

                // outFields is overwritten so the reply carries the requested field instead of
                // last_edited_date.
                completeParameters["outFields"] = lastEditedField;
                var content = PackagePayload(completeParameters);

                var str = PostAsync(QueryUrl, content);
                if (string.IsNullOrEmpty(str))
                {
                    return -1;
                }

                var jObject = (JObject) JsonConvert.DeserializeObject(str);

                // A reply without a features token skips this batch but keeps the running maximum.
                if (jObject.SelectToken("$.features") == null)
                {
                    continue;
                }

                var attributes = jObject.SelectTokens("$..attributes");

                var enumerable = attributes as JToken[] ?? attributes.ToArray();
                if (!enumerable.Any())
                {
                    return -2;
                }

                var batchLastTimeStamp = (long) -1;
                foreach (var t in enumerable)
                {
                    // Missing and JSON null values are skipped, since Value<long> needs a number.
                    if (t[lastEditedField] != null && t[lastEditedField].Type != JTokenType.Null)
                    {
                        batchLastTimeStamp = Math.Max(batchLastTimeStamp, t[lastEditedField].Value<long>());
                    }
                }

                lastTimeStamp = Math.Max(lastTimeStamp, batchLastTimeStamp);
            }

            return lastTimeStamp;
        }

        /// <summary>
        ///     Gets the object ids that match the where clause from the target rest layer
        /// </summary>
        /// <returns>object ids</returns>
        public IEnumerable<long> GetObjectIds(string where = "1=1")
        {
            // Creates its own ArcGIS message handler and HttpClient for this one request and
            // disposes both on return. The id projection is lazy but runs over the already parsed
            // JObject, so it no longer needs the client.
            using (var handler = new ArcGISHttpMessageHandler())
            using (var client = new HttpClient(handler))
            {
                // Merges the spatial filter with the id-only flags; the caller's where clause and
                // a non-blank version then replace what the merged sets hold.
                var parameters = new Dictionary<string, string>().AddRange(QueryFilterParameters)
                                                                 .AddRange(IdQueryParameters);
                if (!string.IsNullOrEmpty(where))
                {
                    parameters["where"] = where;
                }

                if (!string.IsNullOrWhiteSpace(VersionName))
                {
                    parameters["gdbVersion"] = VersionName;
                }

                var content = PackagePayload(parameters);
                var str = PostAsync(client, QueryUrl, content);
                if (string.IsNullOrEmpty(str))
                {
                    // An empty reply yields no ids.
                    return Enumerable.Empty<long>();
                }

                JObject jObject = (JObject) JsonConvert.DeserializeObject(str);

                return jObject["objectIds"].Values().Select(val => ( (long) val ));
            }
        }

        /// <summary>
        /// Reads the service description one level above the layer through ServerUrl and returns
        /// null on an empty reply. Unlike GetLayerProperties, request or parse exceptions reach the
        /// caller.
        /// </summary>
        public ServerProperties GetServerProperties()
        {
            var payload = new Dictionary<string, string>
            {
                {"f", "json"}
            };

            var content = new FormUrlEncodedContent(payload);
            var jsonString = PostAsync(ServerUrl, content);

            return string.IsNullOrEmpty(jsonString) ? null : JsonConvert.DeserializeObject<ServerProperties>(jsonString);
        }

        /// <summary>
        ///     Updates a feature in the target rest service
        /// </summary>
        /// <param name="features"></param>
        /// <returns></returns>
        public List<FeatureServiceResult> UpdateFeatures(List<Feature> features)
        {
            // Follows the same flow as AddFeatures, except that features go under updates,
            // trueCurveClient is sent as true, and results come from updateResults.
            if (features == null)
            {
                return new List<FeatureServiceResult>();
            }

            var payload = new Dictionary<string, string>
            {
                {"f", "json"},
                {"trueCurveClient", "true"},
                {
                    "updates", JsonConvert.SerializeObject(features, Formatting.None,
                                                           JsonSerializerSettings)
                }
            };

            if (!string.IsNullOrEmpty(DatumTransformationJsonString))
            {
                payload.Add("datumTransformation", DatumTransformationJsonString);
            }

            if (!string.IsNullOrWhiteSpace(VersionName))
            {
                payload["gdbVersion"] = VersionName;
            }

            var content = PackagePayload(payload);
            var jObject = (JObject) JsonConvert.DeserializeObject(PostAsync(ApplyEditsUrl, content));
            return BuildResults(jObject, OperationType.Update);
        }
        #region helpers
        /// <summary>
        /// Appends one segment per element of a path or ring array; a null token gives a null part.
        /// </summary>
        internal static Part BuildPart(JToken token, double zFactor)
        {
            if (token == null)
            {
                return null;
            }

            var part = new Part();
            foreach (var k in token)
            {
                part.AppendSegment(BuildSegment(k, zFactor));
            }

            return part;
        }

        /// <summary>
        /// Turns one path element into a segment. A plain coordinate array is a straight segment
        /// ending at that point. An object is keyed by its first property name: c builds a circular
        /// arc, a an elliptical arc and b a Bezier curve, each from that property's array. Any
        /// other key or token type returns null.
        /// </summary>
        internal static Segment BuildSegment(JToken token, double zFactor)
        {
            if (token == null)
            {
                return null;
            }

            switch (token.Type)
            {
                case JTokenType.Object:
                {
                    var obj = (JObject) token;
                    // Only the first property of the object decides the segment type.
                    var prop = obj.Properties().FirstOrDefault()?.Name;

                    switch (prop)
                    {
                        case "c":
                            return new CircularArcSegment((JArray) obj.Property(prop).Value, zFactor);
                        case "a":
                            return new EllipticalArcSegment((JArray) obj.Property(prop).Value, zFactor);
                        case "b":
                            return new BezierSegment((JArray) obj.Property(prop).Value, zFactor);
                        default:
                            return null;
                    }
                }
                case JTokenType.Array:
                {
                    var mp = new StraightSegment {Destination = new MapPoint((JArray) token, zFactor)};
                    return mp;
                }
            }

            return null;
        }

        /// <summary>
        ///     Splits the <see cref="objectIds" /> into pageSize batches and returns an enumerable that wil walk through
        ///     each batch
        /// </summary>
        /// <param name="objectIds"></param>
        /// <param name="maxRecordCount"></param>
        /// <returns></returns>
        private static IEnumerable<string> BatchJobObjectIds(IEnumerator<long> objectIds, int maxRecordCount = 1000)
        {
            // Consumes the enumerator fully before returning, so every batch is built eagerly and
            // the id source is read once. With a limit of 3, ids 1 to 7 give "1,2,3", "4,5,6" and
            // "7"; no ids give an empty list.
            var payload = new StringBuilder();
            var results = new List<string>();

            var counter = 0;
            while (objectIds.MoveNext())
            {
                // The first id of a batch is written without a leading comma and is not compared
                // with the limit.
                if (payload.Length == 0)
                {
                    payload.Append(objectIds.Current);
                    counter++;
                    continue;
                }

                payload.Append($",{objectIds.Current}");
                counter++;
                if (counter < maxRecordCount)
                {
                    continue;
                }

                // A full batch is stored and the counter reset, so the next id starts a fresh
                // string.
                results.Add(payload.ToString());
                payload.Clear();
                counter = 0;
            }

            // Leftover ids form a final, shorter batch.
            if (payload.Length > 0)
            {
                results.Add(payload.ToString());
            }

            return results;
        }

        /// <summary>
        ///     Builds a list of feature service results from the json
        /// </summary>
        /// <param name="jObject"></param>
        /// <param name="type"></param>
        /// <returns></returns>
        private static List<FeatureServiceResult> BuildResults(JObject jObject, OperationType type)
        {
            // Looks up the reply array named for the operation, such as deleteResults for deletes,
            // and converts each object in it. A null reply or a missing array gives an empty list
            // rather than null.
            var token = OperationToken[type];

            return jObject?.SelectToken("$." + token)?.OfType<JObject>()
                          .Select(record => record.ToObject<FeatureServiceResult>()).ToList()
                   ?? new List<FeatureServiceResult>();
        }

        #endregion
        #endregion
        }
        #endregion
}
