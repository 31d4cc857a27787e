using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.CoordinateSystem;
using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.Common
{
    internal static class DatumTransformationExtensions
    {
        /// <summary>
        /// Replaces the drawing's stored datum transformations with the collection, in the layout
        /// the document reads back: one numbered dictionary per transformation holding its source
        /// and target WKT and its steps, numbered from 1, each with a direction and a WKT.
        /// </summary>
        internal static void WriteToDbDictionary(this DatumTransformationCollection collection, AfaDocument afaDoc,
            DBDictionary parent, Transaction transaction)
        {
            var transformations = parent.CreateDBDictionary(AfaLiterals.ESRI_DatumTransformations, transaction, true);
            for (var i = 0; i < collection.DatumTransformations.Count; i++)
            {
                var datumTransformation = collection.DatumTransformations[i];
                var dictionary = transformations.CreateDBDictionary(i.ToString(), transaction);
                dictionary.SetAt(AfaLiterals.DTSourceWkt, new Xrecord { Data = new ResultBuffer().AddDxfString(datumTransformation.SourceSpRefWkt) }, transaction);
                dictionary.SetAt(AfaLiterals.DTTargetWkt, new Xrecord { Data = new ResultBuffer().AddDxfString(datumTransformation.DestinationSpRefWkt) }, transaction);
                var steps = dictionary.CreateDBDictionary(AfaLiterals.Steps, transaction);
                for (var step = 1; step <= datumTransformation.TransformationSteps.Count; step++)
                {
                    var transformationStep = datumTransformation.TransformationSteps[step - 1];
                    steps.SetAt(AfaLiterals.Direction + step, new Xrecord { Data = new ResultBuffer().AddDxfBool(transformationStep.TransformForward) }, transaction);
                    steps.SetAt(AfaLiterals.GeoTransformationStepWkt + step, new Xrecord { Data = new ResultBuffer().AddDxfString(transformationStep.Wkt) }, transaction);
                }
            }
        }
    }
}
