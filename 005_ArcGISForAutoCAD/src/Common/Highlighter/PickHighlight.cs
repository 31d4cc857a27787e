/*
 * Draws a rubber-band line from an entity's anchor point to the cursor while the user picks a
 * point: a point monitor on the active editor redraws the transient line on every cursor move, and
 * Dispose unhooks the monitor and erases the line.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Internal;

namespace ArcGISForAutoCAD.Common.Highlighter
{
    public class PickHighlight : HighlighterBase
    {
        private readonly bool _needsDisposing;

        public PickHighlight(Entity entity)
        {
            if (entity == null)
            {
                return;
            }

            _needsDisposing = true;
            Line.StartPoint = GetAnchorPoint(entity);
            Line.ColorIndex = 30; // Orange
            Line.LineWeight = LineWeight.LineWeight050;

            // Nothing is drawn until the first cursor move, since only the monitor adds the
            // transient.
            Active.Document.Editor.PointMonitor += PointMonitor;
        }

        public Point3d AnchorPoint => Line.StartPoint;

        public override void Dispose()
        {
            if (!_needsDisposing)
            {
                return;
            }

            Active.Document.Editor.PointMonitor -= PointMonitor;

            TransientManager.CurrentTransientManager.EraseTransient(
                Line,
                new IntegerCollection());
        }

        private void PointMonitor(object sender, PointMonitorEventArgs e)
        {
            // Erasing and re-adding makes the transient manager redraw the line with the new end
            // point.
            TransientManager.CurrentTransientManager.EraseTransient(Line, new IntegerCollection());

            Line.EndPoint = e.Context.RawPoint;

            TransientManager.CurrentTransientManager.AddTransient(
                Line,
                TransientDrawingMode.Contrast,
                128,
                new IntegerCollection());
        }
    }
}
