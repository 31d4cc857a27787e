using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Layers.FeatureLayers;
using ArcGISForCad.Common;
using System;

namespace ArcGISForAutoCAD.FeatureLayer
{
    public static class FeatureLayerPropertyTemplateExtensions
    {
        public static AfcFeatureLayerPropertyTemplate ToAfcFeatureLayerPropertyTemplate(this DBDictionaryEntry entry, Transaction transaction)
        {
            var afFeatureLayer = transaction.GetObjectAs<DBDictionary>(entry.Value, OpenMode.ForRead, false);
            if (afFeatureLayer == null)
            {
                return null;
            }

            var flpi = new AfcFeatureLayerPropertyTemplate()
            {
                CadLayerName = afFeatureLayer.GetLayerName(transaction),
                DefinitionExpression = afFeatureLayer.GetDefinitionExpression(transaction),
                GeometryType = afFeatureLayer.GetGeometryType(transaction),
                Name = afFeatureLayer.GetFeatureLayerName(transaction),
            };

            var symbolDescriptor = afFeatureLayer.GetFeatureLayerSymbolName(transaction);
            var symbolType = afFeatureLayer.GetFeatureLayerSymbolType(transaction);
            if (string.Equals(symbolType, "Block Reference", StringComparison.InvariantCultureIgnoreCase))
            {
                if (!string.IsNullOrWhiteSpace(symbolDescriptor))
                {
                    flpi.SymbolType = symbolType;
                    flpi.SymbolDescriptor = symbolDescriptor;
                }
            }
            else
            {
                flpi.SymbolType = symbolType;
                flpi.SymbolDescriptor = symbolDescriptor;
            }

            return flpi;
        }

        public static AfcFeatureLayerPropertyTemplate ToAfcFeatureLayerPropertyTemplate(this System.Collections.Generic.Dictionary<string, object> dict, string featureLayerName, GeometryType geomType)
        {
            var flpi = new AfcFeatureLayerPropertyTemplate();
            flpi.Name = featureLayerName;
            flpi.GeometryType = geomType;

            if (dict.ContainsKey("CADLAYER"))
                flpi.CadLayerName = Convert.ToString(dict["CADLAYER"]);
            if (dict.ContainsKey("DEFINITIONQUERY"))
                flpi.DefinitionExpression = Convert.ToString(dict["DEFINITIONQUERY"]);
            if (dict.ContainsKey("DESCRIPTION"))
                flpi.SymbolDescriptor = Convert.ToString(dict["DESCRIPTION"]);
            if (dict.ContainsKey("TYPE"))
                flpi.SymbolType = Convert.ToString(dict["TYPE"]);

            return flpi;
        }

        internal static void WriteToDbDictionary(this AfcFeatureLayerPropertyTemplateCollection flptCollection, DBDictionary parent, Transaction transaction)
        {
            var dictFeatureLayerPropertyTemplates = CustomFactory.CreateDBDictionary(parent, "ESRI_FEATURELAYERPROPERTYTEMPLATES", transaction, true);
            for (var i = 0; i < flptCollection.Count; i++)
            {
                flptCollection.FeatureLayerPropertyTemplates[ i ].WriteToDbDictionary(dictFeatureLayerPropertyTemplates, transaction, i.ToString());
            }
        }

        internal static void WriteToDbDictionary(this AfcFeatureLayerPropertyTemplate featureLayerPropertyTemplate, DBDictionary parent, Transaction transaction, string key)
        {
            try
            {
                var dictFeatureLayerPropertyTemplate = CustomFactory.CreateDBDictionary(parent, key, transaction, false);

                Xrecord xCadLayerName = new Xrecord
                {
                    Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayerPropertyTemplate.CadLayerName))
                };

                dictFeatureLayerPropertyTemplate.SetAt("CadLayerName", xCadLayerName, transaction);

                Xrecord xDefinitionExpression = new Xrecord
                {
                    Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayerPropertyTemplate.DefinitionExpression))
                };

                dictFeatureLayerPropertyTemplate.SetAt("DEFINITIONEXPRESSION", xDefinitionExpression, transaction);

                Xrecord xNameFeatureLayerName = new Xrecord
                {
                    Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayerPropertyTemplate.Name))
                };

                dictFeatureLayerPropertyTemplate.SetAt("FeatureLayerName", xNameFeatureLayerName, transaction);

                Xrecord xNameFeatureType = new Xrecord
                {
                    Data = new ResultBuffer(new TypedValue((int)DxfCode.Text, featureLayerPropertyTemplate.GeometryType.ToString()))
                };

                dictFeatureLayerPropertyTemplate.SetAt("FeatureType", xNameFeatureType, transaction);

                var xDefaultSymbolName = new Xrecord
                {
                    Data = new ResultBuffer().AddDxfString(featureLayerPropertyTemplate.SymbolDescriptor),
                };

                dictFeatureLayerPropertyTemplate.SetAt("DefaultSymbolName", xDefaultSymbolName, transaction);

                var xDefaultSymbolTypeName = new Xrecord
                {
                    Data = new ResultBuffer().AddDxfString(featureLayerPropertyTemplate.SymbolType),
                };

                dictFeatureLayerPropertyTemplate.SetAt("DefaultSymbolTypeName", xDefaultSymbolTypeName, transaction);
            }
            catch (Exception ex)
            {
                ArcGISForAutoCAD.Common.DisplayMessageService.CommandLineMessageService.WriteExceptionDebugMessage(ex);
                throw;
            }
        }
    }
}
