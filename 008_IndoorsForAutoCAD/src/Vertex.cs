/*
 * A point stored both as AutoCAD coordinates and as a MapPoint copy, with a list of OIDs that
 * starts with the given one and a random Guid. Two vertices are equal when their Guids match or
 * their MapPoints are equal. Ordering goes by X, then Y, then Z unless the MapPoints are equal.
 */
using IndoorsForAutoCAD.Common;
using System;
using System.Collections.Generic;

namespace IndoorsForAutoCAD
{
  public class Vertex : IComparable, IEquatable<Vertex>
  {
    internal List<string> OIDs { get; }
    
    internal Autodesk.AutoCAD.Geometry.Point3d Point
    {
      get { return _point; }
    }
    public Guid ID { get; private set; }

    private MapPoint MapPoint;
    private Autodesk.AutoCAD.Geometry.Point3d _point;

    public Vertex(string oid, Autodesk.AutoCAD.Geometry.Point3d point) 
    {
      OIDs = new List<string> { oid };
      _point = point;
      MapPoint = new MapPoint() { X = point.X, Y = point.Y, Z = point.Z };
      ID = Guid.NewGuid();
    }

    public int CompareTo(object obj)
    {
      // Any other object, null included, makes this vertex sort first.
      if (!(obj is Vertex otherVertex))
      {
        return -1;
      }

      if (ID.Equals(otherVertex.ID))
      {
        return 0;
      }

      // Example: (1,5,0) against (1,2,0) ties on X, then 5 against 2 on Y gives 1.
      if (!MapPoint.Equals(otherVertex.MapPoint))
      {
        int result = _point.X.CompareTo(otherVertex._point.X);
        if (result == 0) result = _point.Y.CompareTo(otherVertex._point.Y);
        if (result == 0) result = _point.Z.CompareTo(otherVertex._point.Z);
        return result;
      }

      return 0;
    }

    public override bool Equals(object obj)
    {
      if (!(obj is Vertex vertex))
      {
        return false;
      }

      return Equals(vertex);
    }

    public bool Equals(Vertex other)
    {
      if (ID.Equals(other.ID))
      {
        return true;
      }

      return MapPoint.Equals(other.MapPoint);
    }

    public override int GetHashCode()
    {
      // Hashing uses only MapPoint, so vertices at the same MapPoint land in the same hash bucket.
      return this.MapPoint.GetHashCode();
    }
  }
}
