using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForCad.App;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Document;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Layers.MapLayers;
using ArcGISForCad.Portal;
using ArcGISForCad.Common;
using Esri.ArcGISRuntime.Geometry;
using Esri.ArcGISRuntime.Mapping;

namespace ArcGISForCad.Map
{
    /// <summary>
    /// Encapsulates a map.
    ///
    /// Please follow wpf binding guide for changing this class.
    /// https://docs.microsoft.com/en-us/dotnet/standard/data/xml/xmldataprovider-and-data-binding
    ///
    /// </summary>
    public class AfcMap : AggregateRoot, INotifyItemsModified<AfcLayer>
    {
        private AfcMap()
        {
            // A new map starts with the default envelope and its reference, marked as unknown WKT
            // and default area. The first call to InitializeFromEnvelope or SetSpatialReference
            // then replaces both.
            ProjectEnvelope = BoundingBox.DefaultEnvelope;
            _map = new Esri.ArcGISRuntime.Mapping.Map(ProjectEnvelope.SpatialReference);
            IsUnknownWkt = true;
            IsDefaultProjectArea = true;
            Notify(nameof(Map));
        }

        /// <summary>
        ///     Gets a value indicating whether this instance can change WKT.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance can change WKT; otherwise, <c>false</c>.
        /// </value>
        public bool CanChangeWkt => (WebFeatureLayers.Count <= 0 && _canChangeWkt);

        /// <summary>
        ///     Gets the document feature layers.
        /// </summary>
        /// <value>
        ///     The document feature layers.
        /// </value>
        public IReadOnlyList<AfcDocumentFeatureLayer> DocumentFeatureLayers => Layers.OfType<AfcDocumentFeatureLayer>().ToList();

        /// <summary>
        ///     Gets the feature layers.
        /// </summary>
        /// <value>
        ///     The feature layers.
        /// </value>
        public IReadOnlyList<AfcFeatureLayer> FeatureLayers => Layers.OfType<AfcFeatureLayer>().ToList();

        /// <summary>
        /// Gets the elevate to field supported feature layers.
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<AfcFeatureLayer> GetElevateToFieldSupportedLayers() =>
            Layers.OfType<AfcFeatureLayer>()
                .Where(AfcSession.CurrentSession.FeatureLayerService.SupportsElevateToField).ToList();

        public bool HasFeatureLayers => FeatureLayers.Any();

        public bool HasDocumentFeatureLayers => DocumentFeatureLayers.Any();

        /// <summary>
        ///     Gets a value indicating whether this instance has web feature layers.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has web feature layers; otherwise, <c>false</c>.
        /// </value>
        public bool HasWebFeatureLayers => WebFeatureLayers.Any();

        /// <summary>
        ///     Gets a value indicating whether this instance has web image layers.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has web image layers; otherwise, <c>false</c>.
        /// </value>
        public bool HasWebImageLayers => WebImageLayers.Any();

        public bool HasMapImageLayers => MapImageLayers.Any();

        public bool HasRasterServiceLayers => Layers.OfType<AfcRasterServiceLayer>().Any();

        /// <summary>
        ///     Gets a value indicating whether this instance has web layers.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has web layers; otherwise, <c>false</c>.
        /// </value>
        public bool HasWebLayers => _map != null && (MapImageLayers.Any() || WebFeatureLayers.Any());

        /// <summary>
        ///     Gets a value indicating whether this instance is unknown wk.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is unknown wk; otherwise, <c>false</c>.
        /// </value>
        public bool IsUnknownWkt { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether this instance is using its
        ///     default project extents.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance is default project area; otherwise, <c>false</c>.
        /// </value>
        public bool IsDefaultProjectArea { get; private set; }

        /// <summary>
        ///     Gets the last layer identifier.
        /// </summary>
        /// <value>
        ///     The last layer identifier.
        /// </value>
        internal int LastLayerId { get; private set; } = 0;

        /// <summary>
        ///     Gets the layer count.
        /// </summary>
        /// <value>
        ///     The layer count.
        /// </value>
        public int LayerCount => _layers.Count;

        /// <summary>
        ///     Gets the layers.
        /// </summary>
        /// <value>
        ///     The layers.
        /// </value>
        public IEnumerable<AfcLayer> Layers => _layers;

        public IReadOnlyList<AfcMapImageLayer> MapImageLayers => Layers.OfType<AfcMapImageLayer>().ToList();

        internal MapSpatialParametersDto SpatialParametersDto => new MapSpatialParametersDto(SpatialReference.WkText, DatumTransformationCollection);

        public IReadOnlyList<AfcWebImageLayer> ConnectedWebImageLayers =>
            Layers.OfType<AfcWebImageLayer>().Where(x => x.IsConnected).ToList();

        public Esri.ArcGISRuntime.Geometry.Envelope ProjectEnvelope { get; private set; }

        /// <summary>
        /// Returns a list of web feature layers that support branch versions.
        /// </summary>
        public IReadOnlyList<AfcWebFeatureLayer> BranchVersionedWebFeatureLayers => Layers
            .OfType<AfcWebFeatureLayer>().Where(x => x.SupportsBranchVersions).ToList();

        /// <summary>
        ///     Gets the web feature layers.
        /// </summary>
        /// <value>
        ///     The web feature layers.
        /// </value>
        public IReadOnlyList<AfcWebFeatureLayer> WebFeatureLayers => Layers.OfType<AfcWebFeatureLayer>().ToList();

        public IReadOnlyList<AfcWebImageLayer> WebImageLayers => Layers.OfType<AfcWebImageLayer>().ToList();

        /// <summary>
        ///     Gets the wk t.
        /// </summary>
        /// <value>
        ///     The wk t.
        /// </value>
        public string Wkt => IsUnknownWkt ? String.Empty : _map.SpatialReference.WkText;

        /// <summary>
        /// Returns 0 when no map or reference is present.
        /// </summary>
        public int UnitWkid => _map?.SpatialReference?.Unit.Wkid ?? 0;

        /// <summary>
        /// Null while the WKT is unknown, so SpatialParametersDto would throw in that state.
        /// </summary>
        internal SpatialReference SpatialReference => IsUnknownWkt ? null : _map.SpatialReference;

        #region Events

        /// <summary>
        ///     Occurs when [on layer added].
        /// </summary>
        public event EventHandler<ItemAddedArgs<AfcLayer>> OnLayerAdded;
        event EventHandler<ItemAddedArgs<AfcLayer>> INotifyItemsModified<AfcLayer>.ItemAdded
        {
            add => OnLayerAdded += value;
            remove => OnLayerAdded -= value;
        }

        /// <summary>
        ///     Called when [on layer removed].
        /// </summary>
        public event EventHandler<ItemRemovedArgs<AfcLayer>> OnLayerRemoved;
        event EventHandler<ItemRemovedArgs<AfcLayer>> INotifyItemsModified<AfcLayer>.ItemRemoved
        {
            add => OnLayerRemoved += value;
            remove => OnLayerRemoved -= value;
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Creates the afc map.
        /// </summary>
        /// <returns></returns>
        public static AfcMap CreateAfcMap()
        {
            return new AfcMap();
        }

        public async Task<int> AddLayer(AfcWebImageLayerDto dto, DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection templateCollection)
        {
            try
            {
                AfcWebImageLayer layer = null;
                if (dto.LayerType.Equals(AfcLayerTypeEnum.MapImage))
                {
                    layer = new AfcMapImageLayer(dto);
                }
                else if (dto.LayerType.Equals(AfcLayerTypeEnum.RasterService))
                {
                    layer = new AfcRasterServiceLayer(dto);
                }
                else
                {
                    // Layers that are neither map image nor raster service are rebuilt from their
                    // portal item URL, or from the source URI when there is no portal item. Only
                    // the first layer created is kept, and only if it is a web image layer.
                    var uri = AfcPortalItem.Get_PortalItemUrl(dto.PortalUri, dto.PortalItemId) ?? dto.SourceUri;
                    if (uri != null)
                    {
                        var layers = await AfcLayer.CreateAfcLayers(uri.ToString(), domainCollection, templateCollection);
                        layer = layers?.FirstOrDefault() as AfcWebImageLayer;
                    }
                }

                // -1 means the layer was not added, either because it could not be created or
                // because something in this method threw. Callers should test for it rather than
                // for an exception.
                if (layer == null) return -1;

                // The layer is connected before sublayer visibility is applied, since the
                // sublayers to update come from the layer after it connects.
                await layer.ConnectAsync();

                foreach (var subLayer in layer.SubLayers.Cast<AfcWebImageSubLayer>())
                {
                    subLayer.UpdateVisibilityFromDto(dto.SubLayers);
                }
                AddLayer(layer);
                return layer.LayerId;
            }
            catch (Exception)
            {
                // Any failure in creating, connecting or adding the layer is turned into -1, so
                // LoadLayers carries on with the remaining layers.
                return -1;
            }
        }

        /// <summary>
        ///     Adds a layer.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns></returns>
        public bool AddLayer(AfcLayer layer)
        {
            if (layer == null)
            {
                return false;
            }

            if (layer.LayerType.Equals(AfcLayerTypeEnum.WebFeatureLayer))
            {
                return AddLayer((AfcWebFeatureLayer)layer);
            }
            if (layer.LayerType.Equals(AfcLayerTypeEnum.DocumentFeatureLayer))
            {
                return AddLayer((AfcDocumentFeatureLayer)layer);
            }
            // Any type that is not a feature layer is cast to AfcWebImageLayer, so other AfcLayer
            // types throw InvalidCastException here. Image layers get no duplicate check, unlike
            // the two feature layer types.
            return AddAfcLayer((AfcWebImageLayer)layer);
        }

        /// <summary>
        ///     Approximates the extent.
        /// </summary>
        /// <param name="layerCollection">The layer collection.</param>
        /// <returns></returns>
        public BoundingBox ApproximateExtent(AfcLayerCollection layerCollection)
        {
            // With no known WKT, the collection's own bounding box is returned without projecting
            // or clipping.
            if (IsUnknownWkt) return layerCollection.BoundingBox;
            var layerExtent = layerCollection.Extent;
            try
            {
                var projected = GeometryEngine.Project(layerExtent, _map.SpatialReference);

                // The result is the part of the layer extent that lies inside the project area, in
                // the map's reference. If projection or intersection throws, the whole project
                // envelope is returned instead.
                return new BoundingBox(GeometryEngine.Intersection(ProjectEnvelope, projected).Extent);
            }
            catch (Exception)
            {
                return new BoundingBox(ProjectEnvelope);
            }
        }

        /// <summary>
        ///     Disables the wkt.
        /// </summary>
        public void DisableWkt()
        {
            _canChangeWkt = false;
        }

        /// <summary>
        /// Draws the map layers.
        /// </summary>
        /// <param name="viewDto">The view dto.</param>
        /// <param name="drawMapLayer">Draw delegate for each step. Used for printing.</param>
        public async Task DrawMapLayers(DocumentViewDto viewDto, Action<GeoImage> drawMapLayer)
        {
            if (!WebImageLayers.Any()) return;
            foreach (var layer in WebImageLayers)
            {
                try
                {
                    // Layers that are not dynamic are skipped unless the view asks to ignore the
                    // dynamic flag, as printing does.
                    if (!layer.Dynamic && !viewDto.IgnoreDynamic) continue;

                    // A layer that fails to draw is skipped so that the remaining image layers are
                    // still drawn.
                    await layer.DrawAsync(viewDto, SpatialParametersDto, drawMapLayer);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Generates the name of the unique feature layer.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public InsensitiveComparisonString GenerateUniqueFeatureLayerName(InsensitiveComparisonString name)
        {
            var cleanName = AfcFeatureLayer.StandardizeName(name);
            var counter = 0;
            var featureLayerName = cleanName;
            // Suffixes start at 1: if "Roads" is taken, this tries "Roads1", then "Roads2".
            // Matching is done through InsensitiveComparisonString equality, and document and web
            // feature layers share one name space.
            while (Layers.OfType<AfcFeatureLayer>().FirstOrDefault(x => Equals(x.Name, featureLayerName)) != null)
            {
                counter++;
                featureLayerName = cleanName + counter.ToString(CultureInfo.InvariantCulture);
            }
            return featureLayerName;
        }

        /// <summary>
        /// Returns the document feature layer with the given name.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public AfcFeatureLayer GetDocumentFeatureLayer(InsensitiveComparisonString name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Layers.OfType<AfcDocumentFeatureLayer>().FirstOrDefault(x => Equals(x.Name, name));
        }

        /// <summary>
        ///     Returns the feature layer with the given name
        /// </summary>
        /// <param name="name">Name of the feature layer</param>
        /// <returns></returns>
        public AfcFeatureLayer GetFeatureLayer(InsensitiveComparisonString name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Layers.OfType<AfcFeatureLayer>().FirstOrDefault(x => Equals(x.Name, name));
        }

        /// <summary>
        /// Gets the feature layer.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public T GetFeatureLayer<T>(InsensitiveComparisonString name) where T : AfcFeatureLayer
        {
            return GetFeatureLayer(name) as T;
        }

        public AfcLayer GetLayer(int mapLayerId)
        {
            return Layers.FirstOrDefault(x => x.LayerId == mapLayerId);
        }

        /// <summary>
        /// Gets the web feature layer.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <returns></returns>
        public AfcWebFeatureLayer GetWebFeatureLayer(InsensitiveComparisonString name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            return Layers.OfType<AfcWebFeatureLayer>().FirstOrDefault(x => Equals(x.Name, name));
        }

        /// <summary>
        /// Determines whether [has document feature layer] [the specified document feature layer].
        /// </summary>
        /// <param name="documentFeatureLayer">The document feature layer.</param>
        /// <returns>
        ///   <c>true</c> if [has document feature layer] [the specified document feature layer]; otherwise, <c>false</c>.
        /// </returns>
        public bool HasDocumentFeatureLayer(AfcDocumentFeatureLayer documentFeatureLayer)
        {
            // Document feature layers are matched by Handle, not by name.
            return DocumentFeatureLayers.FirstOrDefault(x => Equals(x.Handle, documentFeatureLayer?.Handle)) != null;
        }

        /// <summary>
        /// Determines whether [has web feature layer] [the specified layer].
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns>
        ///   <c>true</c> if [has web feature layer] [the specified layer]; otherwise, <c>false</c>.
        /// </returns>
        public bool HasWebFeatureLayer(AfcWebFeatureLayer layer)
        {
            // Web feature layers are matched by ServiceUri, so adding the same service twice is
            // refused.
            return WebFeatureLayers.FirstOrDefault(x => x.ServiceUri == layer.ServiceUri) != null;
        }
        public void InitializeFromBoundingBox(BoundingBox bBox)
        {
            InitializeFromEnvelope(bBox);
        }

        /// <summary>
        /// Initializes from envelope.
        /// </summary>
        /// <param name="env">The env.</param>
        public void InitializeFromEnvelope(Envelope env)
        {
            // This only takes effect while the coordinate system is unknown, so the first valid
            // envelope decides it and later envelopes are ignored. The project area is taken only
            // if the user has not set one.
            if (!IsUnknownWkt) return;
            if (!BoundingBox.IsEnvelopeExtentValid(env)) return;

            // The spatial reference has to be set before the envelope. SetProjectEnvelope projects
            // into _map's reference, so the order matters.
            SetSpatialReference(env.SpatialReference);
            if (IsDefaultProjectArea) SetProjectEnvelope(env);
        }

        /// <summary>
        ///     Loads the layers.
        /// </summary>
        /// <param name="dto">The dto.</param>
        /// <param name="domainCollection"></param>
        /// <param name="templateCollection"></param>
        public async Task LoadLayers(MapDto dto, DomainCollection domainCollection, AfcFeatureLayerPropertyTemplateCollection templateCollection)
        {
            if (dto == null) return;
            foreach (var layerDto in dto.LayerSettings)
            {
                await AddLayer(layerDto, domainCollection, templateCollection);
            }
        }

        /// <summary>
        /// Removes a layer.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns></returns>
        public bool RemoveLayer(AfcLayer layer)
        {
            if (layer == null)
            {
                return false;
            }

            if (layer.LayerType.Equals(AfcLayerTypeEnum.DocumentFeatureLayer) ||
                layer.LayerType.Equals(AfcLayerTypeEnum.WebFeatureLayer))
            {
                return RemoveLayer((AfcFeatureLayer)layer);
            }

            return RemoveAfcLayer(layer);
        }

        /// <summary>
        /// Removes all layers.
        /// </summary>
        public void RemoveLayers()
        {
            // No OnLayerRemoved events are raised here, and LastLayerId keeps its value.
            _layers.Clear();
            Notify(nameof(Map));
        }

        /// <summary>
        ///     Removes the Wkt.
        /// </summary>
        /// <returns></returns>
        public bool RemoveWkt()
        {
            // The WKT cannot be cleared while any map image or web feature layer exists.
            if (HasWebLayers) return false;
            IsUnknownWkt = true;
            Notify(nameof(Wkt));
            return true;
        }

        /// <summary>
        ///     Sets the projection area.
        ///     Is the default area used when projecting layers to different wkts,
        ///     and projecting layers next to the layers in the projection area.
        ///     Loaded layers that do not intersect the project area will be considered
        ///     out of bounds and can throw unexpected results.
        /// </summary>
        /// <param name="bBox">The b box.</param>
        public void SetProjectArea(BoundingBox bBox)
        {
            if (bBox == null) return;
            SetProjectEnvelope(bBox);
        }

        /// <summary>
        ///     Determines whether the wkid is a valid wkid or a known coordinate system.
        /// </summary>
        /// <param name="wkid">The wkid.</param>
        /// <returns></returns>
        public bool IsSupportedWkid(int wkid)
        {
            // A wkid counts as supported if the runtime accepts it, or if the JSON coordinate
            // system repository lists it. A repository that is not loaded counts as not supported.
            if (SpatialReference.IsValidWkid(wkid)) return true;
            var coordinateSystem = JsonCoordinateSystemRepository.Repository?.CoordinateSystems?.FirstOrDefault(x => x.Wkid == wkid);
            return coordinateSystem != null;
        }

        /// <summary>
        ///     Sets the spatial reference.
        /// </summary>
        /// <param name="wkid">The wkid.</param>
        /// <returns></returns>
        public bool SetSpatialReference(int wkid)
        {
            try
            {
                CoordinateSystem.CoordinateSystem coordinateSystem = null;
                if (SpatialReference.IsValidWkid(wkid))
                {
                    var spRef = SpatialReference.Create(wkid);
                    return SetSpatialReference(spRef);
                }

                coordinateSystem = JsonCoordinateSystemRepository.Repository?.CoordinateSystems?.FirstOrDefault(x => x.Wkid == wkid);
                // For a wkid the runtime does not accept, the coordinate system is built from the
                // WKT in the repository.
                return coordinateSystem != null && SetSpatialReference(SpatialReference.Create(coordinateSystem.Wkt));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        ///     Sets the spatial reference.
        /// </summary>
        /// <param name="newWkt">The new WKT.</param>
        /// <returns></returns>
        public bool SetSpatialReference(string newWkt)
        {
            if (!CanChangeWkt || string.IsNullOrEmpty(newWkt)) return false;

            try
            {
                var spRef = SpatialReference.Create(newWkt);
                return SetSpatialReference(spRef);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        ///     Returns a <see cref="System.String" /> that represents this instance.
        /// </summary>
        /// <returns>
        ///     A <see cref="System.String" /> that represents this instance.
        /// </returns>
        public override string ToString()
        {
            return new MapDto(WebImageLayers).ToString();
        }

        #endregion

        #region Private Methods

        /// <summary>
        ///     Adds a layer.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns></returns>
        private bool AddAfcLayer(AfcLayer layer)
        {
            // Ids come from a counter that only goes up, so a removed layer's id is never handed
            // out again and GetLayer never finds a later layer under an old id. RemoveLayers does
            // not reset the counter either.
            layer.LayerId = ++LastLayerId;
            _layers.Add(layer);
            var args = new ItemAddedArgs<AfcLayer> { ModifiedItem = layer };
            OnLayerAdded?.Invoke(this, args);
            return true;
        }

        /// <summary>
        ///     Adds a layer.
        /// </summary>
        /// <param name="webFeatureLayer">The web feature layer.</param>
        /// <returns></returns>
        private bool AddLayer(AfcWebFeatureLayer webFeatureLayer)
        {
            if (HasWebFeatureLayer(webFeatureLayer))
            {
                return false;
            }
            AddAfcLayer(webFeatureLayer);
            return true;
        }

        /// <summary>
        /// Adds a layer.
        /// </summary>
        /// <param name="documentFeatureLayer"></param>
        /// <returns></returns>
        private bool AddLayer(AfcDocumentFeatureLayer documentFeatureLayer)
        {
            if (HasDocumentFeatureLayer(documentFeatureLayer))
            {
                return false;
            }
            AddAfcLayer(documentFeatureLayer);
            return true;
        }

        /// <summary>
        /// Sets the coordinate system and project area from the first added layer that has a
        /// runtime layer with a full extent. It only has an effect while the WKT is still unknown.
        /// </summary>
        private void OnLayerAddedEvent(object sender, ItemAddedArgs<AfcLayer> args)
        {
            var layer = args.ModifiedItem;
            if (layer?.RuntimeLayer == null) return;

            var runtimeLayer = layer.RuntimeLayer;

            this.InitializeFromEnvelope(runtimeLayer.FullExtent);
        }

        /// <summary>
        ///     Removes a layer.
        /// </summary>
        /// <param name="layer">The layer.</param>
        /// <returns></returns>
        private bool RemoveAfcLayer(AfcLayer layer)
        {
            if (_layers.Remove(layer))
            {
                var args = new ItemRemovedArgs<AfcLayer> { ModifiedItem = layer };
                OnLayerRemoved?.Invoke(this, args);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes a layer.
        /// </summary>
        /// <param name="featureLayer">The feature layer.</param>
        /// <returns></returns>
        private bool RemoveLayer(AfcFeatureLayer featureLayer)
        {
            // The list is built with ToList before any removal, so _layers is not changed while it
            // is being enumerated. Every feature layer with the same name and the same layer type
            // is removed, not only the instance passed in.
            var layersRemoved = FeatureLayers.Where(f => Equals(f.Name, featureLayer.Name) && Equals(f.LayerType, featureLayer.LayerType)).
                Select(RemoveAfcLayer).ToList();
            // Each matching layer is removed, and the result is true if at least one removal
            // worked. The Count check is needed because Aggregate throws on an empty list.
            return layersRemoved.Count > 0 && layersRemoved.Aggregate((cur, total) => total | cur);
        }

        /// <summary>
        ///     Sets the project envelope.
        /// </summary>
        /// <param name="env">The env.</param>
        private void SetProjectEnvelope(Envelope env)
        {
            // An envelope that is not valid is ignored, and IsDefaultProjectArea stays as it was.
            if (!BoundingBox.IsEnvelopeExtentValid(env)) return;
            // An envelope without a coordinate system (a drawing without one) is in the map's, the
            // default one while none is set.
            if (env.SpatialReference == null)
                env = new Envelope(env.XMin, env.YMin, env.XMax, env.YMax, _map.SpatialReference);
            var wkt = env.SpatialReference.WkText;
            // The WKT texts are compared as plain strings. An envelope whose WKT differs only in
            // text is still projected, which gives the same area.
            if (wkt != _map.SpatialReference.WkText)
                ProjectEnvelope =
                    (Envelope)GeometryEngine.Project(env, _map.SpatialReference);
            else
                ProjectEnvelope = env;
            IsDefaultProjectArea = false;
        }

        /// <summary>
        ///     Sets the spatial reference.
        /// </summary>
        /// <param name="spRef">The sp referenceence.</param>
        /// <returns></returns>
        private bool SetSpatialReference(SpatialReference spRef)
        {
            // CanChangeWkt becomes false once any web feature layer is present or DisableWkt has
            // been called. From then on, every overload leaves the coordinate system unchanged.
            if (!CanChangeWkt) return false;
            // If the reference is already known and the WKT text is the same, this returns true
            // without building a new map and without notifying. Text equality is what counts, so
            // two WKT strings for the same system that differ in form still build a new map.
            if (!IsUnknownWkt)
                if (spRef.WkText.Equals(_map?.SpatialReference?.WkText))
                    return true;

            // The flag is cleared before the try block, so it stays false even if creating the map
            // throws. Wkt and SpatialReference then read the reference of whichever map is
            // current.
            IsUnknownWkt = false;

            try
            {
                _map = new Esri.ArcGISRuntime.Mapping.Map(spRef);

                // ProjectEnvelope is still in the old coordinate system at this point.
                // SetProjectEnvelope projects it into the new map's reference, because their WKT
                // texts differ.
                var envelope = ProjectEnvelope ?? BoundingBox.DefaultEnvelope;

                // SetProjectEnvelope always clears IsDefaultProjectArea. The flag is saved and
                // restored here so that reprojecting the envelope for a new coordinate system does
                // not count as the user picking a project area.
                var defaultProjectArea = IsDefaultProjectArea;
                SetProjectEnvelope(envelope);
                IsDefaultProjectArea = defaultProjectArea;
                Notify(nameof(Wkt));

                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Private Fields

        private readonly AfcLayerCollection _layers = new AfcLayerCollection();

        private Esri.ArcGISRuntime.Mapping.Map _map;
        private bool _canChangeWkt = true;

        public DatumTransformationCollection DatumTransformationCollection { get; } = new DatumTransformationCollection();

        #endregion

    }
}
