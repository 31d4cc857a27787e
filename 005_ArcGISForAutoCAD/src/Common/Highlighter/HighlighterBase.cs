using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Internal;
using System;

namespace ArcGISForAutoCAD.Common.Highlighter
{
    /// <summary>
    /// Holds one transient Line per highlighter. Subclasses set its points and colour and must
    /// remove it in Dispose.
    /// </summary>
    public abstract class HighlighterBase : IDisposable
    {
        protected HighlighterBase()
        {
            Line = new Line(Point3d.Origin, Point3d.Origin) { ColorIndex = 1 }; // Red

            // Check if the Afa linetype is loaded
            var linetypeId = Active.AfaDoc.DashedLineStyle;
            // The dashed linetype is used only if its id is set and not erased. Otherwise the line
            // keeps the default linetype.
            if (!linetypeId.IsNull && !linetypeId.IsEffectivelyErased)
            {
                Line.LinetypeId = linetypeId;
            }
        }
        protected Line Line { get; }

        public abstract void Dispose();
        
        /// <summary>
        /// Retrieve the anchor point of the highlighted entity.
        /// Currently, this point is the middle grip of the entity.
        /// </summary>
        /// <param name="entity">The highlighted entity</param>
        /// <returns>The anchor point of the highlighted entity</returns>
        protected Point3d GetAnchorPoint(Entity entity)
        {
            // A null entity gives the origin (0,0,0).
            if (entity == null)
            {
                return new Point3d();
            }

            var gripPoints = new Point3dCollection();
            entity.GetGripPoints(
                gripPoints,
                new IntegerCollection(),
                new IntegerCollection());
            // Returns the middle grip. For example, with 3 grips, index 3/2 = 1 is used.
            return gripPoints.Count == 0? new Point3d() : gripPoints[gripPoints.Count / 2];
        }
    }
}
