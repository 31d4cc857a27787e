/*
 * Reports unit boundary curves whose endpoints do not join up, using the topology graph's
 * unclosed-object map and marking the dangling points. When a minimum unit area or width is set,
 * GetUnclosedPolylines first bridges each orphan node pair with a temporary line. It builds a
 * separate graph from the input curves plus those lines and finds the closed groups that needed a
 * bridge. A group whose joined polyline falls under the area or width threshold is excluded from
 * reporting, unless one of its members also belongs to a group that passes. The list passed to
 * RunCheck gains the temporary lines.
 */
namespace IndoorsForAutoCAD
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using IndoorsForAutoCAD.Common;
    using IndoorsForAutoCAD.Resources.Localization;

    public class UnclosedPolylineValidationCheck: IValidationCheck
    {
        private LayerConfiguration _layerConfig;
        /// <summary>
        /// RunCheck sets this field and GetUnclosedPolylines reads it; when it is null, no progress
        /// is reported.
        /// </summary>
        private Progress? _progressMeter;
        public UnclosedPolylineValidationCheck(LayerConfiguration config)
        {
            _layerConfig = config;
        }

        public string Name()
        {
            return Strings.UnclosedPolylineCheckName;
        }

        public bool IsRunnable()
        {
            return !String.IsNullOrEmpty(_layerConfig.UnitBoundaryLayer);
        }

        public ValidationCheckResult RunCheck(List<Tuple<OIDWrapper, Curve>> polylineEntities, TopologyGraph topologyGraph, Progress meter)
        {
            _progressMeter = meter;
            var result = new ValidationCheckResult();
            // The count covers only the curves passed in, before any temporary bridging lines are
            // appended.
            result.NumberOfFeaturesProcessed += polylineEntities.Count; //process entities primarily for unit boundary

            // With progressRange at 0, the fractional steps below compute (int)(0 * 0.2) = 0, so
            // only the one-per-50-groups steps move the meter.
            List<ErrorEntity> result1 = GetUnclosedPolylines(polylineEntities, topologyGraph, 0);
            result.ErrorEntities.AddRange(result1);

            return result;
        }

        private List<ErrorEntity> GetUnclosedPolylines(List<Tuple<OIDWrapper, Curve>> entities, TopologyGraph graph, int progressRange)
        {
            List<ErrorEntity> result = new List<ErrorEntity>();
            _progressMeter?.StepProgress((int)(progressRange * 0.2));
            // These hold the entities to suppress and the entities to keep; the keep set wins when
            // they are merged later.
            var oidsToExclude = new HashSet<OIDWrapper>();
            HashSet<OIDWrapper> oidsToNotExclude = new HashSet<OIDWrapper>();

            // With both thresholds at 0, nothing is excluded and every unclosed entity is
            // reported.
            if (_layerConfig.MinimumUnitArea > 0 || _layerConfig.MinimumUnitWidth > 0) // only do this if the threshold is being checked
            {
                using (new QuickTimer("Closed Shapes - Threshold check"))
                {
                    // A separate graph is used so the bridging lines never enter the caller's
                    // graph, which the final unclosed check still reads.
                    var graphClone = new TopologyGraph();
                    HashSet<OIDWrapper> closingEntities = new HashSet<OIDWrapper>();
                    List<Tuple<Point3d, Point3d>> orphanNodePairs = graph.GetOrphanNodePairs();
                    // Distinct with UnorderedTupleComparer collapses repeated orphan pairs, so
                    // each gap is bridged once.
                    orphanNodePairs = orphanNodePairs.Distinct(new UnorderedTupleComparer<Point3d>()).ToList();
                    Logger.Instance?.Info($"{Environment.NewLine}ArcGIS Indoors - Num Orphan Node Pairs: {orphanNodePairs.Count}");
                    if (orphanNodePairs.Count > 0)
                    {
                        foreach (var entityInfo in entities)
                        {
                            var start = new Vertex(entityInfo.Item1.Guid, entityInfo.Item2.StartPoint);
                            var end = new Vertex(entityInfo.Item1.Guid, entityInfo.Item2.EndPoint);
                            var mpGraph = entityInfo.Item2.GetMidpoint();
                            // A curve without a midpoint is left out of the separate graph.
                            if (mpGraph != null)
                            {
                                graphClone.AddEdge(start, end, mpGraph.Value, entityInfo.Item1, entityInfo.Item2.IsClosed());
                            }
                        }
                        foreach (var pair in orphanNodePairs)
                        {
                            var line = new Line(pair.Item1, pair.Item2);
                            // Each bridge gets a new Guid and a null ObjectId; closingEntities
                            // records these ids so groups that needed a bridge can be recognised.
                            var oid = new OIDWrapper(Guid.NewGuid().ToString(), ObjectId.Null, null, false, "Layer", false);
                            var start = new Vertex(oid.Guid, (line as Curve).StartPoint);
                            var end = new Vertex(oid.Guid, (line as Curve).EndPoint);
                            // A zero-length bridge, where both orphan points are equal, is
                            // skipped.
                            if (!start.Point.ArePointsEqual(end.Point))
                            {
                                var mpGraph = (line as Curve).GetMidpoint();
                                if (mpGraph != null)
                                {
                                    graphClone.AddEdge(start, end, mpGraph.Value, oid, false);
                                    closingEntities.Add(oid);
                                    // The bridge is appended to the caller's list so its curve can
                                    // be collected with its group below.
                                    entities.Add(new Tuple<OIDWrapper, Curve>(oid, line));
                                    Logger.Instance?.Info($"{Environment.NewLine}Orphan Node Pair: {pair.Item1} : {pair.Item2}");
                                }
                            }
                        }
                        List<List<OIDWrapper>> closedIDs = graphClone.GetClosedObjects();
                        _progressMeter?.StepProgress((int)(progressRange * 0.1));
                        long currentProcessedCount = 0;
                        Logger.Instance?.Info($"{Environment.NewLine}ArcGIS Indoors - Num closed entities total: {closedIDs.Count}");
                        long num = 0;
                        foreach (var group in closedIDs)
                        {
                            currentProcessedCount++;
                            if (currentProcessedCount % 50 == 0)
                            {
                                _progressMeter?.StepProgress(1);
                            }
                            // Only groups closed with the help of at least one bridge are
                            // measured; groups that close on their own are neither excluded nor
                            // kept.
                            if (group.Any(oid => closingEntities.Contains(oid)))
                            {
                                num++;
                                var curves = new DBObjectCollection();
                                foreach (OIDWrapper oid in group)
                                {
                                    // Each member is found with a linear scan of the entity list,
                                    // bridges included.
                                    foreach (Tuple<OIDWrapper, Curve> entityInfo in entities.Where(item => item.Item1.Equals(oid)).ToList())
                                    {
                                        curves.Add(entityInfo.Item2);
                                    }
                                }
                                try
                                {
                                    // The group's curves are joined into one polyline, and that
                                    // polyline is disposed once the measurements are done.
                                    using (var polyline = curves.PolylineFromCurves())
                                    {
                                        // For example, with MinimumUnitArea 10, a group whose
                                        // joined polyline has area 8 is excluded.
                                        if (polyline.Area < _layerConfig.MinimumUnitArea)
                                        {
                                            oidsToExclude.UnionWith(group);
                                            continue;
                                        }
                                        else if (_layerConfig.MinimumUnitWidth > 0)
                                        {
                                            var vertices = polyline.GetVertices();
                                            var polylineCentroid = polyline.GetCentroid(vertices);
                                            // The width test receives the polyline, its vertices
                                            // and centroid, the source curves and the group's
                                            // first member.
                                            var isGreater = (new Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper>(polyline, vertices, curves, group.FirstOrDefault())).IsWidthGreaterThanMinimumWidth(polylineCentroid, _layerConfig.MinimumUnitWidth, true);
                                            if (!isGreater)
                                            {
                                                oidsToExclude.UnionWith(group);
                                                continue;
                                            }
                                        }
                                    }
                                }
                                catch (Exception)
                                {
                                    // If no polyline can be built, the group is not excluded.
                                }
                                // This is reached when both tests pass or when building the
                                // polyline throws.
                                oidsToNotExclude.UnionWith(group);
                            }
                        }
                        Logger.Instance?.Info($"{Environment.NewLine}ArcGIS Indoors - Num new closed entities: {num}");
                    }
                }
            }
            // For example, a curve in an excluded group of area 8 that also belongs to a passing
            // group leaves the exclude set, so it is still reported.
            oidsToExclude.RemoveWhere(id => oidsToNotExclude.Contains(id));

            // Lets pending UI messages run before and after the potentially long graph query.
            WindowUtilities.DoEvents(1);
            // Dangling endpoints check
            Dictionary<OIDWrapper, List<Point3d>> polylineVertexMapping = graph.GetUnClosedObjects(true);
            WindowUtilities.DoEvents(1);
            foreach (KeyValuePair<OIDWrapper, List<Point3d>> entry in polylineVertexMapping)
            {
                // Skip entities excluded by the threshold check
                if (!oidsToExclude.Contains(entry.Key))
                {
                    var err = new ErrorEntity
                    {
                        Entity = entry.Key.GetObjectId().Handle.ToString(),
                        CheckName = Name(),
                        LayerName = entry.Key.LayerName
                    };
                    err.SetMarkupPoints(entry.Value);
                    // One error is added per unclosed entity that is not excluded, and its markup
                    // points come from the graph's mapping.
                    result.Add(err);
                }
            }
            return result;
        }
    }
}
