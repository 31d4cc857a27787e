/*
 * Implements the feature-layer operations of ArcGISForAutoCADAPI by calling the
 * ArcGISForAutoCADNet.AFANet .NET entry points directly against Active.Document. The query methods
 * build on one another: GetDocumentFeatureLayers and GetAnnotationLayers get the names from
 * GetDocumentFeatureLayerNames and then call GetLayer once per name to read its geometry type, so
 * a document with n layers costs n+1 API calls. Most methods first check AFANet.ApiInitialized and
 * throw a plain Exception when it is false, but AddNewDocumentFeatureLayer, GetFilterExpression
 * and SetFilterExpression do not check it.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Exception = System.Exception;

namespace IndoorsForAutoCAD.Common
{
    public class AFANetAPI : ArcGISForAutoCADAPI
    {
        public AFANetAPI() { }

        public override List<string> GetDocumentFeatureLayerNames()
        {
            if (!ArcGISForAutoCADNet.AFANet.ApiInitialized) { throw new Exception("AFA API not initialized."); }

            var layerNames = ArcGISForAutoCADNet.AFANet.EsriDocFeatureLayerNames(Active.Document);
            // A null result from the API is treated as no layers, so callers get an empty list
            // they can enumerate instead of null.
            if(layerNames == null ) { return new List<string>(); }
            return layerNames.ToList();
        }

        public override string AddNewDocumentFeatureLayer(string featureLayername, GeometryType geometryType, List<string> cadLayerNames)
        {
            // The geometry type is passed by its enum member name and the CAD layers as one
            // comma-joined string, e.g. ["Walls","Doors"] becomes "Walls,Doors"; Aggregate throws
            // InvalidOperationException on an empty list.
            return ArcGISForAutoCADNet.AFANet.EsriDocFeatureLayerAdd(Active.Document, featureLayername, Enum.GetName(typeof(GeometryType), geometryType), cadLayerNames.Aggregate((a, x) => a + "," + x));
        }

        public override List<string> GetPolylineDocumentFeatureLayers()
        {
            return GetDocumentFeatureLayers(GeometryType.Polyline);
        }

        public override List<string> GetAnnotationLayers()
        {
            var layerNames = GetDocumentFeatureLayerNames();

            var l = new List<string>();

            foreach (var item in layerNames)
            {
                var layer = GetLayer(item);

                // Point layers are accepted along with Annotation layers; names that GetLayer
                // cannot resolve are skipped.
                if (layer != null && (layer.Value.GeometryType == GeometryType.Annotation || layer.Value.GeometryType == GeometryType.Point))
                {
                    l.Add(item);
                }
            }
            return l;
        }

        public override List<string> GetDocumentFeatureLayers(GeometryType geometryType)
        {
            var layerNames = GetDocumentFeatureLayerNames();

            var l = new List<string>();

            foreach (var item in layerNames)
            {
                var layer = GetLayer(item);

                if (layer != null && layer.Value.GeometryType == geometryType)
                {
                    l.Add(item);
                }
            }
            return l;
        }

        public override FeatureLayer? GetLayer(string layerName)
        {
            if (!ArcGISForAutoCADNet.AFANet.ApiInitialized) { throw new Exception("AFA API not initialized."); }

            var layer = ArcGISForAutoCADNet.AFANet.EsriFeatureLayerGet(Active.Document, layerName);
            // An empty property map is treated like a missing layer and yields null.
            if(layer != null && layer.Count > 0)
            {
                var resultLayer = new FeatureLayer();
                if (layer.ContainsKey(NameString)) { resultLayer.Name = layer[NameString]; }
                // The stored geometry text must match a GeometryType member name or Enum.Parse
                // throws; when a key is absent, the matching field keeps its default value.
                if (layer.ContainsKey(GeometryTypeString)) { resultLayer.GeometryType = (GeometryType)Enum.Parse(typeof(GeometryType), layer[GeometryTypeString].ToString()); }
                if (layer.ContainsKey(TypeFieldString)) { resultLayer.TypeField = layer[TypeFieldString]; }
                if (layer.ContainsKey(FeatureLayerTypeString)) { resultLayer.FeatureLayerType = layer[FeatureLayerTypeString]; }

                return resultLayer;
            }

            return null;
        }

        public override CompositeCondition GetFilterExpression(string layerName)
        {
            var filter = ArcGISForAutoCADNet.AFANet.EsriDocFeatureLayerGetQuery(Active.Document, layerName);
            var andCondition = new AndCondition();

            // Each typed value of the layer's stored selection filter becomes an equality
            // condition keyed by its numeric type code as text, all joined under AND; e.g. a
            // filter value (8, "Walls") becomes code "8" equal to "Walls".
            foreach (var typedValue in filter.GetFilter())
            {
                andCondition.AddCondition(new (typedValue.TypeCode.ToString(), typedValue.Value.ToString(), Comparison.Equal));
            }
            return andCondition;
        }

        public override bool SetFilterExpression(string layerName, List<string> layerNames)
        {
            var layers = layerNames.Aggregate((a, x) => a + "," + x);
            // Group code 8 is the DXF code for an entity's layer, so the feature layer's query
            // selects entities on the given CAD layers, sent as one comma-joined string.
            var condition = new Condition("8", layers, Comparison.Equal);
            var filter = new SelectionFilter(ConditionFactory.MergeConditions<AndCondition>(condition).ToResultBuffer().AsArray());
            return ArcGISForAutoCADNet.AFANet.EsriDocFeatureLayerSetQuery(Active.Document, layerName, filter);
        }

        public override string RenameDocumentFeatureLayer(string featureLayername, string newName)
        {
            if (!ArcGISForAutoCADNet.AFANet.ApiInitialized) { throw new Exception("AFA API not initialized."); }

            return ArcGISForAutoCADNet.AFANet.EsriDocFeatureLayerRename(Active.Document, featureLayername, newName);
        }

        public override GeometryType GetGeometryType(string layerName)
        {
            if (!ArcGISForAutoCADNet.AFANet.ApiInitialized) { throw new Exception("AFA API not initialized."); }

            var layer = GetLayer(layerName);

            // A missing layer is an error here rather than null, because a GeometryType return
            // value cannot express absence.
            if (layer == null)
            {
                throw new InvalidOperationException();
            }

            return layer.Value.GeometryType;
        }

        public override async Task<bool> ImportSchema(string path)
        {
            if (!ArcGISForAutoCADNet.AFANet.ApiInitialized) { throw new Exception("AFA API not initialized."); }

            return await ArcGISForAutoCADNet.AFANet.EsriImportSchemaAsync(Active.Document, path);
        }
    }
}
