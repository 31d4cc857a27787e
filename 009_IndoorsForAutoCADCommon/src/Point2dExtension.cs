/*
 * Extension methods for 2D points and point lists. They compare points within tolerances read from
 * Active, drop vertices that start near-zero-length segments, report the first vertex lying on an
 * earlier non-adjacent segment, and order 3D points by their planar distance to a point.
 * IsRetracing runs RemoveZeroLengthSegments first, so repeated vertices do not count as touching
 * their own segment.
 */
using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IndoorsForAutoCAD.Common
{
    public static class Point2dExtension
    {
        public static bool ArePointsEqual(this Point2d point1, Point2d point2)
        {
            // A non-positive Active.DistanceTolerance switches to a per-axis box test: with
            // XYTolerance 0.01, a difference of 0.009 in both X and Y still matches, though the
            // true distance is about 0.0127.
            if (Active.DistanceTolerance <= 0)
            {
                return Math.Abs(point1.X - point2.X) < Active.XYTolerance
                    && Math.Abs(point1.Y - point2.Y) < Active.XYTolerance;
            }
            return point1.GetDistanceTo(point2) <= Active.DistanceTolerance;
        }

        public static List<Point2d> RemoveZeroLengthSegments(this List<Point2d> vertices)
        {
            List<Point2d> filteredVertices = new List<Point2d>();
            // Lists of two or fewer points come back as the same instance, not a copy.
            if (vertices.Count <= 2)
            {
                return vertices;
            }
            // A vertex is kept only if the segment to its successor is longer than
            // Active.XYTolerance, so A, A, B becomes A, B; the last vertex has no successor and is
            // always appended.
            for (int i = 0; i < vertices.Count - 1; i++)
            {
                LineSegment2d lineSegment = new LineSegment2d(vertices[i], vertices[i + 1]);
                if (lineSegment.Length > Active.XYTolerance)
                {
                    filteredVertices.Add(vertices[i]);
                }
            }
            filteredVertices.Add(vertices.Last());
            return filteredVertices;
        }

        public static bool IsRetracing(this List<Point2d> vertices, out List<Point3d> intersectionPoints)
        {
            intersectionPoints = new List<Point3d>();
            vertices = RemoveZeroLengthSegments(vertices);
            for (int i = 0; i < vertices.Count - 1; i++)
            {
                LineSegment2d lineSegment = new LineSegment2d(vertices[i], vertices[i + 1]);
                // Starting at i + 2 skips the segment's own end vertex, which always lies on it.
                for (int j = i + 2; j < vertices.Count; j++)
                {
                    Point2d testPoint = vertices[j];
                    if (lineSegment.IsOn(testPoint))
                    {
                        // A closed ring whose last vertex repeats the first would otherwise report
                        // its first segment touching its own start, so only that pairing is
                        // skipped.
                        if (i == 0 && j == vertices.Count - 1 && lineSegment.StartPoint.ArePointsEqual(testPoint))
                        {
                            continue;
                        }
                        intersectionPoints.Add(new Point3d(testPoint.X, testPoint.Y, 0));
                        return true;
                    }
                }
            }
            return false;
        }

        public static List<Point3d> SortByDistanceToPoint(
            this Point2d point,
            List<Point3d> pointsToSort)
        {
            List<Tuple<double, Point3d>> sortedDistances = new List<Tuple<double, Point3d>>();
            for (int i = 0; i < pointsToSort.Count; ++i)
            {
                // Z is ignored, so points that differ only in height tie, and the stable OrderBy
                // keeps them in input order.
                var distance = point.GetDistanceTo(pointsToSort[i].Convert2d());
                sortedDistances.Add(new Tuple<double, Point3d>(distance, pointsToSort[i]));
            }
            sortedDistances = sortedDistances.OrderBy(dist => dist.Item1).ToList();
            return sortedDistances.Select(dist => dist.Item2).ToList();
        }
    }
}
