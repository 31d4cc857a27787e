/*
 * Extension methods for 3D points: projecting onto the XY plane, testing betweenness by comparing
 * unit directions, inclusive box containment, and tolerant equality that mirrors the 2D version
 * with Z also checked.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;

namespace IndoorsForAutoCAD.Common
{
    public static class Point3dExtension
    {
        public static Point2d Convert2d(this Point3d pt)
        {
            return new Point2d(pt.X, pt.Y);
        }

        public static Point3d Flatten(this Point3d pt)
        {
            return new Point3d(pt.X, pt.Y, 0);
        }

        public static bool IsBetween(
            this Point3d pt,
            Point3d p1,
            Point3d p2)
        {
            // pt is between p1 and p2 when the direction p1→pt equals pt→p2; with p1=(0,0,0),
            // p2=(3,0,0), pt=(1,0,0) gives (1,0,0) twice, while pt=(4,0,0) gives (1,0,0) and
            // (-1,0,0).
            Vector3d v1 = p1.GetVectorTo(pt);
            v1 = v1.GetNormal();
            Vector3d v2 = pt.GetVectorTo(p2);
            v2 = v2.GetNormal();

            return v1.Equals(v2);
        }

        public static bool IsBetween(
            this Point3d pt,
            Point3d p1,
            Point3d p2,
            Tolerance tol)
        {
            Vector3d v1 = p1.GetVectorTo(pt);
            // Same test, but normalising uses the given tolerance.
            v1 = v1.GetNormal(tol);
            Vector3d v2 = pt.GetVectorTo(p2);
            v2 = v2.GetNormal(tol);

            return v1.Equals(v2);
        }

        public static bool IsInside(this Point3d pt, Extents3d extents)
        {
            // Bounds are inclusive on every axis, so a point on a face or corner counts as inside.
            return pt.X >= extents.MinPoint.X
                && pt.Y >= extents.MinPoint.Y
                && pt.Z >= extents.MinPoint.Z
                && pt.X <= extents.MaxPoint.X
                && pt.Y <= extents.MaxPoint.Y
                && pt.Z <= extents.MaxPoint.Z;
        }

        public static bool ArePointsEqual(this Point3d point1, Point3d point2)
        {
            if (Active.DistanceTolerance <= 0)
            {
                return  Math.Abs(point1.X - point2.X) < Active.XYTolerance
                    && Math.Abs(point1.Y - point2.Y) < Active.XYTolerance
                    && Math.Abs(point1.Z - point2.Z) < Active.XYTolerance;
            }
            // Here DistanceTo is the full 3D distance, so Z differences count too.
            return point1.DistanceTo(point2) <= Active.DistanceTolerance;
        }
    }
}
