/*
 * Geometry helpers for AutoCAD curves, extents, regions and 2D points, with tolerances read from
 * Active and LayerConfiguration. CrackCurvesAtIntersections is the main pipeline. It converts
 * every input curve to a temporary Polyline, finds intersection points between each pair whose
 * bounding boxes meet, and splits each polyline at its interior points in order along it. It wraps
 * every piece in an OIDWrapper tagged by IsClosed and disposes the temporaries at the end.
 * IsWidthGreaterThanMinimumWidth estimates a shape's width as twice the distance from Voronoi
 * vertices or centroids to the nearest boundary curve, using GetDistanceTo. The remaining methods
 * test point containment and convert bearings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.BoundaryRepresentation;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;


namespace IndoorsForAutoCAD.Common
{
    public static partial class GeometryExtension
    {
        /// <summary>
        /// Determines if the curve is closed by checking the closed flag on the curve 
        /// or if the first and last nodes are the same. If neither is true, only polylines will
        /// be checked against a configurable distance to fuzzy match the nodes to end points.
        /// </summary>
        public static bool IsClosed(this Curve curve)
        {
            // The explicit Closed flag is checked first; after it, ends that match under
            // ArePointsEqual also count as closed.
            if (curve.Closed == true)
                return true;

            if(Point3dExtension.ArePointsEqual(curve.StartPoint, curve.EndPoint))
                return true;
            
            // A Line whose ends differ can never be closed, so the relative gap test below is
            // skipped for it.
            if(curve is Line)
                return false;
            
            Point3d StartPoint = curve.StartPoint;
            Point3d EndPoint = curve.EndPoint;
            double x1 = StartPoint.X;
            double y1 = StartPoint.Y;
            double x2 = EndPoint.X;
            double y2 = EndPoint.Y;
            double x3;
            double y3;

            // tol acts as a ratio of squared lengths, not as a distance: the squared start-to-end
            // gap must not exceed tol times the squared length of the first segment. Example:
            // first segment 10 long (l1 = 100), tol 0.01, so the allowed gap is sqrt(1) = 1, and a
            // gap of 0.8 (l2 = 0.64) counts as closed.
            double tol = Active.XYTolerance;

            if (curve is Polyline)
            {
                // Fewer than three vertices cannot form a ring, and vertex 1 must exist to measure
                // the first segment.
                if ((curve as Polyline).NumberOfVertices < 3)
                    return false;

                // Vertex 1 ends the first segment, whose length scales the allowed gap.
                x3 = (curve as Polyline).GetPoint2dAt(1).X;
                y3 = (curve as Polyline).GetPoint2dAt(1).Y;
                double dx1 = x1 - x3;
                double dy1 = y1 - y3;
                double dx2 = x1 - x2;
                double dy2 = y1 - y2;
                double l1 = dx1 * dx1 + dy1 * dy1;
                double l2 = dx2 * dx2 + dy2 * dy2;
                // The logged value is the largest gap accepted, sqrt(tol * l1).
                Logger.Instance?.Info("Max core polyline gap length for polyline ending at " + (curve as Polyline).EndPoint.ToString() + " is : " + Math.Sqrt(tol * l1).ToString());
                return l2 <= tol * l1;
            }

            if (curve is Polyline2d)
            {
                // Same relative test as for Polyline, with the vertices read through GetVertices.
                List<Vertex2d> vertices = (curve as Polyline2d).GetVertices();
                if (vertices.Count < 3)
                    return false;
                x3 = vertices[1].Position.X;
                y3 = vertices[1].Position.Y;
                double dx1 = x1 - x3;
                double dy1 = y1 - y3;
                double dx2 = x1 - x2;
                double dy2 = y1 - y2;
                double l1 = dx1 * dx1 + dy1 * dy1;
                double l2 = dx2 * dx2 + dy2 * dy2;
                Logger.Instance?.Info("Max core polyline gap length for polyline ending at " + (curve as Polyline2d).EndPoint.ToString() + " is : " + Math.Sqrt(tol * l1).ToString());
                return l2 <= tol * l1;

            }

            // X and Y come from the curve's start and end points, while Z comes from the first,
            // second and last vertices. Z then enters both squared lengths.
            if (curve is Polyline3d)
            {
                List<PolylineVertex3d> vertices = (curve as Polyline3d).GetVertices();
                if (vertices.Count < 3)
                    return false;
                x3 = vertices[1].Position.X;
                y3 = vertices[1].Position.Y;

                double z1 = vertices[0].Position.Z;
                double z2 = vertices[1].Position.Z;
                double z3 = vertices[vertices.Count - 1].Position.Z;

                double dx1 = x1 - x3;
                double dy1 = y1 - y3;
                double dx2 = x1 - x2;
                double dy2 = y1 - y2;

                double dz1 = z1 - z2;
                double dz2 = z1 - z3;

                double l1 = dx1 * dx1 + dy1 * dy1 + dz1 * dz1;
                double l2 = dx2 * dx2 + dy2 * dy2 + dz2 * dz2;
                Logger.Instance?.Info("Max core polyline gap length for polyline ending at " + (curve as Polyline3d).EndPoint.ToString() + " is : " + Math.Sqrt(tol * l1).ToString());
                return l2 <= tol * l1;
            }

            // Other curve kinds count as closed only through the flag or endpoint checks above.
            return false;
        }

        /// <summary>
        /// Finds the point halfway along the curve by arc length rather than by parameter.
        /// </summary>
        public static MapPoint? GetMidpoint(this Curve curve)
        {
            double startDistance = curve.GetDistanceAtParameter(curve.StartParam);
            double endDistance = curve.GetDistanceAtParameter(curve.EndParam);

            // A curve of zero length has no meaningful midpoint, so null is returned.
            if (Math.Abs(startDistance - endDistance) <= double.Epsilon)
            {
                return null;
            }

            // Example: start distance 0 and end distance 20 give the point at distance 10.
            Point3d midPoint = curve.GetPointAtDist(startDistance + (endDistance - startDistance) / 2);

            return new MapPoint(midPoint.X, midPoint.Y, midPoint.Z);
        }

        /// <summary>
        /// Uses a separating-axis test on X and Y only, with each gap widened by 5 *
        /// DistanceTolerance, so boxes slightly apart still count as overlapping. Example: with
        /// DistanceTolerance 0.01, rect1 ending at X 10 and rect2 starting at X 10.04 overlap,
        /// because 10 &lt; 9.99 is false.
        /// </summary>
        public static bool DoExtentsOverlap(Extents3d rect1, Extents3d rect2)
        {
            double r1x2 = Math.Abs(rect1.MaxPoint.X - rect1.MinPoint.X);
            double r1y2 = Math.Abs(rect1.MaxPoint.Y - rect1.MinPoint.Y);

            double r2x2 = Math.Abs(rect2.MaxPoint.X - rect2.MinPoint.X);
            double r2y2 = Math.Abs(rect2.MaxPoint.Y - rect2.MinPoint.Y);

            if (rect1.MinPoint.X + r1x2 < rect2.MinPoint.X - 5 * Active.DistanceTolerance ||
              rect2.MinPoint.X + r2x2 < rect1.MinPoint.X - 5 * Active.DistanceTolerance ||
              rect1.MinPoint.Y + r1y2 < rect2.MinPoint.Y - 5 * Active.DistanceTolerance ||
              rect2.MinPoint.Y + r2y2 < rect1.MinPoint.Y - 5 * Active.DistanceTolerance)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// This function takes a list of tuples of OIDWrappers and curves as input and returns a new list of tuples containing the cracked curves at their intersections.
        /// </summary>
        public static List<Tuple<OIDWrapper, Curve>> CrackCurvesAtIntersections(List<Tuple<OIDWrapper, Curve>> curves, Progress meter)
        {
            // curveIntersectionPoints is keyed by index into curves, and polylines stays
            // index-aligned with curves.
            List<Tuple<OIDWrapper, Curve>> crackedCurves = new List<Tuple<OIDWrapper, Curve>>();
            Dictionary<int, Point3dCollection> curveIntersectionPoints = new Dictionary<int, Point3dCollection>();
            List<Polyline> polylines = new List<Polyline>();
            try
            {
                for (int i1 = 0; i1 < curves.Count; i1++)
                {
                    // A failed conversion still adds an empty Polyline so that index i1 keeps
                    // pointing at the same curve in both lists.
                    Polyline polyline = ConvertCurveToPolyline(curves[i1].Item2);
                    if (polyline == null)
                    {
                        polylines.Add(new Polyline());
                        Logger.Instance?.Info("CrackCurvesAtIntersections null polyline. Source curve: " + (curves[i1].Item2 == null ? "null" : "not null"));
                    }
                    else
                    {
                        polylines.Add(polyline);
                    }
                }

                // The intersection tolerance is the larger of DistanceTolerance and
                // SelfIntersectionTolerance.
                double tol = Active.DistanceTolerance < LayerConfiguration.SelfIntersectionTolerance ? LayerConfiguration.SelfIntersectionTolerance : Active.DistanceTolerance;
                for (int i1 = 0; i1 < curves.Count; i1++)
                {
                    // Progress is stepped once every 50 outer curves.
                    if(i1 % 50 == 0)
                    {
                        meter?.StepProgress(5);
                    }
                    Curve curve1 = curves[i1].Item2;
                    if (!curveIntersectionPoints.ContainsKey(i1))
                    {
                        curveIntersectionPoints.Add(i1, new Point3dCollection());
                    }
                    // Each unordered pair is visited once (i2 > i1), and one intersection test
                    // feeds the point lists of both curves.
                    for (int i2 = i1 + 1; i2 < curves.Count; i2++)
                    {
                        if(i2 % 50 == 0)
                        {
                            // Every 50 inner iterations, ExtensionMethods.DoEvents is called
                            // during the quadratic pair loop.
                            ExtensionMethods.DoEvents(1);
                        }
                        Curve curve2 = curves[i2].Item2;
                        if (!curveIntersectionPoints.ContainsKey(i2))
                        {
                            curveIntersectionPoints.Add(i2, new Point3dCollection());
                        }

                        Point3dCollection boundryIntersections = new Point3dCollection();
                        // The bounding-box intersection acts as a cheap filter; only pairs whose
                        // boxes meet go on to the exact polyline intersection.
                        curve1.BoundingBoxIntersectWith(curve2, Intersect.OnBothOperands, boundryIntersections, new System.IntPtr(0), new System.IntPtr(0));

                        if (boundryIntersections.Count > 0)
                        {
                            List<Point3d> commonPoints = PolylineExtension.GetIntersectionPoints(polylines[i1], polylines[i2], tol);
                            // When the larger tolerance finds nothing, the test is repeated once
                            // with SelfIntersectionTolerance. This retry needs both polylines to
                            // have at least two vertices.
                            if(commonPoints.Count == 0 && tol > LayerConfiguration.SelfIntersectionTolerance)
                            {
                                //One polyline must be a selft intersecting polyline
                                if(polylines[i1].NumberOfVertices >= 2 && polylines[i2].NumberOfVertices >= 2)
                                {
                                    commonPoints = PolylineExtension.GetIntersectionPoints(polylines[i1], polylines[i2], LayerConfiguration.SelfIntersectionTolerance);
                                }
                            }
                            // A point equal to one of a curve's own ends is not recorded for that
                            // curve, since splitting there would add no piece. Points already in
                            // the collection are skipped.
                            foreach (Point3d point in commonPoints)
                            {
                                if (!Point3dExtension.ArePointsEqual(curve1.StartPoint, point) && !Point3dExtension.ArePointsEqual(curve1.EndPoint, point) && !curveIntersectionPoints[i1].Contains(point))
                                {
                                    curveIntersectionPoints[i1].Add(point);
                                }

                                if (!Point3dExtension.ArePointsEqual(curve2.StartPoint, point) && !Point3dExtension.ArePointsEqual(curve2.EndPoint, point) && !curveIntersectionPoints[i2].Contains(point))
                                {
                                    curveIntersectionPoints[i2].Add(point);
                                }
                            }
                        }
                    }
                }

                // The final pass builds the output for each input index in turn.
                for (int key = 0; key < curves.Count; key++)
                {
                    if (key % 50 == 0)
                    {
                        meter?.StepProgress(5);
                    }
                    Polyline curve = polylines[key];
                    ObjectId id = curves[key].Item1.GetObjectId();
                    // Closedness is taken from the original curve, not from the converted
                    // polyline.
                    bool isClosed = IsClosed(curves[key].Item2);
                    List<Point3d> curveIntersections = curveIntersectionPoints[key].ToList();
                    List<Point3d> projectedPoints = new List<Point3d>();
                    foreach (Point3d point in curveIntersections)
                    {
                        // Intersection points are projected onto the polyline so that
                        // GetDistAtPoint and GetSplitCurves receive points lying on it.
                        projectedPoints.Add(curve.GetClosestPointTo(point, false));
                    }

                    // Points are sorted by distance along the curve. Example: intersections at
                    // distances 7 and 3 become 3, 7, giving pieces 0–3, 3–7 and 7–end.
                    List<Point3d> orderedPoints = projectedPoints.Count > 1 ? projectedPoints.OrderBy(p => curve.GetDistAtPoint(p)).ToList() : projectedPoints;
                    if (orderedPoints.Count == 0)
                    {
                        // An uncut curve is cloned whole. Polylines with fewer than two vertices,
                        // such as the empty placeholders, produce no output.
                        if (curve.NumberOfVertices >= 2)
                        {
                            // When the id's text is "(0)", a new Guid becomes the wrapper key;
                            // otherwise the incoming Guid is kept.
                            if (id.ToString() == "(0)")
                            {
                                // A clone is stored because the polyline itself is disposed in the
                                // finally block.
                                crackedCurves.Add(new Tuple<OIDWrapper, Curve>(new OIDWrapper(Guid.NewGuid().ToString(), id, id, isClosed, curves[key].Item1.LayerName, isInMemory: true), (curve.Clone() as Polyline)));
                            }
                            else
                            {
                                // The curve keeps the key it came with; the curves of a block
                                // share their definition's ids across its inserts.
                                crackedCurves.Add(new Tuple<OIDWrapper, Curve>(new OIDWrapper(curves[key].Item1.Guid, id, id, isClosed, curves[key].Item1.LayerName, isInMemory: true), (curve.Clone() as Polyline)));
                            }
                        }
                    }
                    else
                    {
                        // GetSplitCurves takes a Point3dCollection, so the ordered list is copied
                        // into one.
                        Point3dCollection points = new Point3dCollection();
                        foreach(Point3d point in orderedPoints)
                        {
                            points.Add(point);
                        }
                        foreach (object obj in curve.GetSplitCurves(points))
                        {
                            var newCurve = obj as Curve;
                            // Zero-length Line pieces produced at coincident split points are
                            // dropped.
                            if (newCurve is Line && Point3dExtension.ArePointsEqual((newCurve as Line).StartPoint, (newCurve as Line).EndPoint))
                            {
                                continue;
                            }

                            // A piece whose ObjectId prints as "(0)" gets a new Guid and
                            // isInMemory true. Other pieces are keyed by their ObjectId text with
                            // isInMemory false. Each piece also records the source curve's id.
                            if (newCurve.ObjectId.ToString() == "(0)")
                            {
                                crackedCurves.Add(new Tuple<OIDWrapper, Curve>(new OIDWrapper(Guid.NewGuid().ToString(), newCurve.ObjectId, id, isClosed, curves[key].Item1.LayerName, isInMemory: true), newCurve));
                            }
                            else
                            {
                                crackedCurves.Add(new Tuple<OIDWrapper, Curve>(new OIDWrapper(newCurve.ObjectId.ToString(), newCurve.ObjectId, id, isClosed, curves[key].Item1.LayerName, isInMemory: false), newCurve));
                            }
                        }
                    }
                }
            } finally
            {
                // The temporary polylines, placeholders included, are disposed even if an
                // exception escapes. The output holds only clones or split pieces.
                foreach (Polyline polyline in polylines)
                {
                    if (polyline != (DisposableWrapper)null)
                    {
                        polyline.Dispose();
                    }
                }
            }

            return crackedCurves;
        }

        public static double GetDistanceTo(this DBObjectCollection curves, Point3d point)
        {
            // Returns the smallest distance from the point to any curve, or Double.MaxValue for an
            // empty collection. Every item is cast to Curve by the foreach.
            double distance = Double.MaxValue;
            foreach(Curve curve in curves)
            {
                double tdist = point.DistanceTo(curve.GetClosestPointTo(point, false));
                if(tdist < distance)
                {
                    distance = tdist;
                }
            }

            return distance;
        }

        /// <summary>
        /// Width is estimated as twice the distance to the nearest boundary curve in Item3, taking
        /// the largest estimate found. A minWidth of zero or less always passes. Example: the best
        /// point lies 1.5 from the boundary, so the width is 3, and a minWidth of 2.5 returns true.
        /// </summary>
        public static bool IsWidthGreaterThanMinimumWidth(this Tuple<Polyline, List<Point2d>, DBObjectCollection, OIDWrapper> tuple, Point3d? centroid, double minWidth, bool doVoronoi = true)
        {
            if (minWidth > 0)
            {
                double polyWidth = 0.0;
                if (doVoronoi)
                {
                    // Each Voronoi vertex of polyline Item1 and points Item2 is a candidate centre
                    // for the widest inscribed circle.
                    List<Point3d> points = PolylineExtension.GetVoronoiVertices(tuple.Item1, tuple.Item2);
                    foreach (Point3d vertex in points)
                    {
                        double voronoiWidth = tuple.Item3.GetDistanceTo(vertex) * 2;
                        if (voronoiWidth > polyWidth)
                        {
                            polyWidth = voronoiWidth;
                        }
                    }
                }

                //If that fails, measure the width at the polyline centroid.
                if (polyWidth < double.Epsilon)
                {
                    // The centroid fallback is used when doVoronoi is false or no Voronoi vertex
                    // gave a positive distance.
                    Point3d polylineCentroid = PolylineExtension.GetCentroid(tuple.Item1, tuple.Item2);
                    polyWidth = tuple.Item3.GetDistanceTo(polylineCentroid) * 2;
                }

                //If a centroid is passed in, check it too
                if (centroid != null)
                {
                    // A caller-supplied centroid can only raise the estimate, never lower it.
                    double poiWidth = tuple.Item3.GetDistanceTo(centroid.Value) * 2;
                    if (poiWidth > polyWidth)
                    {
                        polyWidth = poiWidth;
                    }
                }

                // The test is strictly less-than, so a width exactly equal to minWidth passes.
                if (polyWidth < minWidth)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Greedily chains curves so that consecutive ends meet, reversing curves in place as it
        /// goes; the input curves are modified. Each step compares candidates only against the last
        /// curve in the chain.
        /// </summary>
        private static List<Curve> SortByEndPoints(DBObjectCollection curves)
        {
            if(curves.Count == 0)
            {
                return new List<Curve>();
            }

            if(curves.Count == 1)
            {
                return new List<Curve>() { curves[0] as Curve };
            }

            List<Curve> notProcessed = new List<Curve>();
            foreach (Curve curve in curves)
            {
                notProcessed.Add(curve);
            }
            // The first curve in the collection seeds the chain.
            List<Curve> processed = new List<Curve>() { notProcessed[0] };
            notProcessed.RemoveAt(0);
            List<Curve> deferred = new List<Curve>();
            // setBackwards is true at the start and after a jump across a gap. In those cases the
            // last chained curve's direction is not yet fixed, so that curve itself may be
            // reversed.
            bool setBackwards = true;
            while (notProcessed.Count > 0)
            {
                bool addLater = false;
                Curve compareTo = processed.Last();
                // Takes the first remaining curve, in list order, that touches the last chained
                // curve in any of the four end pairings.
                int pIndex = notProcessed.FindIndex(obj => Point3dExtension.ArePointsEqual(obj.StartPoint, compareTo.StartPoint) || 
                        Point3dExtension.ArePointsEqual(obj.EndPoint, compareTo.EndPoint) ||
                        Point3dExtension.ArePointsEqual(obj.StartPoint, compareTo.EndPoint) ||
                        Point3dExtension.ArePointsEqual(obj.EndPoint, compareTo.StartPoint));

                if (pIndex >= 0)
                {
                    Curve pCurve = notProcessed[pIndex];

                    //Shared start point
                    if (Point3dExtension.ArePointsEqual(compareTo.StartPoint, pCurve.StartPoint))
                    {
                        // With shared starts, the last curve is flipped if its direction is free;
                        // otherwise the candidate is flipped.
                        if(setBackwards || processed.Count == 1)
                        {
                            compareTo.ReverseCurve();
                        }
                        else
                        {
                            pCurve.ReverseCurve();
                        }
                    }
                    else if (Point3dExtension.ArePointsEqual(compareTo.StartPoint, pCurve.EndPoint))
                    {
                        // Example: the last curve runs A→B and the candidate runs C→A. If free,
                        // both are reversed to B→A and A→C so they join. If not free, the
                        // candidate is deferred to the end of the result.
                        if (setBackwards || processed.Count == 1)
                        {
                            pCurve.ReverseCurve();
                            compareTo.ReverseCurve();
                        }
                        else
                        {
                            //Must add later because we could be adding backwards at end
                            addLater = true;
                        }
                    }
                    else if (Point3dExtension.ArePointsEqual(compareTo.EndPoint, pCurve.EndPoint))
                    {
                        // With shared ends, flipping the candidate makes its start meet the last
                        // curve's end. A candidate already starting at that end needs no change.
                        pCurve.ReverseCurve();
                    }


                    if (!addLater)
                    {
                        processed.Add(pCurve);
                    }
                    else
                    {
                        deferred.Add(pCurve);
                    }
                    notProcessed.RemoveAt(pIndex);
                    // After a connected append, the last curve's direction counts as fixed.
                    setBackwards = false;
                }
                else
                {
                    // When nothing touches the chain, the remaining curve with either end nearest
                    // the chain's end is appended unreversed. setBackwards then lets the next step
                    // flip it.
                    setBackwards = true;
                    //Not connected to start or end points of front or back of list 
                    //Search closest points and append the closest curve to the list
                    Point3d processedEnd = processed.Last().EndPoint;
                    double minDist = Double.MaxValue;
                    int minIndex = -1;
                    for (int nextTest = 0; nextTest < notProcessed.Count; nextTest++)
                    {
                        double dist = notProcessed[nextTest].StartPoint.DistanceTo(processedEnd);
                        if (dist < minDist)
                        {
                            minDist = dist;
                            minIndex = nextTest;
                        }
                        dist = notProcessed[nextTest].EndPoint.DistanceTo(processedEnd);
                        if (dist < minDist)
                        {
                            minDist = dist;
                            minIndex = nextTest;
                        }
                    }
                    processed.Add(notProcessed[minIndex]);
                    notProcessed.RemoveAt(minIndex);
                }
            }
            // Deferred curves are appended after all others, whatever their position in the chain.
            processed.AddRange(deferred);
            return processed;
        }

        public static PointContainment GetPointContainment(Region region, Point3d point)
        {
            // Outside is the default when no Brep result changes it.
            PointContainment pointContainment = PointContainment.Outside;

            using (var brep = new Brep(region))
            {
                if (brep != (DisposableWrapper)null)
                {
                    using (BrepEntity brepEntity = brep.GetPointContainment(point, out pointContainment))
                    {
                        // A Face returned from the containment query is reported as Inside; any
                        // other result keeps the containment value the Brep gave.
                        if (brepEntity is Face)
                        {
                            pointContainment = PointContainment.Inside;
                        }
                    }
                }
            }

            return pointContainment;
        }

        /// <summary>
        /// Determines if the current point is within the polygon defined by the points array.
        /// </summary>
        /// <param name="point">The point to check if it is in the polygon.</param>
        /// <param name="polygon">An array of points that represents a polygon.</param>
        public static bool IsInPolygon(this Point2d point, IEnumerable<Point2d> polygon)
        {
            // Uses even-odd ray casting toward negative X. p1 starts at the last vertex, so the
            // closing edge from last to first is tested first.
            bool inside = false;
            Point2d p1 = polygon.Last();
            foreach (var p2 in polygon)
            {
                // Landing exactly on a vertex counts as inside.
                if (p2.X == point.X && p2.Y == point.Y)
                {
                    return true;
                }
                // A point on a horizontal edge counts as inside whichever way that edge runs.
                if (p2.Y == p1.Y && point.Y == p1.Y)
                {
                    if (p1.X <= point.X && point.X <= p2.X)
                    {
                        return true;
                    }
                    if (p2.X <= point.X && point.X <= p1.X)
                    {
                        return true;
                    }
                }
                // The half-open straddle test counts a shared vertex only once and guarantees p1.Y
                // differs from p2.Y, so the division is defined. Example: square
                // (0,0),(4,0),(4,4),(0,4) with point (2,2). Only the edge at x = 0 crosses at or
                // left of 2, so there is one toggle and the point is inside.
                if ((p2.Y < point.Y && p1.Y >= point.Y) || (p1.Y < point.Y && p2.Y >= point.Y))
                    if (p2.X + (point.Y - p2.Y) / (p1.Y - p2.Y) * (p1.X - p2.X) <= point.X)
                        inside = !inside;
                p1 = p2;
            }
            return inside;
        }

        /// <summary>
        /// Calculate bearing in degrees.  Good for geographical coordinates.
        /// </summary>
        public static double DegreeBearing(double lat1, double lon1, double lat2, double lon2)
        {
            // This is the rhumb-line bearing: dPhi is the difference of Mercator-stretched
            // latitudes, ln(tan(lat/2 + π/4)).
            var dLon = ToRad(lon2 - lon1);
            var dPhi = Math.Log(
                Math.Tan(ToRad(lat2) / 2 + Math.PI / 4) / Math.Tan(ToRad(lat1) / 2 + Math.PI / 4));
            // The longitude difference is wrapped so the shorter way around is used. Example: lon1
            // 170, lon2 −170 gives −340°, which becomes 20°.
            if (Math.Abs(dLon) > Math.PI) dLon = dLon > 0 ? -(2 * Math.PI - dLon) : (2 * Math.PI + dLon);
            // Atan2 returns −π..π, and ToBearing maps the result onto 0..360 degrees.
            return ToBearing(Math.Atan2(dLon, dPhi));
        }

        /// <summary>
        /// Convert to Radians.
        /// </summary>
        public static double ToRad(double degrees)
        {
            return degrees * (Math.PI / 180);
        }

        /// <summary>
        /// Convert Radians to Degrees
        /// </summary>
        public static double ToDegrees(double radians)
        {
            return radians * 180 / Math.PI;
        }

        /// <summary>
        /// Convert Radians to Bearing
        /// </summary>
        public static double ToBearing(double radians)
        {
            // convert radians to degrees (as bearing: 0...360)
            return (ToDegrees(radians) + 360) % 360;
        }
    }
}
