/*
 * Holds one validation finding: the entity text, check name, layer, markup points and an optional
 * hatch outline, plus a Guid created per instance. The getters return copies, a new list and a
 * cloned polyline, so callers own and must dispose what they receive. The stored polyline is owned
 * by this object and released by Dispose.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;

namespace IndoorsForAutoCAD.Common
{
    public class ErrorEntity : IDisposable
    {
        public string Entity { get; set; }
        public string CheckName { get; set; }
        public string LayerName { get; set; }
        private List<Point3d> MarkupPoints;

        private Polyline HatchPolyline;
        private Guid _Id;

        /// <summary>
        /// Stores the caller's list itself, not a copy. Passing null makes GetMarkupPoints throw.
        /// </summary>
        public void SetMarkupPoints(List<Point3d> value)
        {
            MarkupPoints = value;
        }


        public List<Point3d> GetMarkupPoints()
        {
            return new List<Point3d>(MarkupPoints);
        }

        public void SetHatchPolyline(Polyline value)
        {
            HatchPolyline = value;
        }

        public Polyline GetHatchPolyline()
        {
            if (HatchPolyline == null)
                return null;
            else
                return HatchPolyline.Clone() as Polyline;            
        }

        public Guid GetId()
        {
            return _Id;
        }

        public void Dispose()
        {
            if (HatchPolyline != null)
                if (!HatchPolyline.IsDisposed)
                    HatchPolyline.Dispose();
        }

        public ErrorEntity()
        {
            MarkupPoints = new List<Point3d>();
            _Id = Guid.NewGuid();
        }
    }
}
