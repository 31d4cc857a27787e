/*
 * Checks that each closed unit boundary in the drawing carries exactly one usable unit name label
 * and one use-type label. RunCheck opens a transaction and collects label anchor points from the
 * configured name and use-type layers. It passes them, with the boundary curves and the topology
 * graph, to GetPolylinesWithNoAnnotation. That method rebuilds closed polylines from the graph,
 * drops boundaries that enclose other ones, and tests each remaining boundary for missing,
 * duplicate or non-standard labels. A final pass removes duplicate errors whose marks also belong
 * to a boundary that passed.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using IndoorsForAutoCAD.Common;
using IndoorsForAutoCAD.Resources.Localization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IndoorsForAutoCAD
{
    public class UnitNameAnnotationValidationCheck : IValidationCheck
    {
        /// <summary>
        /// Supplies layer names, block/attribute lookup settings, delimiters, size thresholds and
        /// the standard use-type list; it is read at run time, not copied.
        /// </summary>
        private LayerConfiguration _layerConfig;
        /// <summary>
        /// Set on each RunCheck call and may be null, so every progress step uses a
        /// null-conditional call.
        /// </summary>
        private Progress _progressMeter;

        public UnitNameAnnotationValidationCheck(LayerConfiguration config)
        {
            _layerConfig = config;
        }

        public string Name()
        {
            return Strings.UnitNameAnnotationCheckName;
        }

        /// <summary>
        /// The check needs a boundary layer plus at least one label layer; with only one label
        /// layer set, the other label check is skipped for every boundary.
        /// </summary>
        public bool IsRunnable()
        {
            return !string.IsNullOrEmpty(_layerConfig.UnitBoundaryLayer) && (!string.IsNullOrEmpty(_layerConfig.UnitNameLayer) || !string.IsNullOrEmpty(_layerConfig.UnitUseTypeLayer));
        }

        public ValidationCheckResult RunCheck(List<Tuple<OIDWrapper, Curve>> polylineEntities, TopologyGraph topologyGraph, Progress meter)
        {
            _progressMeter = meter;
            ValidationCheckResult result = new ValidationCheckResult();

            // The transaction is committed in the finally block, so it is closed even when an
            // exception is thrown; the exception still propagates to the caller.
            using (var trans = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                try
                {
                    // Get anchor points for all Unit Name features
                    var unitNameAnnotations = GetTextAnchorPoints(trans, _layerConfig.UnitNameLayer, _layerConfig.UnitNameBlockReference, _layerConfig.UnitNameBlockAttribute, _layerConfig.UnitNameDelimiter, _layerConfig.UnitNameDelimiterIndex);

                    // Get anchor points for all Unit Use Type features
                    var unitUseTypeAnnotations = GetTextAnchorPoints(trans, _layerConfig.UnitUseTypeLayer, _layerConfig.UnitUseTypeBlockReference, _layerConfig.UnitUseTypeBlockAttribute, _layerConfig.UnitUseTypeDelimiter, _layerConfig.UnitUseTypeDelimiterIndex, false, false);

                    // Get all standard Unit Use Types
                    List<string> standardUseTypes = new List<string>();
                    if (!string.IsNullOrEmpty(_layerConfig.StandardUseTypes))
                    {
                        // Standard types are one per line; blank lines are dropped. An empty or
                        // missing setting leaves the list empty, which CheckUseType treats as
                        // "every use type is standard".
                        standardUseTypes = _layerConfig.StandardUseTypes.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).ToList();
                    }

                    // The closed-polyline count includes every non-empty closed object from the
                    // graph, even ones later dropped as containers or skipped for size.
                    var errors = GetPolylinesWithNoAnnotation(trans, polylineEntities, topologyGraph, unitNameAnnotations, unitUseTypeAnnotations, standardUseTypes, out int numberOfClosedPolylines);
                    result.NumberOfFeaturesProcessed += numberOfClosedPolylines;
                    result.ErrorEntities.AddRange(errors);
                }
                finally
                {
                    trans.Commit();
                }
            }

            return result;
        }

        /// <summary>
        /// Returns (anchor point, label, entity layer) for each labelled entity on a layer, or an
        /// empty list when no layer is configured. Unit names are normalized by default (whitespace
        /// removed, upper-cased), so "a 101" and "A101" count as the same name; use-type labels are
        /// read with both options off and keep their exact spelling.
        /// </summary>
        private List<Tuple<Point3d, string, string>> GetTextAnchorPoints(Transaction transaction, string featureLayerName, string blockReference, string blockAttribute, string delimiter, int delimiterIndex, bool removeWhiteSpaces = true, bool toUpperCase = true)
        {
            List<Tuple<Point3d, string, string>> points = new List<Tuple<Point3d, string, string>>();

            if (string.IsNullOrEmpty(featureLayerName))
            {
                return points;
            }

            GeometryType geometryType = ArcGISForAutoCADAPIFactory.Instance.GetGeometryType(featureLayerName);
            // Annotation layers are queried for annotation entities; any other geometry type is
            // queried for block references.
            foreach (ObjectId id in EntityUtils.QueryEntities(featureLayerName, geometryType == GeometryType.Annotation ? EntityUtils.AnnotationTypeQuery : EntityUtils.BlockReferenceTypeQuery))
            {
                var feature = transaction.GetObjectAs<DBObject>(id, OpenMode.ForRead);
                if (feature != null)
                {
                    Point3d anchorPoint = GetAnchorPoint(feature as Entity);
                    feature.ReadLabel(transaction, blockReference, blockAttribute, delimiter, delimiterIndex, out string layerName, out string label);

                    // Entities whose label is null, empty or whitespace are left out, so they
                    // count as no label at all.
                    if (!string.IsNullOrWhiteSpace(label))
                    {
                        if (removeWhiteSpaces)
                        {
                            label = label.RemoveWhitespaces();
                        }

                        if (toUpperCase)
                        {
                            label = label.ToUpper();
                        }

                        points.Add(new Tuple<Point3d, string, string>(anchorPoint, label, (feature as Entity).Layer));
                    }
                }
            }

            return points;
        }

        /// <summary>
        /// Picks the point used to test whether a label lies inside a boundary. A null entity gives
        /// the origin, which callers treat as "no location".
        /// </summary>
        private static Point3d GetAnchorPoint(Entity entity)
        {
            if (entity == null)
            {
                return Point3d.Origin;
            }

            if (entity is MText)
            {
                return (entity as MText).Location;
            }

            if (entity is DBText)
            {
                var text = entity as DBText;
                // Left/baseline and Fit text keep their insertion at Position; for other
                // justifications AutoCAD places the text by AlignmentPoint. Attribute references
                // derive from DBText and take this branch.
                bool left = text.HorizontalMode == TextHorizontalMode.TextLeft;
                bool baseline = text.VerticalMode == TextVerticalMode.TextBase;
                bool baseFitAlign = text.HorizontalMode == TextHorizontalMode.TextFit;

                // Handle attribute location per https://knowledge.autodesk.com/support/autocad/learn-explore/caas/sfdcarticles/sfdcarticles/Why-do-some-ATTRIB-s-appear-dislocated-from-their-parent-BLOCK.html
                return left && baseline || baseFitAlign ? text.Position : text.AlignmentPoint;
            }

            if (entity is BlockReference)
            {
                return (entity as BlockReference).Position;
            }

            // Any other entity uses its middle grip point: with 5 grips, index 5 / 2 = 2 is used;
            // no grips gives the origin.
            Point3dCollection gripPoints = new Point3dCollection();
            entity.GetGripPoints(gripPoints, new IntegerCollection(), new IntegerCollection());
            return gripPoints.Count == 0 ? Point3d.Origin : gripPoints[gripPoints.Count / 2];
        }

        private List<ErrorEntity> GetPolylinesWithNoAnnotation(Transaction transaction, List<Tuple<OIDWrapper, Curve>> polylineObjectIds, TopologyGraph graph, List<Tuple<Point3d, string, string>> unitNameAnchorPoints, List<Tuple<Point3d, string, string>> unitUseTypeAnchorPoints, List<string> standardUseTypes, out int numberOfClosedPolylines)
        {
            List<ErrorEntity> results = new List<ErrorEntity>();
            // Counts how often each normalized unit name appears on the whole name layer, e.g.
            // "101" on two labels gives 2; HasAnnotationAndUniqueLabel compares this with the
            // count inside one boundary.
            Dictionary<string, int> uniqueNameLabels = new Dictionary<string, int>();
            Point3d centroid;
            numberOfClosedPolylines = 0;
            long count = 0;
            int state = 1;

            // Find the unique Unit Name labels in this feature set
            foreach (var anchorPoint in unitNameAnchorPoints)
            {
                if (uniqueNameLabels.ContainsKey(anchorPoint.Item2))
                {
                    uniqueNameLabels[anchorPoint.Item2]++;
                }
                else
                {
                    uniqueNameLabels.Add(anchorPoint.Item2, 1);
                }
            }

            // Map each polyline id to its curve
            count = 0;
            state = polylineObjectIds.Count / 20;
            state = state == 0 ? 1 : state;
            WindowUtilities.DoEvents(1);
            // Maps each boundary object's Guid to its curve. For repeated Guids the first curve is
            // kept, so duplicates in the input do not throw.
            Dictionary<string, Curve> ids = new Dictionary<string, Curve>();
            foreach (Tuple<OIDWrapper, Curve> id in polylineObjectIds)
            {
                if (!ids.ContainsKey(id.Item1.Guid))
                {
                    ids.Add(id.Item1.Guid, id.Item2);
                }
            }

            // Build a polyline for each closed unit boundary / zone
            List<List<OIDWrapper>> closedPolylines = graph.GetClosedObjects();
            count = 0;
            state = closedPolylines.Count / 20;
            state = state == 0 ? 1 : state;
            List<Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper>> polyBoundaries = new List<Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper>>();
            foreach (List<OIDWrapper> closedPolyline in closedPolylines)
            {
                if (closedPolyline.Count > 0)
                {
                    count++;
                    // Reports one progress step per 50 boundaries built.
                    if (count % 50 == 0)
                    {
                        _progressMeter?.StepProgress(1);
                    }

                    var curves = new DBObjectCollection();
                    foreach (var id in closedPolyline)
                    {
                        // Each id from the graph must be present in the Guid map, or the indexer
                        // throws.
                        curves.Add(ids[id.Guid]);
                    }

                    var closedPolyline2d = curves.PolylineFromCurves();
                    // Each tuple holds the joined polyline, its vertices (reused by all
                    // containment tests), the source curves and the first boundary object, which
                    // is the one errors are reported against.
                    polyBoundaries.Add(new Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper>(closedPolyline2d, closedPolyline2d.GetVertices(), curves, closedPolyline.First()));
                    numberOfClosedPolylines++;
                }
            }

            // Remove zones that contain another zone
            polyBoundaries = ExcludeContainers(ref polyBoundaries);

            // Check whether each polyline doesn't have a name label or has duplicate name labels in it
            List<Point3d> validUnitNameIds = new List<Point3d>();
            List<Point3d> validUnitUseTypeIds = new List<Point3d>();
            foreach (var polyBoundary in polyBoundaries)
            {
                count++;

                if (count % 50 == 0)
                {
                    _progressMeter?.StepProgress(1);
                }

                // Skip the check if the unit boundary area is smaller than the minimum unit area specified
                if (polyBoundary.Item1.Area < _layerConfig.MinimumUnitArea)
                {
                    polyBoundary.Item1.Dispose();
                    continue;
                }

                // get centroid for the polyline
                centroid = polyBoundary.Item1.GetCentroid(polyBoundary.Item2);

                // Skip the check if the unit boundary width is smaller than the minimum unit width specified
                if (_layerConfig.MinimumUnitWidth > 0 && !polyBoundary.IsWidthGreaterThanMinimumWidth(centroid, _layerConfig.MinimumUnitWidth, true))
                {
                    polyBoundary.Item1.Dispose();
                    continue;
                }

                List<Point3d> invalidIds;
                // When the name check reports no error, the label points inside this boundary are
                // recorded as valid placements for the second pass.
                if (!string.IsNullOrEmpty(_layerConfig.UnitNameLayer) && !HasUnitNameErrors(polyBoundary, unitNameAnchorPoints, uniqueNameLabels, results, centroid, out invalidIds))
                {
                    validUnitNameIds.AddRange(invalidIds);
                }

                if (!string.IsNullOrEmpty(_layerConfig.UnitUseTypeLayer) && !HasUnitUseTypeErrors(polyBoundary, unitUseTypeAnchorPoints, standardUseTypes, results, centroid, out invalidIds))
                {
                    validUnitUseTypeIds.AddRange(invalidIds);
                }

                // The temporary polyline is disposed here, which is why errors that need a hatch
                // outline receive a clone.
                polyBoundary.Item1.Dispose();
            }

            List<Guid> unitNameIdsToRemove = new List<Guid>();
            List<Guid> unitUseTypeIdsToRemove = new List<Guid>();

            // Second pass: remove valid polyline placements from error list
            foreach (ErrorEntity error in results)
            {
                if (error.CheckName.Equals(Strings.DuplicateUnitNameAnnotationCheck))
                {
                    if (error.GetMarkupPoints().Any(mp => validUnitNameIds.Contains(mp)))
                    {
                        unitNameIdsToRemove.Add(error.GetId());
                    }
                }

                if (error.CheckName.Equals(Strings.DuplicateUnitUseType))
                {
                    if (error.GetMarkupPoints().Any(mp => validUnitUseTypeIds.Contains(mp)))
                    {
                        unitUseTypeIdsToRemove.Add(error.GetId());
                    }
                }
            }

            // Remove all errors in error list that match a valid location
            if (unitNameIdsToRemove.Count > 0 || unitUseTypeIdsToRemove.Count > 0)
            {
                results.RemoveAll(obj => (obj.CheckName.Equals(Strings.DuplicateUnitNameAnnotationCheck) && unitNameIdsToRemove.Contains(obj.GetId())) ||
                                    (obj.CheckName.Equals(Strings.DuplicateUnitUseType) && unitUseTypeIdsToRemove.Contains(obj.GetId())));
            }

            return results;
        }

        /// <summary>
        /// Sorts boundaries by area ascending, then walks them from largest to smallest. A boundary
        /// is dropped when a smaller boundary contains its vertex centroid, unless that smaller one
        /// is an island of it. The list is returned and also written back through ref.
        /// </summary>
        private List<Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper>> ExcludeContainers(ref List<Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper>> closedPolylines)
        {
            // Build a sorted list of polylines in order of smallest area -> largest area
            closedPolylines = closedPolylines.OrderBy(lst => lst.Item1.Area).ToList();
            List<int> ignoreList = new List<int>();   // Contains indices of the polylines to remove

            // Starting from the largest polyline area
            for (int i = closedPolylines.Count - 1; i >= 0; i--)
            {
                if (ignoreList.Contains(i))
                {
                    continue;
                }

                List<Point2d> polyVertices = closedPolylines[i].Item2;
                Point2d centroid = polyVertices.GetMathematicalCentroid();

                // A centroid at the origin is treated as unavailable, and such a boundary is kept
                // without testing.
                if (centroid != Point2d.Origin)
                {
                    // Check the polyline against all polylines smaller than it (polylines before it in the list)
                    for (int j = 0; j < i; j++)
                    {
                        Polyline curPoly = closedPolylines[j].Item1;
                        List<Point2d> curPolyVertices = closedPolylines[j].Item2;
                        // Does the smaller polyline contain the center of our polyline?
                        if (curPoly.Contains(centroid, curPolyVertices))
                        {
                            // Don't remove it if the smaller polygon is an island within it
                            if (curPolyVertices.IsIslandOf(polyVertices))
                            {
                                break;
                            }

                            // Add it to our ignore list so we don't bother to check that polygon
                            ignoreList.Add(i);
                            break;
                        }
                    }
                }
            }
            // Indices are added while i decreases, so removing them in list order starts at the
            // highest index: removing 7 before 4 keeps index 4 pointing at the right item.
            foreach (int i in ignoreList)
            {
                closedPolylines.RemoveAt(i);
            }
            return closedPolylines;
        }

        /// <summary>
        /// Adds an error unless one with the same check name already has a mark point equal to any
        /// of the new marks. A mark list that is empty or null never matches, so missing-label
        /// errors are never merged by this test.
        /// </summary>
        private void AddError(List<ErrorEntity> results, ObjectId id, string layerName, List<Point3d> errorMarks, Polyline polyline, string checkName)
        {
            if (results.Any(err =>
            {
                if (!checkName.Equals(err.CheckName))
                {
                    return false;
                }
                var errEntities = err.GetMarkupPoints();
                return errEntities != null && errorMarks != null && errEntities.Any(mark => errorMarks.Any(errorMark => errorMark.ArePointsEqual(mark)));
            }))
            {
                return;
            }

            ErrorEntity error = new ErrorEntity
            {
                Entity = id.Handle.ToString(),
                CheckName = checkName,
                LayerName = layerName
            };
            error.SetMarkupPoints(errorMarks);
            error.SetHatchPolyline(polyline);
            results.Add(error);
        }

        /// <summary>
        /// Returns true when a missing or duplicate name error was added. It returns false when the
        /// boundary passes, when the fallback centroid is the origin, or when an exception is
        /// swallowed. markPoints hands the label points found inside the boundary back to the
        /// caller.
        /// </summary>
        private bool HasUnitNameErrors(Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper> tuple, List<Tuple<Point3d, string, string>> anchorPoints, Dictionary<string, int> uniqueLabels, List<ErrorEntity> results, Point3d centroid, out List<Point3d> markPoints)
        {
            markPoints = new List<Point3d>();

            try
            {
                var vertices = tuple.Item2;

                HasAnnotationAndUniqueLabel(tuple.Item1, vertices, anchorPoints, uniqueLabels, results, out bool hasAnnotation, out bool hasUniqueLabel, out markPoints, out string errorLayerName);
                // With no marks and a non-unique result, the centroid becomes the only mark; an
                // origin centroid means no usable location, and no error is added.
                if (markPoints.Count == 0 && !hasUniqueLabel)
                {
                    if (centroid == Point3d.Origin)
                    {
                        return false;
                    }
                    markPoints.Add(centroid);
                }

                // Add results, retain markedPoints for valid ids to post-process if duplicate entries need to be removed
                if (!hasAnnotation)
                {
                    AddError(results, tuple.Item4.GetObjectId(), tuple.Item4.LayerName, new List<Point3d>(), tuple.Item1.Clone() as Polyline, Strings.MissingUnitNameAnnotationCheck);
                    return true;
                }
                if (!hasUniqueLabel)
                {
                    AddError(results, tuple.Item4.GetObjectId(), errorLayerName, markPoints, null, Strings.DuplicateUnitNameAnnotationCheck);
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Reports in priority order missing, then non-standard, then duplicate use type, adding
        /// errors only for the first that applies. It returns true when any of these applies, and
        /// false when the boundary passes, the fallback centroid is the origin, or an exception is
        /// swallowed.
        /// </summary>
        private bool HasUnitUseTypeErrors(Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper> tuple, List<Tuple<Point3d, string, string>> anchorPoints, List<string> standardUseTypes, List<ErrorEntity> results, Point3d centroid, out List<Point3d> markPoints)
        {
            markPoints = new List<Point3d>();

            try
            {
                var vertices = tuple.Item2;
                // This initial list is replaced by the out argument of CheckUseType.
                List<Point3d> stdMarkPoints = new List<Point3d>();

                CheckUseType(tuple.Item1, vertices, anchorPoints, standardUseTypes, results, out bool hasUseType, out bool hasUniqueUseType, out bool hasStandardUseType, out markPoints, out stdMarkPoints, out string errorLayerName);
                if (markPoints.Count == 0)
                {
                    if (!hasUniqueUseType || !hasStandardUseType)
                    {
                        if (centroid == Point3d.Origin)
                        {
                            return false;
                        }
                        markPoints.Add(centroid);
                    }
                }

                // Add results, retain markedPoints for valid ids to post-process if duplicate entries need to be removed
                if (!hasUseType)
                {
                    AddError(results, tuple.Item4.GetObjectId(), tuple.Item4.LayerName, new List<Point3d>(), tuple.Item1.Clone() as Polyline, Strings.MissingUnitUseType);
                    return true;
                }
                if (!hasStandardUseType)
                {
                    // Each non-standard label gets its own error with that single point as its
                    // mark, so AddError can merge it with an earlier error at the same point.
                    foreach (Point3d pt in stdMarkPoints)
                    {
                        AddError(results, tuple.Item4.GetObjectId(), errorLayerName, new List<Point3d>() { pt }, null, Strings.NonStandardUnitUseType);
                    }
                    return true;
                }
                if (!hasUniqueUseType)
                {
                    AddError(results, tuple.Item4.GetObjectId(), errorLayerName, markPoints, null, Strings.DuplicateUnitUseType);
                    return true;
                }
            }
            catch (Exception)
            {
            }

            return false;
        }

        /// <summary>
        /// Tests which name labels lie inside a boundary. hasAnnotation is true when at least one
        /// does. hasUniqueLabel stays true only when every contained label matches the first one
        /// found and the drawing holds no other label with that name. markPoints collects the
        /// contained label points, and errorLayerName is the layer of the first or last differing
        /// label.
        /// </summary>
        private void HasAnnotationAndUniqueLabel(Polyline polyline, List<Point2d> vertices, List<Tuple<Point3d, string, string>> anchorPoints, Dictionary<string, int> uniqueLabels, List<ErrorEntity> knownErrors, out bool hasAnnotation, out bool hasUniqueLabel, out List<Point3d> markPoints, out string errorLayerName)
        {
            hasAnnotation = false;
            hasUniqueLabel = true;
            markPoints = new List<Point3d>();
            errorLayerName = string.Empty;

            int containedMarkPoints = 0;    // The quantity of unit name annotation points inside the polyline
            string currentUnitName = string.Empty;
            int hasUnitNameAnnotation = 0;

            // Iterate all anchor points to find out if any reside inside the polyline
            foreach (var anchorPoint in anchorPoints)
            {
                // Containment is tested in 2D, so label elevation is ignored.
                if (polyline.Contains(anchorPoint.Item1.Convert2d(), vertices))
                {
                    hasAnnotation = true;
                    markPoints.Add(anchorPoint.Item1);
                    containedMarkPoints++;

                    // If this is an annotation point, get the unit name value associated with it
                    if (string.IsNullOrEmpty(currentUnitName))
                    {
                        currentUnitName = anchorPoint.Item2;
                        errorLayerName = anchorPoint.Item3;
                        hasUnitNameAnnotation++;
                    }
                    else if (!anchorPoint.Item2.Equals(currentUnitName))
                    {
                        hasUniqueLabel = false;
                        errorLayerName = anchorPoint.Item3;
                        hasUnitNameAnnotation++;
                        // The scan stops once the counter reaches 4, so later labels in this
                        // boundary are neither marked nor counted.
                        if (hasUnitNameAnnotation == 4)
                        {
                            break;
                        }
                    }
                }
            }
            // If we found more than one anchor point and they are all the same unit name, that is also an error (duplicate unit names)
            if (hasUniqueLabel && !string.IsNullOrEmpty(currentUnitName))
            {
                // Determine if the number of unit name labels in this view in this space match the number in this polyline
                // uniqueLabels contains all markPoints in our view location list (flagged & unflagged)
                if (uniqueLabels[currentUnitName] != containedMarkPoints || markPoints.Any(pt => knownErrors.Any(err => err.GetMarkupPoints().Contains(pt))))
                {
                    // This polyline has N markPoints where the view contains N + X (X > 0)
                    hasUniqueLabel = false;
                }
            }
        }

        /// <summary>
        /// Works like HasAnnotationAndUniqueLabel but has no drawing-wide count and no early stop.
        /// hasUniqueUseType is false when any contained label differs from the first. The standard
        /// test checks the first label and each label that differs from the first one.
        /// </summary>
        private void CheckUseType(Polyline polyline, List<Point2d> vertices, List<Tuple<Point3d, string, string>> anchorPoints, List<string> standardUseTypes, List<ErrorEntity> knownErrors, out bool hasUseType, out bool hasUniqueUseType, out bool hasStandardUseType, out List<Point3d> nonUniqueMarkPoints, out List<Point3d> nonStandardMarkPoints, out string errorLayerName)
        {
            hasUseType = false;
            hasUniqueUseType = true;
            hasStandardUseType = true;
            nonUniqueMarkPoints = new List<Point3d>();
            nonStandardMarkPoints = new List<Point3d>();
            errorLayerName = string.Empty;

            int containedMarkPoints = 0;    // The quantity of unit use type annotation points inside the polyline
            string currentUseType = string.Empty;
            int hasUseTypeAnnotation = 0;

            // Iterate all anchor points to find out if any reside inside the polyline
            foreach (var anchorPoint in anchorPoints)
            {
                if (polyline.Contains(anchorPoint.Item1.Convert2d(), vertices))
                {
                    hasUseType = true;
                    nonUniqueMarkPoints.Add(anchorPoint.Item1);
                    containedMarkPoints++;

                    // If this is an annotation point, get the use type value associated with it
                    if (string.IsNullOrEmpty(currentUseType))
                    {
                        currentUseType = anchorPoint.Item2;

                        // Check if standard unit use type
                        if (standardUseTypes != null && standardUseTypes.Count > 0 && !standardUseTypes.Contains(currentUseType))
                        {
                            hasStandardUseType = false;
                            nonStandardMarkPoints.Add(anchorPoint.Item1);
                            errorLayerName = anchorPoint.Item3;
                        }

                        hasUseTypeAnnotation++;
                    }
                    else if (!anchorPoint.Item2.Equals(currentUseType))
                    {
                        hasUniqueUseType = false;
                        errorLayerName = anchorPoint.Item3;
                        hasUseTypeAnnotation++;

                        // Check if standard unit use type
                        if (standardUseTypes != null && standardUseTypes.Count > 0 && !standardUseTypes.Contains(anchorPoint.Item2))
                        {
                            hasStandardUseType = false;
                            nonStandardMarkPoints.Add(anchorPoint.Item1);
                        }
                    }
                }
            }
        }
    }
}
