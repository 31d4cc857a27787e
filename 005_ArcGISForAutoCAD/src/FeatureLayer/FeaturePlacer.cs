/*
 * Starts AutoCAD and Civil 3D drawing commands so the user can place point, polygon and polyline
 * features, then adjusts the entities those commands add. Point placement follows the symbol type.
 * Insert symbols store the block id and send an internal block-placing command. COGO points store
 * a layer and description, then register SetCogoPointLayer with CommandPostProcessor to run on the
 * added objects. Polygon placement registers ClosePolylines the same way. SetCogoPointLayer reads
 * the static layer and description fields, so they are set before its command is sent.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.DatabaseServices;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Document;
using ArcGISForCad.Common;
using System;
using System.Collections.Generic;
#region Class FeaturePlacer

namespace ArcGISForAutoCAD.FeatureLayer
{
    internal static class FeaturePlacer
    {
        /// <summary>
        /// Holds the block symbol chosen by the most recent insert-type point placement.
        /// </summary>
        internal static ObjectId CurrentBlockObjectId = ObjectId.Null;
        internal static ObjectId CurrentLayerId = ObjectId.Null;
        internal static InsensitiveComparisonString CurrentDescription = string.Empty;

        /// <summary>
        /// Closes every open polyline among the ids in one transaction, under a document lock. Null
        /// or erased ids are skipped, and other entity types are opened for write but left
        /// unchanged.
        /// </summary>
        internal static void ClosePolylines(AfaDocument afaDoc, List<ObjectId> objectIdCollection)
        {
            using (afaDoc.AcadDocument.LockDocument())
            {
                using (var tx = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                {
                    foreach (var objectId in objectIdCollection)
                    {
                        if (objectId.IsNull || objectId.IsEffectivelyErased)
                        {
                            continue;
                        }
                        if (tx.GetObject(objectId, OpenMode.ForWrite) is Polyline polyline && !polyline.Closed)
                        {
                            polyline.Closed = true;
                        }
                    }
                    tx.Commit();
                }
            }
        }

        /// <summary>
        /// Example with separator "_": prefix "TREE" and value "oak" gives "TREE_oak". Value
        /// "tree_oak" comes back unchanged, because the start check ignores case. A blank prefix
        /// returns the value as is.
        /// </summary>
        private static string PrefixString(string prefix, string value, string separator)
        {
            if (string.IsNullOrWhiteSpace(prefix))
            {
                return value;
            }
            if (value.StartsWith(prefix, StringComparison.InvariantCultureIgnoreCase))
            {
                return value;
            }
            // A blank value becomes the prefix alone, with no trailing separator.
            if (string.IsNullOrWhiteSpace(value))
            {
                return prefix;
            }
            return $"{prefix}{separator}{value}";
        }
        internal static void SetCogoPointLayer(AfaDocument afaDoc, List<ObjectId> objectIdCollection)
        {
            using (afaDoc.AcadDocument.LockDocument())
            {
                using (var tx = afaDoc.AcadDocument.Database.TransactionManager.StartTransaction())
                {
                    foreach (var objectId in objectIdCollection)
                    {
                        if (objectId.IsNull || objectId.IsEffectivelyErased)
                        {
                            continue;
                        }
                        if (tx.GetObject(objectId, OpenMode.ForWrite) is CogoPoint cogoPoint)
                        {
                            cogoPoint.LayerId = CurrentLayerId;
                            // The start check keeps a description that already begins with the
                            // prefix from being prefixed twice.
                            cogoPoint.RawDescription = PrefixString(CurrentDescription, cogoPoint.RawDescription, "_");
                        }
                    }
                    tx.Commit();
                }
            }
        }

        internal static void CreateFeaturePoint(AfaDocument afaDoc, AfaFeatureLayerSymbol afaSymbol)
        {
            if (afaDoc == null || afaSymbol == null)
            {
                return;
            }
            // An Insert symbol without a good block id falls through to the plain _POINT command
            // below.
            if (afaSymbol.AfaSymbolType.Equals(AfaPointSymbolTypeEnum.Insert) && afaSymbol.SymbolObjectId.IsGood())
            {
                CurrentBlockObjectId = afaSymbol.SymbolObjectId;
                afaDoc.AcadDocument.SendCommand("Esri_InternalPlaceBlock", false, true);
                return;
            }
            if (afaSymbol.AfaSymbolType.Equals(AfaPointSymbolTypeEnum.CogoPoint))
            {
                CurrentLayerId = afaSymbol.LayerObjectId;
                CurrentDescription = afaSymbol.SymbolDescriptor;
                // The watcher is registered before the command is sent, so the points that command
                // adds get the layer and description.
                CommandPostProcessor.StartWatchingAddedObjects(afaDoc, "AECCCREATEPOINTMANUAL", SetCogoPointLayer);
                afaDoc.AcadDocument.SendCommandWithMultipleModifier("AECCCREATEPOINTMANUAL");
            }
            else
            {
                afaDoc.AcadDocument.SendCommandWithMultipleModifier("_POINT");
            }
        }
        internal static void CreateFeaturePolygon(AfaDocument afaDoc, AfaFeatureLayerSymbol afaSymbol)
        {
            if (afaDoc == null || afaSymbol == null)
            {
                return;
            }
            // Polygons are drawn as polylines and closed afterwards by ClosePolylines.
            // CreateFeaturePolyline sends the same command without a watcher, so its polylines
            // stay as drawn.
            CommandPostProcessor.StartWatchingAddedObjects(afaDoc, "PLINE", ClosePolylines);
            afaDoc.AcadDocument.SendCommandWithMultipleModifier("_PLINE");
        }
        internal static void CreateFeaturePolyline(AfaDocument afaDoc, AfaFeatureLayerSymbol afaSymbol)
        {
            if (afaDoc == null || afaSymbol == null)
            {
                return;
            }
            afaDoc.AcadDocument.SendCommandWithMultipleModifier("_PLINE");
        }
    }
}
#endregion Class FeaturePlacer
