/*
 * Finds polylines and splines on the configured unit boundary layer that cross themselves and
 * records each one as an error, with its distinct crossing points as markup. RunCheck queries that
 * layer itself inside a read transaction and ignores its polylineEntities and topologyGraph
 * arguments. It expands block references into their inner entities and passes every entity it
 * finds to CheckSelfIntersection. That method relies on IsSelfIntersecting, which chooses the test
 * by curve type. IsRunnable makes the check depend on a unit boundary layer name being configured.
 */
namespace IndoorsForAutoCAD
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.AutoCAD.ApplicationServices.Core;
    using Autodesk.AutoCAD.DatabaseServices;
    using Autodesk.AutoCAD.Geometry;
    using IndoorsForAutoCAD.Common;
    using IndoorsForAutoCAD.Resources.Localization;

    public class SelfIntersectingPolylineValidationCheck: IValidationCheck
    {
        /// <summary>
        /// Supplies the unit boundary layer name that IsRunnable tests and RunCheck queries.
        /// </summary>
        private LayerConfiguration _layerConfig;

        public SelfIntersectingPolylineValidationCheck(LayerConfiguration config)
        {
            _layerConfig = config;
        }

        public string Name()
        {
            return Strings.SelfIntersectionCheckName;
        }

        public bool IsRunnable()
        {
            // The check cannot run without a layer name, because RunCheck selects its entities by
            // that name.
            return !String.IsNullOrEmpty(_layerConfig.UnitBoundaryLayer);
        }

        public ValidationCheckResult RunCheck(List<Tuple<OIDWrapper, Curve>> polylineEntities, TopologyGraph topologyGraph, Progress meter)
        {
            var result = new ValidationCheckResult();
            using (var transaction = Application.DocumentManager.MdiActiveDocument.Database.TransactionManager.StartTransaction())
            {
                // Query all the polyline objects on the layer configured as Unit Boundary
                var polylineEntityIds = EntityUtils.QueryEntities(_layerConfig.UnitBoundaryLayer, EntityUtils.PolylineTypeQuery);
                // Counts only the top-level query results, so curves inside a block reference are
                // checked but not counted separately.
                result.NumberOfFeaturesProcessed = polylineEntityIds.Count;
                long currentProgress = 0;
                int progressRange = polylineEntityIds.Count / 10;
                progressRange = progressRange == 0 ? 1 : progressRange;
                foreach (var id in polylineEntityIds)
                {
                    try
                    {
                        currentProgress++;
                        // The meter advances one step for every 50 entities; for example, 120
                        // entities give two steps, at entity 50 and entity 100.
                        if ((currentProgress % 50) == 0)
                        {
                            meter?.StepProgress(1);
                        }
                        var entity = transaction.GetObjectAs<DBObject>(id, OpenMode.ForRead, false);
                        if (entity is BlockReference)
                        {
                            // Each inner entity of a block is checked on its own but reported
                            // under the block reference's layer, not under the inner entity's
                            // layer.
                            var innerEntities = EntityUtils.GetBlockReferenceInnerEntities(entity as BlockReference, transaction);
                            foreach (var pair in innerEntities)
                            {
                                CheckSelfIntersection(pair.Value, pair.Key.GetObjectId(), (entity as Entity).Layer, result);
                            }
                            // Disposal waits until every inner entity has been checked, and it
                            // disposes only the entities whose key reports IsInMemory.
                            foreach (var pair in innerEntities)
                            {
                                // Dispose the entities created in memory
                                if (pair.Key.IsInMemory)
                                {
                                    pair.Value.Dispose();
                                }
                            }
                        }
                        else
                        {
                            // For an entity that is not a curve, "entity as Curve" gives null, and
                            // CheckSelfIntersection then ignores it.
                            CheckSelfIntersection(entity as Curve, entity.ObjectId, (entity as Entity).Layer, result);
                        }
                    }
                    catch
                    {
                        // Skip entities that cannot be checked.
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Check if the curve is self intersecting and add it to the result
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="id"></param>
        /// <param name="layer"></param>
        /// <param name="result"></param>
        private void CheckSelfIntersection(Curve curve, ObjectId id, string layer, ValidationCheckResult result)
        {
            // A null curve is skipped. The error's Entity field holds the object's handle as text.
            if (curve != null && this.IsSelfIntersecting(curve, out List<Point3d>? intersectionPoints))
            {
                var err = new ErrorEntity
                {
                    Entity = id.Handle.ToString(),
                    CheckName = this.Name(),
                    LayerName = layer,
                };
                // Repeated points are dropped so each crossing is marked once; for example, points
                // A, A, B become A, B.
                intersectionPoints = intersectionPoints.Distinct().ToList();
                err.SetMarkupPoints(intersectionPoints);
                result.ErrorEntities.Add(err);
            }
        }

        /// <summary>
        /// Check if the curve is self intersecting and return the intersection points
        /// </summary>
        /// <param name="curve"></param>
        /// <param name="intersectionPoints"></param>
        /// <returns></returns>
        private bool IsSelfIntersecting(Curve curve, out List<Point3d> intersectionPoints)
        {
            if (curve is Polyline)
            {
                // Every supported curve type is tested with the shared
                // LayerConfiguration.SelfIntersectionTolerance.
                return (curve as Polyline).IsSelfIntersecting(LayerConfiguration.SelfIntersectionTolerance, out intersectionPoints);
            }
            else if (curve is Polyline2d)
            {
                return (curve as Polyline2d).IsSelfIntersecting(LayerConfiguration.SelfIntersectionTolerance, out intersectionPoints);
            }
            else if (curve is Polyline3d)
            {
                // A spline has no direct test here, so the next branch converts it to a polyline
                // first.
                return (curve as Polyline3d).IsSelfIntersecting(LayerConfiguration.SelfIntersectionTolerance, out intersectionPoints);
            }
            else if (curve is Spline)
            {
                // convert spline to polyline for intersection calculations
                return ((curve as Spline).ToPolyline() as Polyline).IsSelfIntersecting(LayerConfiguration.SelfIntersectionTolerance, out intersectionPoints);
            }

            // Any other curve type counts as not self-intersecting, and its points come back null.
            intersectionPoints = null;
            return false;
        }
    }
}
