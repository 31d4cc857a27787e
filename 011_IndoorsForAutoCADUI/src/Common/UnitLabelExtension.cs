using Autodesk.AutoCAD.DatabaseServices;
using IndoorsForAutoCAD.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IndoorsForAutoCAD.Common
{
    /// <summary>
    /// Reads the unit labels of an annotation layer (layer name as the receiver): text, or an
    /// attribute of the configured block on a multipoint layer.
    /// </summary>
    public static class UnitLabelExtension
    {
        public static List<string> GetBlockReferences(this string layerName)
        {
            var names = new List<string>();
            // Blocks are always read with the multipoint query. Names differing only in case count
            // once, and the first spelling is kept.
            Active.Database.UsingTransaction(tr => names.AddRange(ReadBlocks(layerName, GeometryType.Esri_Geometry_Mutipoint, tr).Select(b => b.Name)));
            return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public static List<string> GetBlockAttributes(this string layerName, GeometryType layerType, string blockName)
        {
            var tags = new List<string>();
            Active.Database.UsingTransaction(tr =>
            {
                // Block names match ignoring case. Tags from all such blocks merge ignoring case.
                foreach (var block in ReadBlocks(layerName, layerType, tr).Where(b => b.Name.Equals(blockName, StringComparison.OrdinalIgnoreCase)))
                    foreach (ObjectId id in block.AttributeCollection)
                        tags.Add(tr.GetObjectAs<AttributeReference>(id).Tag);
            });
            return tags.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>
        /// The first label of the layer as the check reads it, or "(No match)".
        /// </summary>
        public static string GetParsedUnitNameText(this string layerName, GeometryType layerType, string blockReference, string blockAttribute, bool parse, string delimiter, int delimiterIndex)
        {
            string text = null;
            Active.Database.UsingTransaction(tr =>
            {
                // The first non-blank label in query order wins.
                foreach (ObjectId id in EntityUtils.QueryEntities(layerName, Query(layerType)))
                {
                    // Without parse the delimiter is null, so the label is not split.
                    tr.GetObjectAs<DBObject>(id).ReadLabel(tr, blockReference, blockAttribute, parse ? delimiter : null, delimiterIndex, out _, out string label);
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        text = label;
                        break;
                    }
                }
            });
            // No label on the layer gives the localized no-match text.
            return text ?? Strings.ConfigureLayers_NoMatch;
        }

        /// <summary>
        /// The label of a text, or of the attribute blockAttribute of a block named blockReference;
        /// with a delimiter, only its part number delimiterIndex (from 1), empty when there is none.
        /// </summary>
        public static void ReadLabel(this DBObject feature, Transaction transaction, string blockReference, string blockAttribute, string delimiter, int delimiterIndex, out string layerName, out string label)
        {
            // A non-entity gives a null layer name.
            layerName = (feature as Entity)?.Layer;
            label = feature switch
            {
                DBText text => text.TextString,
                MText text => text.Text,
                BlockReference block when block.Name.Equals(blockReference, StringComparison.OrdinalIgnoreCase) => block.AttributeCollection.Cast<ObjectId>()
                    .Select(id => transaction.GetObjectAs<AttributeReference>(id))
                    .FirstOrDefault(a => a != null && a.Tag.Equals(blockAttribute, StringComparison.OrdinalIgnoreCase))?.TextString,
                _ => null
            };
            if (label != null && !string.IsNullOrEmpty(delimiter))
            {
                // Empty parts are kept. For "B2-104" with "-", index 2 gives "104" and index 3
                // gives empty.
                var parts = label.Split(delimiter);
                // Index 0 or a negative index also gives empty.
                label = delimiterIndex >= 1 && delimiterIndex <= parts.Length ? parts[delimiterIndex - 1] : string.Empty;
            }
        }

        private static TypedValue[] Query(GeometryType layerType)
        {
            // Multipoint layers carry labels as block attributes. All other layers carry them as
            // text.
            return layerType == GeometryType.Esri_Geometry_Mutipoint ? EntityUtils.BlockReferenceTypeQuery : EntityUtils.AnnotationTypeQuery;
        }

        private static IEnumerable<BlockReference> ReadBlocks(string layerName, GeometryType layerType, Transaction transaction)
        {
            // Null results are dropped.
            return EntityUtils.QueryEntities(layerName, Query(layerType)).Select(id => transaction.GetObjectAs<BlockReference>(id)).Where(b => b != null);
        }
    }
}
