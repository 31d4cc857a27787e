using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IndoorsForAutoCAD.Common;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Tests.Indoors
{
    /// <summary>
    /// A new active drawing for plug-in 2, whose feature-layer service (the stand-in for plug-in 1)
    /// knows the given feature layers, each on the drawing layer of its name.
    /// </summary>
    internal sealed class IndoorsDrawing
    {
        public IndoorsDrawing(params (string Name, GeometryType Type)[] featureLayers)
        {
            Application.DocumentManager.Add("");
            Active.DistanceTolerance = 0;
            Active.XYTolerance = 1.0E-06;
            typeof(ArcGISForAutoCADAPIFactory).GetField("_AFACommands", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new FeatureLayerService(featureLayers.ToDictionary(l => l.Name, l => l.Type)));
        }

        public Database Database => Active.Database;

        /// <summary>
        /// Adds the entity to model space on the layer, which is made if missing.
        /// </summary>
        public ObjectId Add(Entity entity, string layer = "0")
        {
            ObjectId id = ObjectId.Null;
            Database.UsingTransaction(tr =>
            {
                var layers = (LayerTable)tr.GetObject(Database.LayerTableId, OpenMode.ForWrite);
                if (!layers.Has(layer))
                {
                    var record = new LayerTableRecord { Name = layer };
                    layers.Add(record);
                    tr.AddNewlyCreatedDBObject(record, true);
                }
                var space = (BlockTableRecord)tr.GetObject(Database.CurrentSpaceId, OpenMode.ForWrite);
                id = space.AppendEntity(entity);
                entity.Layer = layer;
                tr.AddNewlyCreatedDBObject(entity, true);
            });
            return id;
        }

        public static Polyline Polyline(bool closed, params double[] xy)
        {
            var polyline = new Polyline { Closed = closed };
            for (int i = 0; i < xy.Length / 2; i++)
                polyline.AddVertexAt(i, new Point2d(xy[2 * i], xy[2 * i + 1]), 0, 0, 0);
            return polyline;
        }

        public static Point3d P(double x, double y) => new Point3d(x, y, 0);

        private sealed class FeatureLayerService(Dictionary<string, GeometryType> layers) : ArcGISForAutoCADAPI
        {
            public override List<string> GetDocumentFeatureLayerNames() => layers.Keys.ToList();
            public override List<string> GetDocumentFeatureLayers(GeometryType geometryType) => layers.Where(l => l.Value == geometryType).Select(l => l.Key).ToList();
            public override List<string> GetPolylineDocumentFeatureLayers() => GetDocumentFeatureLayers(GeometryType.Polyline);
            public override List<string> GetAnnotationLayers() => GetDocumentFeatureLayers(GeometryType.Annotation);
            public override FeatureLayer? GetLayer(string layerName) => new FeatureLayer { Name = layerName, GeometryType = layers[layerName] };
            public override GeometryType GetGeometryType(string layerName) => layers[layerName];
            public override CompositeCondition GetFilterExpression(string layerName) => ConditionFactory.MergeConditions<AndCondition>(new Condition("8", layerName, Comparison.Equal));
            public override string AddNewDocumentFeatureLayer(string featureLayername, GeometryType geometryType, List<string> cadLayerNames) => throw new NotSupportedException();
            public override bool SetFilterExpression(string layerName, List<string> layerNames) => throw new NotSupportedException();
            public override string RenameDocumentFeatureLayer(string featureLayername, string newName) => throw new NotSupportedException();
            public override Task<bool> ImportSchema(string path) => throw new NotSupportedException();
        }
    }
}
