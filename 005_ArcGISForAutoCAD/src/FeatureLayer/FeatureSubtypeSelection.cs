using System.Collections.Generic;
using System.Linq;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.DatabaseServices;

namespace ArcGISForAutoCAD.FeatureLayer
{
    internal static class FeatureSubtypeSelection
    {
        /// <summary>
        /// Groups the currently selected entities of the layer by subtype (by the layer itself when
        /// it has no subtypes); subtypes with nothing selected are left out.
        /// </summary>
        internal static Dictionary<IFeatureSchema, List<ObjectId>> GetEntityIdsPerSubtypeFromSelected(
            this IFeatureSchema featureSchema, AfaDocument afaDoc)
        {
            var editor = afaDoc.AcadDocument.Editor;
            IEnumerable<IFeatureSchema> schemas = featureSchema.HasSubtypes ? featureSchema.Subtypes.Values : new[] { featureSchema };
            return schemas.Select(schema => (schema, ids: editor.GetSelectionIds(schema).ToList()))
                .Where(x => x.ids.Count > 0)
                .ToDictionary(x => x.schema, x => x.ids);
        }
    }
}
