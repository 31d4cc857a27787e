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
        /// Groups the entities of the layer by subtype (by the layer itself when it has no
        /// subtypes), narrowed to the pick-first selection when there is one, as
        /// GetEntityIdsFromSelected does; subtypes left with no entities are left out.
        /// </summary>
        internal static Dictionary<IFeatureSchema, List<ObjectId>> GetEntityIdsPerSubtypeFromSelected(
            this IFeatureSchema featureSchema, AfaDocument afaDoc)
        {
            IEnumerable<IFeatureSchema> schemas = featureSchema.HasSubtypes ? featureSchema.Subtypes.Values : new[] { featureSchema };
            return schemas.Select(schema => (schema, ids: schema.GetEntityIdsFromSelected(afaDoc).ToList()))
                .Where(x => x.ids.Count > 0)
                .ToDictionary(x => x.schema, x => x.ids);
        }
    }
}
