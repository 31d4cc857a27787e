/*
 * Finds the AutoCAD entity ids that belong to a feature layer schema and narrows them by criteria:
 * tracker state, project-area extents, geometry mismatch, proxy entities, attribute expressions or
 * a proposed selection. Nearly every query starts from GetEntityObjectIds, which runs the schema's
 * selection filter with its geometry type through the editor. GetEntityIdsByCriteria dispatches an
 * EntitySelectionCriteria value to the matching finder. Finders that hit an empty layer or fail
 * return an empty array rather than null or an exception, so callers can enumerate results
 * directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.DisplayMessageService;
using ArcGISForAutoCAD.Common.FilterExpression;
using ArcGISForAutoCAD.Document;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.FeatureLayer.Tracker;
using ArcGISForCad.Common;
using ArcGISForCad.Common.FeatureLayer;
using ArcGISForCad.Common.FeatureLayer.Condition;
using ArcGISForCad.Features;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;
using GeometryType = ArcGISForCad.Layers.FeatureLayers.GeometryType;

namespace ArcGISForAutoCAD.FeatureLayer
{
    public static class FeatureSelectionUtilities
    {
        /// <summary>
        /// Keys accepted by GetEntityIdsByCriteria; UnknownCriteria and DefaultAttribute select
        /// nothing there.
        /// </summary>
        public enum EntitySelectionCriteria
        {
            UnknownCriteria,
            FlaggedAsModified,
            FlaggedAsNew,
            IncorrectGeometry,
            UnclosedPolyline,
            DefaultAttribute,
            OutsideProjectArea,
            ProxyObjectsPresent,
        }

        /// <summary>
        /// Returns layer entities that the feature tracking layer reports as modified, keeping only
        /// ids still matched by the layer's filter. If the layer has no tracker, the result is
        /// empty.
        /// </summary>
        internal static IEnumerable<ObjectId> GetEntitiesModified(this IFeatureSchema featureSchema,
            AfaDocument afaDoc)
        {
            var tracker = afaDoc.AfaTrackingLayerManager.GetFeatureTrackingLayer(featureSchema);
            if (tracker == null)
            {
                return Array.Empty<ObjectId>();
            }

            var schemaObjectIds = featureSchema.GetEntityObjectIds(afaDoc);

            if (schemaObjectIds.Any())
            {
                return tracker.GetModifiedObjectIds().ToArray().Intersect(schemaObjectIds);
            }

            return Array.Empty<ObjectId>();
        }

        /// <summary>
        /// An entity counts as new when it matches the layer's filter but has no record in the
        /// tracking layer. For example, layer ids {A,B,C} with tracked records {A} give {B,C}.
        /// </summary>
        internal static IEnumerable<ObjectId> GetEntitiesNew(this IFeatureSchema featureSchema,
            AfaDocument afaDoc)
        {
            var tracker = afaDoc.AfaTrackingLayerManager.GetFeatureTrackingLayer(featureSchema);
            if (tracker == null)
            {
                return Array.Empty<ObjectId>();
            }

            var schemaObjectIds = featureSchema.GetEntityObjectIds(afaDoc);

            if (!schemaObjectIds.Any())
            {
                return Array.Empty<ObjectId>();
            }

            var trackerIds = tracker.GetTrackedFeatureRecords().Select(f => f.ObjectId);
            var schemaNotInTracker = featureSchema.GetEntityObjectIds(afaDoc).Except(trackerIds).ToArray();

            if (!schemaNotInTracker.Any())
            {
                return Array.Empty<ObjectId>();
            }

            return schemaNotInTracker.Intersect(schemaObjectIds);
        }

        internal static IEnumerable<ObjectId> GetEntitiesOutsideProjectArea(
            this IFeatureSchema featureSchema,
            AfaDocument afaDoc)
        {
            // Ids not selected by a crossing window over the project area's XY extents are treated
            // as outside it.
            var schemaObjectIds = featureSchema.GetEntityObjectIds(afaDoc);

            if (!schemaObjectIds.Any() || afaDoc.ProjectArea == null)
            {
                return Array.Empty<ObjectId>();
            }

            var sds = afaDoc.AcadDocument.Editor;
            var keyPair1 = new Point3d(afaDoc.ProjectArea.XMin, afaDoc.ProjectArea.YMin, 0);
            var keyPair2 = new Point3d(afaDoc.ProjectArea.XMax, afaDoc.ProjectArea.YMax, 0);
            // The window is applied with the layer's own selection filter, so only this layer's
            // entities can count as inside.
            var promptSelectionResult = sds.SelectCrossingWindow(keyPair1, keyPair2, featureSchema.ToSelectionFilter());

            // An empty crossing window gives a non-OK status, and then every layer object lies
            // outside.
            if (promptSelectionResult.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
            {
                return schemaObjectIds;
            }

            // Ids are read before the selection set is disposed; reading them afterwards would
            // touch a released set.
            var insideObjectIds = promptSelectionResult.Value.GetObjectIds();
            promptSelectionResult.Value?.Dispose();
            // Linear scan per id, so the cost grows with layer size times the inside count.
            return schemaObjectIds.Where(p => insideObjectIds.All(p2 => p2 != p));
        }

        /// <summary>
        /// Selects entities with the layer's filter alone, without the geometry type, and returns
        /// those missing from GetEntityObjectIds. The result is entities that meet the query but
        /// not the layer's geometry type.
        /// </summary>
        internal static IEnumerable<ObjectId> GetEntitiesWithIncorrectGeometry(this IFeatureSchema featureSchema,
            AfaDocument afaDoc)
        {
            var schemaObjectIds = featureSchema.GetEntityObjectIds(afaDoc);
            if (!schemaObjectIds.Any())
            {
                return Array.Empty<ObjectId>();
            }

            var queryBuffer = ((ConditionBase)(featureSchema.FilterExpression)).ToResultBuffer();
            // A layer with no filter expression falls back to the default query, so the editor
            // still receives a non-empty filter.
            queryBuffer ??= new ResultBuffer(FeatureLayerExtensions.DefaultQueryTypedValue);
            var filter = new SelectionFilter(queryBuffer.AsArray());

            var editor = afaDoc.AcadDocument.Editor;
            var allQueryIds = editor.GetIds(filter);

            return allQueryIds.Where(p => schemaObjectIds.All(p2 => p2 != p));
        }

        internal static IEnumerable<ObjectId> GetEntityIdsByCriteria(this IFeatureSchema featureSchema,
            AfaDocument afaDoc, EntitySelectionCriteria criteriaKey)
        {
            IEnumerable<ObjectId> selection = Array.Empty<ObjectId>();

            switch (criteriaKey)
            {
                case EntitySelectionCriteria.FlaggedAsModified:
                    selection = featureSchema.GetEntitiesModified(afaDoc);
                    break;

                case EntitySelectionCriteria.FlaggedAsNew:
                    selection = featureSchema.GetEntitiesNew(afaDoc);
                    break;

                case EntitySelectionCriteria.IncorrectGeometry:
                    selection = featureSchema.GetEntitiesWithIncorrectGeometry(afaDoc);
                    break;

                case EntitySelectionCriteria.UnclosedPolyline:
                    // This criterion only applies to polygon layers; other layers fall through
                    // with the empty selection.
                    if (featureSchema.GeometryType != GeometryType.Polygon)
                    {
                        break;
                    }

                    // Candidates are Line-typed ids matched by the layer filter, minus those that
                    // GetEntityIds already lists for the layer.
                    var result = afaDoc.AcadDocument.Editor.GetIds(featureSchema.ToSelectionFilter(), GeometryType.Line);
                    var polygonIds = featureSchema.GetEntityIds(afaDoc);

                    selection = result.Where(p => polygonIds.All(p2 => p2 != p));
                    break;

                case EntitySelectionCriteria.OutsideProjectArea:
                    selection = featureSchema.GetEntitiesOutsideProjectArea(afaDoc);
                    break;

                case EntitySelectionCriteria.ProxyObjectsPresent:
                    selection = featureSchema.GetProxyObjectIds(afaDoc);
                    break;
                case EntitySelectionCriteria.UnknownCriteria:
                    break;

                case EntitySelectionCriteria.DefaultAttribute:
                    break;

                // Reached only for values outside the declared enum members; it returns every
                // layer entity.
                default:
                    selection = featureSchema.GetEntityObjectIds(afaDoc);
                    break;
            }

            return selection;
        }

        /// <summary>
        /// With a transaction, each entity id is replaced by its GetGroupId result and duplicates
        /// are dropped, so several entities mapping to one id yield it once. Without a transaction,
        /// the raw entity ids are returned.
        /// </summary>
        internal static IEnumerable<ObjectId> GetFeatureObjectIds(this IFeatureSchema featureSchema,
            AfaDocument afaDoc, Transaction transaction)
        {
            if (featureSchema == null)
            {
                return Enumerable.Empty<ObjectId>();
            }

            var ids = featureSchema.GetEntityObjectIds(afaDoc);

            if (ids == null || ids.Length == 0)
            {
                return Enumerable.Empty<ObjectId>();
            }

            return transaction != null
                ? ids.Select(id => id.GetGroupId(transaction)).Distinct()
                : ids;
        }

        /// <summary>
        /// Combines three clauses into one filter: the layer's filter expression, the model-space
        /// flag and ProxyTypeQuery. The editor therefore returns only proxy entities belonging to
        /// this layer.
        /// </summary>
        internal static IEnumerable<ObjectId> GetProxyObjectIds(this IFeatureSchema featureSchema, AfaDocument afaDoc)
        {
            var queryBuffer = new ResultBuffer()
                .AddRange(((ConditionBase)featureSchema.FilterExpression).ToResultBuffer())
                .AddRange(FeatureLayerUtils.ModelSpaceFlag)
                .AddRange(ProxyTypeQuery);

            var editor = afaDoc.AcadDocument.Editor;
            // Building the filter or selecting can throw on a malformed query; the user gets a
            // command-line message and an empty result.
            try
            {
                var filter = new SelectionFilter(queryBuffer.AsArray());
                return editor.GetIds(filter);
            }
            catch (Exception)
            {
                CommandLineMessageService.WriteMessage(Strings.FeatureLayerError_InvalidQuery);
                return Array.Empty<ObjectId>();
            }
        }

        /// <summary>
        /// Filter clause that matches ACAD_PROXY_ENTITY objects and excludes those whose group 67
        /// value is "1".
        /// </summary>
        private static readonly TypedValue[] ProxyTypeQuery =
        {
            new((int)DxfCode.Operator, "<and"),
            new((int)DxfCode.Operator, "<NOT"),
            new(67, "1"),
            new((int)DxfCode.Operator, "NOT>"),
            new((int)DxfCode.Start, "ACAD_PROXY_ENTITY"),
            new((int)DxfCode.Operator, "and>"),
        };

        /// <summary>
        /// Layer ids minus every id returned for any subtype, leaving features that belong to no
        /// subtype. For example, layer {A,B,C} with one subtype holding {B} gives {A,C}.
        /// </summary>
        internal static IEnumerable<ObjectId> GetTopLevelFeatureIds(this IFeatureSchema featureSchema,
            AfaDocument afaDoc, Transaction transaction)
        {
            var featureSubtypesObjectIds = featureSchema.Subtypes.Values
                .Select(sub => sub.GetFeatureObjectIds(afaDoc, transaction)).SelectMany(id => id);

            return featureSchema.GetFeatureObjectIds(afaDoc, transaction).Except(featureSubtypesObjectIds);
        }

        /// <summary>
        /// Base query for the other finders. Failures are reported on the command line and return
        /// an empty array, so callers cannot tell a failed query from an empty layer.
        /// </summary>
        internal static ObjectId[] GetEntityObjectIds(this IFeatureSchema featureSchema, AfaDocument afaDoc)
        {
            if (featureSchema == null)
            {
                return Array.Empty<ObjectId>();
            }

            var editor = afaDoc.AcadDocument.Editor;
            try
            {
                return editor.GetIds(featureSchema.ToSelectionFilter(), featureSchema.GeometryType).ToArray();
            }
            catch (Exception)
            {
                CommandLineMessageService.WriteMessage(Strings.FeatureLayerError_InvalidQuery);
                return Array.Empty<ObjectId>();
            }
        }

        internal static ObjectId[] GetObjectIdsByAttributeQuery(this IFeatureSchema featureSchema,
            AfaDocument afaDoc, InsensitiveComparisonString attributeQuery, List<ObjectId> selectedObjectIds)
        {
            if (featureSchema == null)
            {
                return Array.Empty<ObjectId>();
            }

            // A blank or whitespace query means no attribute filtering, so every layer entity is
            // returned.
            if ((string)attributeQuery == null || string.IsNullOrWhiteSpace((string)attributeQuery))
            {
                return featureSchema.GetEntityObjectIds(afaDoc);
            }

            try
            {
                // Only the selected entities are turned into features when a non-empty selection
                // is passed; otherwise the whole layer is built.
                var cadFeatures = selectedObjectIds is not null && selectedObjectIds.Any()
                    ? featureSchema.BuildCadFeatures(afaDoc, selectedObjectIds)
                    : featureSchema.BuildCadFeatures(afaDoc);

                var table = CadFeature.CreateDataTable(featureSchema, cadFeatures);

                if (table == null || table.Rows.Count <= 0)
                {
                    return Array.Empty<ObjectId>();
                }

                var cadFeaturesFiltered = new List<CadFeature>();
                // The query uses DataTable.Select expression syntax; a malformed expression throws
                // and is turned into an empty result by the catch below.
                var filteredRows = table.Select((string)attributeQuery);

                // Each row carries its source feature in the __CADFEATURE__ column, which is how
                // filtered rows map back to entities.
                cadFeaturesFiltered.AddRange(
                    filteredRows.Select(t => t["__CADFEATURE__"]).OfType<CadFeature>());

                var ids = afaDoc.GetEntityIds(cadFeaturesFiltered);

                return ids.Any() ? ids.ToArray() : Array.Empty<ObjectId>();
            }
            catch (Exception)
            {
                return Array.Empty<ObjectId>();
            }
        }

        /// <summary>
        /// Limits a proposed selection to this layer's entities. Intersect also removes duplicates,
        /// so proposed [A,B,B,X] against layer [A,B,C] gives [A,B].
        /// </summary>
        internal static ObjectId[] IntersectFeatures(this IFeatureSchema featureSchema,
            List<ObjectId> proposedSelection, AfaDocument afaDoc)
        {
            if (proposedSelection == null || proposedSelection.Count == 0)
            {
                return Array.Empty<ObjectId>();
            }

            var ids = featureSchema.GetEntityObjectIds(afaDoc);

            if (ids == null || ids.Length == 0)
            {
                return Array.Empty<ObjectId>();
            }

            return ids.Intersect(proposedSelection).ToArray();
        }
    }
}
