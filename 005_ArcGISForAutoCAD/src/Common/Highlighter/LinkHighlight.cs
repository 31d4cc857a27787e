/*
 * Draws a temporary green line between the anchor points of two entities as an AutoCAD transient,
 * and erases it on dispose.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;

namespace ArcGISForAutoCAD.Common.Highlighter
{
    internal class LinkHighlight : HighlighterBase
    {
        /// <summary>
        /// Stays false when either entity is null, so Dispose does not try to erase a line that was
        /// never added.
        /// </summary>
        private readonly bool _needsDisposing;

        public LinkHighlight(Entity start, Entity end)
        {
            if (start == null || end == null)
            {
                return;
            }
            _needsDisposing = true;
            Line.StartPoint = GetAnchorPoint(start);
            Line.EndPoint = GetAnchorPoint(end);
            Line.ColorIndex = 143; // Green
            Line.LineWeight = LineWeight.LineWeight050;
            // The line is drawn as a contrast-mode transient on screen only, without being added
            // to the drawing database.
            TransientManager.CurrentTransientManager.AddTransient(
                Line,
                TransientDrawingMode.Contrast,
                128,
                new IntegerCollection());
        }

        public override void Dispose()
        {
            if (!_needsDisposing)
            {
                return;
            }

            TransientManager.CurrentTransientManager.EraseTransient(
                Line,
                new IntegerCollection());
        }
    }
}
