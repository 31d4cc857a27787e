/*
 * Defines six fixed layer kinds, each pairing an integer value with a display name.
 */
using ArcGISForCad.Common;
using Newtonsoft.Json;

namespace ArcGISForCad.Layers {
    public sealed class AfcLayerTypeEnum : Enumeration {

        public static readonly AfcLayerTypeEnum Unknown = new AfcLayerTypeEnum(0, nameof(Unknown));
        /// <summary>
        /// The display name can differ from the field name: MapTile's ToString gives
        /// "MapTileServiceLayer".
        /// </summary>
        public static readonly AfcLayerTypeEnum MapTile = new AfcLayerTypeEnum(1, "MapTileServiceLayer");
        public static readonly AfcLayerTypeEnum MapImage = new AfcLayerTypeEnum(2, "MapImageServiceLayer");
        public static readonly AfcLayerTypeEnum RasterService = new AfcLayerTypeEnum(3, "RasterServiceLayer");
        public static readonly AfcLayerTypeEnum WebFeatureLayer = new AfcLayerTypeEnum(4, "FeatureServiceLayer");
        public static readonly AfcLayerTypeEnum DocumentFeatureLayer = new AfcLayerTypeEnum(5, "DocumentFeatureLayer");

        /// <summary>
        /// The constructor is private, so other code can't add kinds, but this attribute lets
        /// Json.NET call it when deserializing, which builds a new instance rather than returning a
        /// static field.
        /// </summary>
        [JsonConstructor]
        private AfcLayerTypeEnum(int value, string displayName) : base(value, displayName) { }

        public override string ToString() {
            return DisplayName;
        }
    }
}
