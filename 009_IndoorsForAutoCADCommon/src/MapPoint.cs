/*
 * Point value whose equality depends on shared tolerances in Active. While DistanceTolerance is
 * zero or less, each of X, Y and Z must lie within XYTolerance. Otherwise the planar XY distance
 * must lie within DistanceTolerance, and Z is ignored.
 */
using Autodesk.AutoCAD.Geometry;
using System;

namespace IndoorsForAutoCAD.Common
{
    public struct MapPoint : IEquatable<MapPoint>
    {
        public double X;
        public double Y;
        public double Z;
        
        public MapPoint(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }   

        public bool Equals(MapPoint other)
        {
            if (Active.DistanceTolerance <= 0.0)
            {
                return Math.Abs(X - other.X) <= Active.XYTolerance &&
                       Math.Abs(Y - other.Y) <= Active.XYTolerance &&
                       Math.Abs(Z - other.Z) <= Active.XYTolerance;
            }
            else
            {
                // With DistanceTolerance 0.01, (0,0,0) and (0.003,0.004,9) are equal: their XY
                // distance of 0.005 is within tolerance, and Z is not compared.
                var dx = X - other.X;
                var dy = Y - other.Y;
                var dist = Math.Sqrt(dx * dx + dy * dy);
                return dist <= Active.DistanceTolerance;
            }
        }

        public override string ToString()
        {
            return X.ToString() + "," + Y.ToString() + "," + Z.ToString();
        }
    }
}
