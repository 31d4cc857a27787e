/*
 * Declares an abstract contract for named document feature layers: listing them, optionally by
 * geometry type, creating and renaming them, reading their geometry type, getting and setting
 * filter conditions built from CAD layer names, and importing a schema from a path asynchronously.
 * Subclasses supply every operation.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace IndoorsForAutoCAD.Common {
    public abstract class ArcGISForAutoCADAPI {
        /// <summary>
        /// Key strings shared with subclasses; the base class itself never reads them.
        /// </summary>
        protected const string NameString = "NAME";
        protected const string GeometryTypeString = "GEOMTYPE";
        protected const string LayerFilterString = "LAYERFILTER";
        protected const string TypeFieldString = "TYPEFIELD";
        protected const string FeatureLayerTypeString = "FLTYPE";

        public abstract List<string> GetDocumentFeatureLayerNames();
        public abstract string AddNewDocumentFeatureLayer(
            string featureLayername,
            GeometryType geometryType,
            List<string> cadLayerNames);
        public abstract List<string> GetPolylineDocumentFeatureLayers();
        public abstract List<string> GetAnnotationLayers();
        public abstract List<string> GetDocumentFeatureLayers(GeometryType geometryType);
        /// <summary>
        /// The nullable return lets an implementation report that no layer matched, so callers must
        /// check for null.
        /// </summary>
        public abstract FeatureLayer? GetLayer(string layerName);
        public abstract CompositeCondition GetFilterExpression(string layerName);
        public abstract bool SetFilterExpression(
            string layerName,
            List<string> layerNames);
        public abstract string RenameDocumentFeatureLayer(
            string featureLayername,
            string newName);
        public abstract GeometryType GetGeometryType(string layerName);
        public abstract Task<bool> ImportSchema(string path);
    }
}
