using ArcGISForCad.Layers;
using ArcGISForCad.Layers.MapLayers;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ArcGISForCad.Map {
    /// <summary>
    /// Map layer information
    /// </summary>
    /// <remarks>
    /// Because the dependency layer can't serialize the FeatureLayer and ArcGISLayer
    /// we need a container class for all layer settings
    /// </remarks>
    public sealed class MapDto {
        public List<AfcWebImageLayerDto> LayerSettings { get; set; } = new List<AfcWebImageLayerDto>();

        /// <summary>
        /// Only web image layers are kept; other layer kinds are dropped, and a null input leaves
        /// an empty list.
        /// </summary>
        public MapDto(IEnumerable<AfcLayer> mapLayers) {
            if (mapLayers == null) { return; }

            var imageLayers = mapLayers.OfType<AfcWebImageLayer>();

            foreach (AfcWebImageLayer layer in imageLayers) {
                AfcWebImageLayerDto wilyr = new AfcWebImageLayerDto(layer);
                LayerSettings.Add(wilyr);
            }
        }

        /// <summary>
        /// Required by json deserialize
        /// </summary>
        [JsonConstructor]
        private MapDto() { }

        #region Misc

        /// <summary>
        /// Reinitialize the map layers from json
        /// </summary>
        /// <param name="data">json text</param>
        /// <returns>new settings</returns>
        public static MapDto ReadMapLayerSettings(string data) {
            // Returns null on malformed JSON instead of throwing; callers must check for null.
            try {
                MapDto rtn = JsonConvert.DeserializeObject<MapDto>(data);
                return rtn;
            }
            catch {
                return null;
            }
        }

        /// <summary>
        /// Serializes the settings as JSON so ReadMapLayerSettings can load them back;
        /// serialization errors yield an empty string.
        /// </summary>
        public override string ToString() {
            try {
                return JsonConvert.SerializeObject(this);
            }
            catch (Exception) {
                return "";
            }
        }

        #endregion
    }
}
