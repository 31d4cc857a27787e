/*
 * An abstract document that owns one map, a domain collection, a feature-layer property template
 * collection and a message monitor, and sends layer edits and spatial-reference changes to the
 * map. Adding a document layer rejects a null layer, a null name, or a name already used by the
 * map's feature layers, and only then lets the map accept or refuse it. Loading from settings
 * parses the serialized map settings and hands this document's domain and template collections to
 * the map's layer load. After the load it raises a change notification for Map.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer;
using ArcGISForCad.CoordinateSystem;
using ArcGISForCad.Domains;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Map;
using ArcGISForCad.Messaging;
using Newtonsoft.Json;

namespace ArcGISForCad.Document
{
    public abstract class AfcDocument : AggregateRoot
    {
        public const int DefaultMapLayerTransparency = 30;

        public MessageMonitor MessageMonitor { get; } = new MessageMonitor();
        public DomainCollection DomainCollection { get; } = new DomainCollection();
        public AfcFeatureLayerPropertyTemplateCollection FeatureLayerPropertyTemplateCollection { get; set; } = new AfcFeatureLayerPropertyTemplateCollection();
        public AfcMap Map { get; } = AfcMap.CreateAfcMap();
        /// <summary>
        /// Gives an empty string rather than null when Map is null.
        /// </summary>
        internal string MapSettings => Map?.ToString() ?? string.Empty;
        public BoundingBox ProjectArea
        {
            get
            {
                // Falls back to the default bounding box when there is no map.
                return Map != null ? new BoundingBox(Map.ProjectEnvelope) : BoundingBox.DefaultBoundingBox;
            }
        }
       
        /// <summary>
        /// The spatial reference may change only while the map holds no web feature layers.
        /// </summary>
        public bool WktCanChange => !Map.HasWebFeatureLayers;

        public bool AddDocumentFeatureLayer(AfcDocumentFeatureLayer layer)
        {
            try
            {
                // The null-conditional stops on a null layer, so both a null layer and a null name
                // return false here.
                if (layer?.Name == null) return false;
                // The duplicate check runs first, so a name already present returns false without
                // calling Map.AddLayer. Any exception from either call is turned into false below.
                return !ContainsFeatureLayer(layer.Name) && Map.AddLayer(layer);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public AfcDocumentFeatureLayer DeleteDocumentFeatureLayer(AfcDocumentFeatureLayer layer)
        {
            // Returns the argument it was given, whatever the map does with it.
            Map.RemoveLayer(layer);
            return layer;
        }

        public void DeleteDocumentFeatureLayer(IEnumerable<AfcDocumentFeatureLayer> docFeatureLayers)
        {
            foreach (AfcDocumentFeatureLayer afcDocumentFeatureLayer in docFeatureLayers)
            {
                DeleteDocumentFeatureLayer(afcDocumentFeatureLayer);
            }
        }

        public AfcWebFeatureLayer DeleteWebFeatureLayer(AfcWebFeatureLayer layer)
        {
            Map.RemoveLayer(layer);
            return layer;
        }


        internal bool ContainsFeatureLayer(InsensitiveComparisonString name)
        {
            // Uses the static object.Equals, so a null Name on either side does not throw.
            return Map.FeatureLayers.FirstOrDefault(x => Equals(x.Name, name))
                   != null;
        }

        /// <summary>
        /// The base document supplies no color and returns null. Overrides may return one.
        /// </summary>
        internal virtual List<int> ColorFromLayer(AfcDocumentFeatureLayer documentFeatureLayer) => null;

        public async Task<bool> LoadLayersFromSettings(string mapImageLayerDto)
        {
            // Null, empty or whitespace settings return false and leave the map untouched.
            if (string.IsNullOrWhiteSpace(mapImageLayerDto)) return false;

            await Map.LoadLayers(MapDto.ReadMapLayerSettings(mapImageLayerDto), DomainCollection, FeatureLayerPropertyTemplateCollection);
            // Runs only after the awaited load completes, so listeners see the loaded layers.
            Notify(nameof(Map));
            return true;
        }

        public virtual bool ImportWkt(string fileName)
        {
            try
            {
                var wkt = CoordinateSystem.CoordinateSystem.ReadWkt(fileName);
                return Map.SetSpatialReference(wkt);
            }
            catch
            {
                // Any failure reading the WKT file or applying it gives false.
                return false;
            }
        }
    }
}
