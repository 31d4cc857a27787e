using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForCad.Resources.Localization;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Layers;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using System.Linq;

namespace ArcGISForAutoCAD.FeatureLayer
{
    internal static class FeatureLayerSelectLspCommands
    {
        private const string FeatureClassAttributeQuery = "AttributeQuery";
        private const string DefaultAttributeNameValue = "attributename";
        private const string Criteria = "Criteria";

        [LispFunction("esri_featurelayer_selectspecial")]
        public static object FeatureLayerSelectForCheckFunction(ResultBuffer rb)
        {
            try
            {
                if (rb == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var name = rb.AsArray()[ 0 ].Value.ToString();

                var featureLayer = Active.Map.GetFeatureLayer(name);
                if (featureLayer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_FeatureLayerNotFound);
                }
                var dict = rb.ToDictionary();
  
                var subtypeName = dict.CheckKeyAndGetValue<string>("Subtype");
                var subLayer = featureLayer.GetSubLayer(subtypeName);
                if (!string.IsNullOrWhiteSpace(subtypeName) && subLayer == null)
                {
                    return new ResultBuffer().AddLispErr(Strings.FeatureLayerError_MissingSubtype);
                }               
              
                var schema = !string.IsNullOrWhiteSpace(subtypeName) ? subLayer as IFeatureSchema : featureLayer;

                if (!Enum.TryParse(dict.CheckKeyAndGetValue<string>(FeatureLayerSelectLspCommands.Criteria), out FeatureSelectionUtilities.EntitySelectionCriteria selectionCriteria))
                {
                    return new ResultBuffer().AddLispErr(Strings.LispError_MissingArgumentGeneric);
                }
                var ids = FeatureSelectionUtilities.GetEntityIdsByCriteria(schema, Active.AfaDoc, selectionCriteria).ToArray();

                if (!ids.Any())
                {
                    return new ResultBuffer().AddLispNil();
                }
                return SelectionSet.FromObjectIds(ids.ToArray());
            }
            catch (System.Exception ex)
            {
                return new ResultBuffer().AddLispErr(ex.Message);
            }
        }
    }
}
