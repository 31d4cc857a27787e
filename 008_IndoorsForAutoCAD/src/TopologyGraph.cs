/*
 * Builds an undirected graph of line segments keyed by entity identifiers and answers three
 * questions about it: which entities are left open, which sets of entities close into loops, and
 * which pairs of dead-end points are joined by a path. AddEdge takes one segment at a time and
 * merges coincident endpoints through the spatial index, so the first vertex at a position is
 * canonical and later vertices there are mapped to it through _Index. Adjacency sets can still
 * hold the merged vertex objects, so the queries resolve neighbours through _Index before looking
 * them up. GetUnClosedObjects removes vertices from the adjacency list itself, so later queries on
 * the same instance see the pruned graph.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.DatabaseServices;
using IndoorsForAutoCAD.Common;

namespace IndoorsForAutoCAD
{
    public class TopologyGraph
    {
        /// <summary>
        /// Neighbour sets per canonical vertex; entries may be vertex objects that were merged into
        /// another vertex.
        /// </summary>
        private Dictionary<Vertex, HashSet<Vertex>> _AdjacencyList;
        /// <summary>
        /// Midpoints of every accepted edge, scanned in full to spot a segment added twice.
        /// </summary>
        private List<MapPoint> _EdgeMidPoints;
        /// <summary>
        /// Maps every vertex ID seen, canonical or merged, to the canonical vertex at that
        /// position.
        /// </summary>
        private Dictionary<Guid, Vertex> _Index;
        /// <summary>
        /// Entities passed to AddEdge with isClosed set; each is later reported as a closed object
        /// on its own.
        /// </summary>
        private HashSet<OIDWrapper> _closedEntities;
        /// <summary>
        /// Entities that are in memory and report themselves closed; GetClosedObjects groups them
        /// by object ID.
        /// </summary>
        private HashSet<OIDWrapper> _closedPartEntities;
        /// <summary>
        /// Resolves an entity key, as stored in vertex OID lists, back to its wrapper; the first
        /// wrapper added under a key is kept.
        /// </summary>
        private Dictionary<string, OIDWrapper> _OIDIndex;
        private SpatialIndex _SpatialIndex;
        /// <summary>
        /// Start and end points of each edge by entity key, used by FindLoops to measure the turn
        /// between two edges.
        /// </summary>
        private Dictionary<string, Tuple<Point3d, Point3d>> _OIDGeometry;

        public TopologyGraph()
        {
            _AdjacencyList = new Dictionary<Vertex, HashSet<Vertex>>();
            _EdgeMidPoints = new List<MapPoint>();
            _Index = new Dictionary<Guid, Vertex>();
            _closedEntities = new HashSet<OIDWrapper>();
            _OIDIndex = new Dictionary<string, OIDWrapper>();
            _closedPartEntities = new HashSet<OIDWrapper>();
            _SpatialIndex = new SpatialIndex();
            _OIDGeometry = new Dictionary<string, Tuple<Point3d, Point3d>>();
        }

        ~TopologyGraph()
        {
            
        }

        /// <summary>
        /// Adds one segment. The closed sets are updated before the duplicate check, so a skipped
        /// duplicate still counts as closed. Each endpoint either joins the canonical vertex
        /// already at its position, which takes over its OIDs and gains a link to the other
        /// endpoint, or becomes a new canonical vertex.
        /// </summary>
        public void AddEdge(Vertex fromVertex, Vertex toVertex, MapPoint midPoint, OIDWrapper oid, bool isClosed)
        {
            if (isClosed)
            {
                _closedEntities.Add(oid);
            }

            if (oid.IsInMemory && oid.IsClosed)
            {
                _closedPartEntities.Add(oid);
            }

            Vertex fromExistingVertex = null;
            Vertex toExistingVertex = null;

            var fromExists = _SpatialIndex.HasVertex(fromVertex, out fromExistingVertex);
            var toExists = _SpatialIndex.HasVertex(toVertex, out toExistingVertex);

            // Both ends already present plus an equal midpoint means the same segment again, so
            // nothing else is recorded.
            if (fromExists && toExists && _EdgeMidPoints.Any(edge => midPoint.Equals(edge)))
            {
                return;
            }

            // Dictionary.Add throws if an entity key already has geometry, so each key must reach
            // this point once.
            _OIDGeometry.Add(oid.Guid, new Tuple<Point3d, Point3d>(fromVertex.Point, toVertex.Point));
            _EdgeMidPoints.Add(midPoint);

            if (!_OIDIndex.ContainsKey(oid.Guid)) 
            {
                _OIDIndex.Add(oid.Guid, oid);   
            }

            if (fromExists)
            {
                fromExistingVertex.OIDs.AddRange(fromVertex.OIDs);
                _AdjacencyList[fromExistingVertex].Add(toVertex);
                // Mapping the incoming ID to the existing vertex lets lookups by either ID reach
                // the same adjacency set.
                _Index[fromVertex.ID] = fromExistingVertex;
            }

            if (toExists)
            {
                toExistingVertex.OIDs.AddRange(toVertex.OIDs);
                _AdjacencyList[toExistingVertex].Add(fromVertex);
                _Index[toVertex.ID] = toExistingVertex;
            }

            if (!fromExists)
            {
                _AdjacencyList[fromVertex] = new HashSet<Vertex> { toVertex };
                _Index[fromVertex.ID] = fromVertex;

                _SpatialIndex.AddVertex(fromVertex);
            }

            if (!toExists)
            {
                _AdjacencyList[toVertex] = new HashSet<Vertex> { fromVertex };
                _Index[toVertex.ID] = toVertex;

                _SpatialIndex.AddVertex(toVertex);
            }
        }

        /// <summary>
        /// Collects points where entities end without a second connection. Each pass takes every
        /// vertex with fewer than two neighbours, records its point under each of its OIDs, removes
        /// it and strips it from the remaining sets. With returnOnlyDanglingNodes true only one
        /// pass runs; otherwise passes repeat until one removes nothing. Example: chain A-B-C with
        /// C on a square; pass one removes A, pass two B, pass three none, so A and B are reported,
        /// against A alone when the flag is true.
        /// </summary>
        public Dictionary<OIDWrapper, List<Point3d>> GetUnClosedObjects(bool returnOnlyDanglingNodes = true)
        {
            using var timer = new QuickTimer("GetUnClosedObjects");

            Dictionary<string, List<Point3d>> checkWhichOIDsAreUnClosed = new Dictionary<string, List<Point3d>>();

            bool removedNodes = true;
            while (removedNodes)
            {
                HashSet<Vertex> itemsToRemove = new HashSet<Vertex>(); 
                foreach (var item in _AdjacencyList)
                {
                    if (item.Value.Count < 2)
                    {
                        foreach (var oid in item.Key.OIDs)
                        {
                            if (checkWhichOIDsAreUnClosed.ContainsKey(oid)) 
                            {
                                checkWhichOIDsAreUnClosed[oid].Add(item.Key.Point);
                            }    
                            else
                            {
                                checkWhichOIDsAreUnClosed.Add(oid, new List<Point3d>{item.Key.Point});
                            }    
                        }

                        itemsToRemove.Add(item.Key);
                    }
                }

                foreach (var key in itemsToRemove)
                {
                    _AdjacencyList.Remove(key);
                }

                foreach (var item in _AdjacencyList)
                {
                    // A neighbour is dropped if either it or its canonical vertex was removed,
                    // since sets may hold merged objects.
                    item.Value.RemoveWhere(ver => itemsToRemove.Any(obj => obj.Equals(ver) || obj.Equals(_Index[ver.ID])));                
                }

                if (returnOnlyDanglingNodes)
                {
                    break;
                }

                removedNodes = itemsToRemove.Count > 0;
            }

            // Entities whose wrapper is flagged closed are left out even when they had dead ends.
            Dictionary<OIDWrapper, List<Point3d>> trueUnclosedObjects = new Dictionary<OIDWrapper, List<Point3d>>(); 
            foreach (var item in checkWhichOIDsAreUnClosed)
            {
                var oid = _OIDIndex[item.Key];
                if (!oid.IsClosed)
                {
                    trueUnclosedObjects.Add(oid, item.Value);
                }
            }

            return trueUnclosedObjects;
        }
        
        /// <summary>
        /// Groups entity wrappers into loops. From each vertex with at least two neighbours, each
        /// OID not yet handled starts two FindLoops searches, one per turning direction; an OID is
        /// handled after its first start vertex. Loop key sets are mapped back to wrappers, then
        /// each closed entity and each group of closed parts sharing an object ID is appended,
        /// skipping any whose set equals an entry already present.
        /// </summary>
        public List<List<OIDWrapper>> GetClosedObjects()
        {
            using var timer = new QuickTimer("GetClosedObjects");
            
            List<HashSet<string>> result = new List<HashSet<string>>();
            HashSet<string> processed = new HashSet<string>();
            foreach (var item in _AdjacencyList)
            {
                if (item.Value.Count >= 2)
                {
                    foreach (var oid in item.Key.OIDs)
                    {
                        if (!processed.Contains(oid))
                        {
                            FindLoops(oid, item, oid, result, new HashSet<Vertex>(), new HashSet<string>(), true);
                            FindLoops(oid, item, oid, result, new HashSet<Vertex>(), new HashSet<string>(), false);

                            processed.Add(oid);
                        }
                    }
                }
            }

            List<List<OIDWrapper>> outList = new List<List<OIDWrapper>>();
            // Set copies of the entries so duplicates are found regardless of order.
            List<HashSet<OIDWrapper>> outListHash = new List<HashSet<OIDWrapper>>();
            foreach (var item in result)
            {
                var newItem = new List<OIDWrapper>();
                var newItemHash = new HashSet<OIDWrapper>();

                foreach (var subItem in item)
                {
                    newItem.Add(_OIDIndex[subItem]);
                    newItemHash.Add(_OIDIndex[subItem]);
                }

                outList.Add(newItem);
                outListHash.Add(newItemHash);
            }

            foreach (var entity in _closedEntities)
            {
                var newItemHash = new HashSet<OIDWrapper> { entity };
                if (!outListHash.Any(obj => obj.SetEquals(newItemHash)))
                {
                    outList.Add(new List<OIDWrapper> { entity });
                    outListHash.Add(newItemHash);
                }
            }

            foreach (var item in _closedPartEntities.GroupBy(oid => oid.GetObjectId()).Select(oid => oid.ToList()).ToList())
            {
                if (!outListHash.Any(obj => obj.SetEquals(item)))
                {
                    outList.Add(new List<OIDWrapper>(item));
                    outListHash.Add(new HashSet<OIDWrapper>(item));
                }
            }

            return outList;
        }

        /// <summary>
        /// Depth-first walk along edges, trying to come back to an edge of rootOid. Each branch
        /// gets its own copy of loopNodes, so a stored loop is not changed later. nodesTraversed is
        /// shared by all branches of one search, so a vertex reached by one branch is closed to the
        /// others and candidate order decides which loops are found. Stops once more than 50
        /// vertices are traversed.
        /// </summary>
        private bool FindLoops(string rootOid, KeyValuePair<Vertex, HashSet<Vertex>> item, string oid, List<HashSet<string>> closedObjects, HashSet<Vertex> nodesTraversed, HashSet<string> loopNodes, bool clockwise)
        {
            if (nodesTraversed.Count > 50)
            {
                return false;
            }

            loopNodes.Add(oid);

            // Steps to the far end of the current edge; the other OIDs at that vertex are the
            // edges that can follow.
            var nextNode = GetConnectingNode(item.Key, oid, nodesTraversed, out var nextItem, out List<string> nextOids);

            if (nextNode)
            {
                // Reaching a vertex carrying the root edge closes the loop; a set equal to a
                // stored loop is not added again.
                if (nextOids.Contains(rootOid))
                {
                    if (!closedObjects.Any(obj => obj.SetEquals(loopNodes)))
                    {
                        closedObjects.Add(loopNodes);
                        loopNodes = new HashSet<string> ();
                        return true;
                    }

                    return false;
                }
                
                nodesTraversed.Add(nextItem.Value.Key);

                List<Tuple<string, double>> anglesSorted = new List<Tuple<string, double>>();
                if (nextOids.Count == 0)
                {
                    return false;
                }

                //pick the closest angle
                if (nextOids.Count > 1)
                {
                    // Each candidate gets a turn angle at the shared point c, from a, the far end
                    // of the current edge, to b, the far end of the candidate.
                    Tuple<Point3d,Point3d> cur = _OIDGeometry[oid];
                    var curLine = new Line(cur.Item1, cur.Item2);
                    foreach (var nextOid in nextOids)
                    {
                        var nextGeometry = _OIDGeometry[nextOid];
                        var nextLine = new Line(nextGeometry.Item1, nextGeometry.Item2);
                        Point3d a, b, c;

                        // These checks find which ends the edges share; the last branch, taken
                        // when none match, treats the current start and candidate end as shared.
                        if (curLine.EndPoint.Convert2d().ArePointsEqual(nextLine.StartPoint.Convert2d()))
                        {
                            a = curLine.StartPoint;
                            c = curLine.EndPoint;
                            b = nextLine.EndPoint;
                        }
                        else if (curLine.StartPoint.Convert2d().ArePointsEqual(nextLine.StartPoint.Convert2d()))
                        {
                            a = curLine.EndPoint;
                            c = curLine.StartPoint;
                            b = nextLine.EndPoint;
                        }
                        else if (curLine.EndPoint.Convert2d().ArePointsEqual(nextLine.EndPoint.Convert2d()))
                        {
                            a = curLine.StartPoint;
                            c = curLine.EndPoint;
                            b = nextLine.StartPoint;
                        }
                        else
                        {
                            a = curLine.EndPoint;
                            c = curLine.StartPoint;
                            b = nextLine.StartPoint;
                        }

                        // Swapping mirrors the angle: with a=(0,0), c=(1,0), b=(1,1) the result
                        // becomes 270 instead of 90.
                        if (!clockwise)
                        {
                            Point3d temp = a;
                            a = b;
                            b = temp;
                        }

                        // The signed angle between ba and bc comes from atan2 of cross and dot
                        // products. With a=(0,0), c=(1,0): b=(2,0) gives 0, b=(1,1) gives 90,
                        // b=(1,-1) gives -90, lifted below to 270.
                        var ba = new Point2d(a.X - c.X, a.Y - c.Y);
                        var bc = new Point2d(c.X - b.X, c.Y - b.Y);

                        var dotP = ba.X * bc.X + ba.Y * bc.Y;
                        var angleRad = Math.Atan2(ba.X * bc.Y - ba.Y * bc.X, dotP);

                        if (angleRad < 0)
                        {
                            angleRad += 2 * Math.PI;
                        }

                        double angleDeg = angleRad * (180.0 / Math.PI);
                        anglesSorted.Add(new Tuple<string, double>(nextOid, angleDeg));
                    }
                }
                else
                {
                    // A single candidate is followed directly, so no angle is computed.
                    anglesSorted.Add(new Tuple<string, double>(nextOids[0], 0));
                }

                //sort from both sides
                if (clockwise)
                {
                    // Ascending order tries 0, then 90, then 270 from the example above; when
                    // every angle is 180 or more the order is reversed.
                    if (anglesSorted.Count > 1)
                    {
                        //if all lines are aligned, end downwards
                        if (anglesSorted.All(ang => ang.Item2 >= 180))
                        {
                            anglesSorted.Sort((x, y) => y.Item2.CompareTo(x.Item2));
                        }
                        else
                        {
                            anglesSorted.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                        }
                    }
                    else
                    {
                        anglesSorted.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                    }
                }
                else 
                {
                    // The other direction uses the opposite orders: descending, or ascending when
                    // every angle is 180 or more.
                    if (anglesSorted.Count > 1)
                    {
                        //if all lines are aligned, end upwards
                        if (anglesSorted.All(ang => ang.Item2 >= 180))
                        {
                            anglesSorted.Sort((x, y) => x.Item2.CompareTo(y.Item2));
                        }
                        else
                        {
                            anglesSorted.Sort((x, y) => y.Item2.CompareTo(x.Item2));
                        }
                    }
                    else
                    {
                        anglesSorted.Sort((x, y) => y.Item2.CompareTo(x.Item2));
                    }
                }

                // Results are collected in closedObjects; the return value of the recursive calls
                // is not used.
                for (int i = 0; i < anglesSorted.Count; i++)
                {
                    HashSet<string> newLoopNode = new HashSet<string>(loopNodes);
                    newLoopNode.Add(anglesSorted[i].Item1);
                    FindLoops(rootOid, nextItem.Value, anglesSorted[i].Item1, closedObjects, nodesTraversed, newLoopNode, clockwise);
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the vertex at the other end of currentOid's edge. It scans the canonical vertex's
        /// neighbours, skipping the node itself and traversed ones, and accepts one whose OID list
        /// holds currentOid. A merged neighbour is first resolved through _Index and checked again.
        /// nextOids lists the other OIDs at the canonical vertex reached. Returns false with both
        /// outputs null when none qualifies.
        /// </summary>
        private bool GetConnectingNode(Vertex currentNode, string currentOid, HashSet<Vertex> nodesTraversed, out KeyValuePair<Vertex, HashSet<Vertex>>? nextItem, out List<string> nextOids)
        {
            nextItem = null;
            nextOids = null;

            var vertItems = _AdjacencyList[_Index[currentNode.ID]];

            foreach (var neighbor in vertItems)
            {
                if (neighbor.Equals(currentNode))
                {
                    continue;
                }

                if (!nodesTraversed.Contains(neighbor))
                {
                    if (neighbor.OIDs.Contains(currentOid))
                    {
                        if (_AdjacencyList.ContainsKey(neighbor))
                        {
                            nextItem = new KeyValuePair<Vertex, HashSet<Vertex>>(neighbor, _AdjacencyList[neighbor]);
                            nextOids = _Index[neighbor.ID].OIDs.Where(oid => !oid.Equals(currentOid)).ToList();
                            return true;
                        }
                        else
                        {
                            var newVert = _Index[neighbor.ID];

                            if (newVert.Equals(currentNode))
                            {
                                continue;
                            }

                            if (!nodesTraversed.Contains(newVert))
                            {
                                if (newVert.OIDs.Contains(currentOid))
                                {
                                    nextItem = new KeyValuePair<Vertex, HashSet<Vertex>>(newVert, _AdjacencyList[newVert]);
                                    nextOids = newVert.OIDs.Where(oid => !oid.Equals(currentOid)).ToList();
                                    return true;
                                }
                            }
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Pairs each single-neighbour vertex with another single-neighbour vertex reachable from
        /// it, using a fresh visited set per start. A start with no partner yields no pair and is
        /// logged if the search visited more than 3000 vertices. Example: lone segment A-B gives
        /// (A,B) from A; chain A-B-C gives (A,C), passing through B.
        /// </summary>
        public List<Tuple<Point3d, Point3d>> GetOrphanNodePairs()
        {
            using var timer = new QuickTimer("GetOrphanNodePairs");

            var outPoints = new List<Tuple<Point3d, Point3d>>();
            foreach (var item in _AdjacencyList)
            {
                if (item.Value.Count == 1)
                {
                    HashSet<Vertex> nodesProcessed = new HashSet<Vertex>();
                    if (FindNextOrphanVertex(item.Key, nodesProcessed, out Point3d outPoint))
                    {
                        outPoints.Add(new Tuple<Point3d, Point3d>(item.Key.Point, outPoint));
                    }
                    else if (nodesProcessed.Count > 3000)
                    {
                        Logger.Instance?.Info($"Vertex: {item.Key.ID} Point:{item.Key.Point} nodesProcessed:{nodesProcessed.Count}");
                    }    
                }
            }

            return outPoints;
        }

        /// <summary>
        /// Depth-first search: marks the vertex processed, then for each unprocessed neighbour
        /// stops at the first whose canonical vertex has exactly one neighbour, returning that
        /// neighbour's point, or else recurses through it. outPoint stays at the origin when
        /// nothing is found.
        /// </summary>
        private bool FindNextOrphanVertex(Vertex vertex, HashSet<Vertex> nodesProcessed, out Point3d outPoint)
        {
            outPoint = Point3d.Origin;

            nodesProcessed.Add(vertex);
            var key = _Index[vertex.ID];
            foreach (var closeVert in _AdjacencyList[key])
            {
                if (!nodesProcessed.Contains(closeVert))
                {
                    var realVert = _Index[closeVert.ID];
                    if (_AdjacencyList[realVert].Count == 1)
                    {
                        outPoint = closeVert.Point;
                        return true;
                    }    

                    if (FindNextOrphanVertex(closeVert, nodesProcessed, out outPoint))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
