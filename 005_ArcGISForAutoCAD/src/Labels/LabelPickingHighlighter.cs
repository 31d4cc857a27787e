/*
 * Highlights a feature and its current label for a field while a pick is in progress, and removes
 * both highlights when disposed. The feature entity is the feature's object itself or, for a
 * group, the group's first member.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using System;
using System.Linq;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForAutoCAD.Common.Highlighter;
using ArcGISForAutoCAD.Features;

namespace ArcGISForAutoCAD.Labels
{
    /// <summary>
    /// Provides the highlighting of objects during picking
    /// </summary>
    public class LabelPickingHighlighter : IDisposable
    {
        private readonly LinkHighlight? _existingLabel;

        private readonly PickHighlight? _pickHighlighter;

        public LabelPickingHighlighter(AfaCadFeature feature, string fieldName, Transaction transaction)
        {
            // The existing label entity for this field, passed unchanged to LinkHighlight.
            var entity = transaction.GetObjectAs<Entity>(feature.GetLabelId(fieldName));
            var dbObject = transaction.GetObject(feature.AcadObjectId, OpenMode.ForRead);
            Entity? featureEntity;
            if (dbObject is Entity entity2)
            {
                featureEntity = entity2;
            }
            else
            {
                // An object that is neither an entity nor a group resolves to ObjectId.Null here.
                var objectId = dbObject is Group group ? group.GetAllEntityIds().First() : ObjectId.Null;
                featureEntity = transaction.GetObjectAs<Entity>(objectId);
            }

            // Without a feature entity both highlighters stay null, which Dispose handles through
            // its null checks.
            if (featureEntity == null)
            {
                return;
            }

            _pickHighlighter = new PickHighlight(featureEntity);
            _existingLabel = new LinkHighlight(featureEntity, entity);
        }

        /// <summary>
        /// Taken from the pick highlight; LabelPicker zooms on it for point features or features
        /// without extents.
        /// </summary>
        public Point3d AnchorPoint => _pickHighlighter.AnchorPoint;

        public void Dispose()
        {
            _existingLabel?.Dispose();
            _pickHighlighter?.Dispose();
        }
    }
}
