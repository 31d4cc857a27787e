using Autodesk.AutoCAD.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace IndoorsForAutoCAD.Common
{
    /// <summary>
    /// Duplicate removal and tolerant lookup for 2D point sets.
    /// </summary>
    public static class Point2dCollectionExtension
    {
        /// <summary>
        /// Provides a mechanism to remove duplicates from a Point2dCollection.
        /// </summary>
        /// <param name="source">The Point2dCollection to remove duplicates from.</param>
        /// <returns>An IEnumerable collection of points with the duplicates removed.</returns>
        /// <exception cref="System.ArgumentNullException">source is null.</exception>
        public static IEnumerable<Point2d> RemoveDuplicates(this Point2dCollection source)
        {
            if (source == null) throw new ArgumentNullException("source");

            // Distinct here uses Point2d's default equality, not the tolerant comparer the
            // IEnumerable overload uses.
            return source.Cast<Point2d>().Distinct();
        }

        /// <summary>
        /// Provides a mechanism to remove duplicates from an IEnumerable Point2d collection.
        /// </summary>
        /// <param name="source">The IEnumerable collection of points to remove duplicates from.</param>
        /// <returns>An IEnumerable collection of points with the duplicates removed.</returns>
        /// <exception cref="System.ArgumentNullException">source is null.</exception>
        public static IEnumerable<Point2d> RemoveDuplicates(this IEnumerable<Point2d> source)
        {
            if (source == null) throw new ArgumentNullException("source");

            // Keeps the first occurrence of each point; Distinct buckets points by hash first, so
            // GetHashCode must agree with the tolerant Equals.
            return source.Distinct(new Point2dComparer());
        }

        /// <summary>
        /// Provides a mechanism to determine if a Point2d is in a collection of Point2d.
        /// </summary>
        /// <param name="source">The Point2dCollection to search within.</param>
        /// <param name="pt">The Point to search for.</param>
        /// <returns>True if pt is found, false if it is not found.</returns>
        /// <exception cref="System.ArgumentNullException">source is null.</exception>
        public static bool Contains(this Point2dCollection source, Point2d pt)
        {
            // Uses the global AutoCAD tolerance; the overload below takes an explicit one.
            return source.Contains(pt, Tolerance.Global);
        }

        /// <summary>
        /// Provides a mechanism to determine if a Point2d is in a collection of Point2d.
        /// </summary>
        /// <param name="source">The Point2dCollection to search within.</param>
        /// <param name="pt">The Point to search for.</param>
        /// <param name="tol">The tolerance within which to do the search.</param>
        /// <returns>True if pt is found, false if it is not found.</returns>
        /// <exception cref="System.ArgumentNullException">source is null.</exception>
        public static bool Contains(this Point2dCollection source, Point2d pt, Tolerance tol)
        {
            if (source == null) throw new ArgumentNullException("source");

            for (int i = 0; i < source.Count; i++)
            {
                if (pt.IsEqualTo(source[i], tol))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Custom comparer for the Point2d class 
        /// </summary>
        private class Point2dComparer : IEqualityComparer<Point2d>
        {
            double prec;
            public Point2dComparer()
            {
                // The grid cell is 10 times the point-equality tolerance, so points that compare
                // equal usually round to the same cell. Two equal points that straddle a cell edge
                // can still hash differently and both survive.
                prec = new Tolerance(Active.XYTolerance, Active.XYTolerance).EqualPoint * 10;
            }

            public bool Equals(Point2d a, Point2d b)
            {
                return a.ArePointsEqual(b);
            }

            // If Equals() returns true for a pair of objects 
            // then GetHashCode() must return the same value for these objects.
            public int GetHashCode(Point2d pt)
            {
                return new Point2d(Round(pt.X), Round(pt.Y)).GetHashCode();
            }

            private double Round(double num)
            {
                if(prec != 0)
                {
                    // Rounds to the nearest multiple of prec. With prec 0.1, the value 1.26
                    // becomes 1.3.
                    return Math.Floor(num / prec + 0.5) * prec;
                }

                // A zero precision would divide by zero, so the value is hashed unrounded.
                return num;
            }
        }
    }
}
