/*
 * Draws temporary lines on screen linking each feature's drawing entity to its label for one
 * field, and removes them when disposed. The constructor builds every line first and then
 * registers all of them with the current transient manager. Dispose erases that same list, so an
 * instance must be disposed to clear the display.
 */
using System;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Common;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;
using System.Collections.Generic;
using ArcGISForAutoCAD.Common.AutoCadUtilities;

namespace ArcGISForAutoCAD.FeatureLayer
{
    /// <summary>
    /// Creates transient indicator lines between the features and their labels.
    /// </summary>
    internal sealed class LabelHighlighter : IDisposable
    {
        /// <summary>
        /// These lines are not added to the drawing database; the list is kept so that Dispose can
        /// erase exactly what was shown.
        /// </summary>
        private readonly List<Line> _labelLines = [];

        public LabelHighlighter(IEnumerable<AfaCadFeature> features, IAfcField field, ObjectId lineStyle, Transaction transaction)
        {
            foreach (var feature in features)
            {
                var labelId = feature.GetLabelId(field.FieldName);

                // Features get no line if they lack a valid label for the field, if their label
                // cannot be opened, or if no entity lies behind them.
                if (!labelId.IsGood()) continue;

                var labelEntity = transaction.GetObjectAs<Entity>(labelId, OpenMode.ForRead, false);

                if (labelEntity == null) continue;

                // A feature's object may be a group, in which case the first entity found inside
                // it gives the line's start.
                var targetEntity = GetFirstEntity(transaction.GetObjectAs<DBObject>(feature.AcadObjectId, OpenMode.ForRead, false), transaction);

                if (targetEntity == null) continue;

                var labelLine = new Line
                {
                    StartPoint = GetAGrip(targetEntity),
                    EndPoint = GetAGrip(labelEntity),
                    ColorIndex = 143
                };

                // An invalid line type id leaves the line with its default line type.
                if (lineStyle.IsGood())
                {
                    labelLine.LinetypeId = lineStyle;
                }

                _labelLines.Add(labelLine);
            }

            foreach (var labelLine in _labelLines)
            {
                TransientManager.CurrentTransientManager.AddTransient(labelLine, TransientDrawingMode.Contrast, 128, new IntegerCollection());
            }
        }

        public void Dispose()
        {
            foreach (var labelLine in _labelLines)
            {
                TransientManager.CurrentTransientManager.EraseTransient(labelLine, new IntegerCollection());
            }
        }

        /// <summary>
        /// Retrieves a grip for a given entity, the middle one when there are several.
        /// </summary>
        /// <param name="entity">Entity whose grips are read.</param>
        /// <returns>Middle grip in the list of grips, or the only one.</returns>
        private static Point3d GetAGrip(Entity entity)
        {
            if (entity is null) return default;
            var pointCollection = new Point3dCollection();
            entity.GetGripPoints(pointCollection, new IntegerCollection(), new IntegerCollection());
            // The grip at index Count/2 is taken. With three grips that is index 1, the middle
            // one; with four grips it is index 2.
            return pointCollection.Count > 1 ? pointCollection[pointCollection.Count / 2] : pointCollection[0];
        }

        /// <summary>
        /// Searches groups depth first, so nested groups yield their first entity in id order.
        /// Objects that are neither entities nor groups give null.
        /// </summary>
        private static Entity? GetFirstEntity(DBObject dbObj, Transaction transaction)
        {
            if (dbObj is null) return null;
            if (dbObj is Entity firstEntity) return firstEntity;
            if (dbObj is not Group group) return null;

            foreach (var id in group.GetAllEntityIds())
            {
                firstEntity = GetFirstEntity(transaction.GetObjectAs<DBObject>(id, OpenMode.ForRead, false), transaction);
                if (firstEntity is not null) return firstEntity;
            }
            return null;
        }
    }
}
