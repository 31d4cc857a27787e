/*
 * Draws the project area outline as a transient graphic in the editor. The constructor turns the
 * bounding box into a five-point ring at elevation zero, repeating the first corner to close it.
 * World drawing then renders that ring as a polygon with a heavy line weight and colour index 5.
 */
using ArcGISForCad.Common;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.GraphicsInterface;
using EditorInput = Autodesk.AutoCAD.EditorInput;

namespace ArcGISForAutoCAD.ProjectArea
{
    internal class TransientProjectArea : EditorInput.Transient
    {
        #region Fields

        private readonly Point3dCollection _points;

        #endregion Fields

        #region Constructors

        public TransientProjectArea(BoundingBox bBox)
        {
            var points = new Point3dCollection();
            points.Add(new Point3d(bBox.XMin, bBox.YMin, 0));
            points.Add(new Point3d(bBox.XMin, bBox.YMax, 0));
            points.Add(new Point3d(bBox.XMax, bBox.YMax, 0));
            points.Add(new Point3d(bBox.XMax, bBox.YMin, 0));
            points.Add(new Point3d(bBox.XMin, bBox.YMin, 0));

            _points = points;
        }

        #endregion Constructors

        #region Methods

        protected override int SubSetAttributes(DrawableTraits traits)
        {
            return 0;
        }

        protected override void SubViewportDraw(ViewportDraw vd)
        {
        }

        /// <summary>
        /// Returning true reports the drawing as complete, so the empty viewport draw adds nothing.
        /// </summary>
        protected override bool SubWorldDraw(WorldDraw wd)
        {
            wd.SubEntityTraits.LineWeight = Autodesk.AutoCAD.DatabaseServices.LineWeight.LineWeight200;
            wd.SubEntityTraits.Color = 5;
            wd.Geometry.Polygon(_points);
            return true;
        }

        #endregion Methods
    }
}
