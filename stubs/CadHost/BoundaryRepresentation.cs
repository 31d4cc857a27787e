// Stand-in for the CAD host's .NET API: boundary representation of regions (point containment).
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.BoundaryRepresentation
{
    public enum PointContainment { Inside = 0, OnBoundary = 1, Outside = 2 }

    public class BrepEntity : DisposableWrapper { }

    public class Brep : DisposableWrapper
    {
        private readonly Entity entity;
        public Brep(Entity entity) { this.entity = entity; }

        /// <summary>Inside, on the boundary or outside of a region; the entity returned is the brep's own topology.</summary>
        public BrepEntity GetPointContainment(Point3d point, out PointContainment containment)
        {
            containment = entity is Region r ? r.Containment(point) : PointContainment.Outside;
            return new BrepEntity();
        }
    }
}
