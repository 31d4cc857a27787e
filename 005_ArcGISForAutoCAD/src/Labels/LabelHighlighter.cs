/*
 * Shows a link highlight between each feature and its label for one field, and disposes all of
 * these highlights together. The constructor opens entities read-only through the caller's
 * transaction. It skips features whose label id is not good, and features whose label or feature
 * entity cannot be opened. The highlights exist until Dispose runs, so a using block bounds how
 * long they exist.
 */
using Autodesk.AutoCAD.DatabaseServices;
using ArcGISForAutoCAD.Common.Highlighter;
using System;
using System.Collections.Generic;
using ArcGISForAutoCAD.Features;
using ArcGISForAutoCAD.Common;
using ArcGISForAutoCAD.Common.AutoCadUtilities;
using ArcGISForCad.Layers.FeatureLayers.Interface;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Labels
{
    class LabelHighlighter : IDisposable
    {

        #region Private Variables

        /// <summary>
        /// One entry per feature for which both the label entity and the feature entity opened.
        /// </summary>
        private readonly List<LinkHighlight> _labelLines = new List<LinkHighlight>();

        #endregion

        #region Ctor

        public LabelHighlighter(IEnumerable<AfaCadFeature> features, IAfcField field, Transaction transaction)
        {
            foreach (var feature in features)
            {
                var labelId = feature.GetLabelId(field.FieldName);
                if (labelId.IsGood())
                {
                    var entity = transaction.GetObjectAs<Entity>(labelId, OpenMode.ForRead, false);
                    if (entity == null) { continue; }

                    var linkTo = transaction.GetObjectAs<Entity>(feature.AcadObjectId, OpenMode.ForRead, false);
                    if (linkTo == null) { continue; }

                    _labelLines.Add(new LinkHighlight(linkTo, entity));
                }
            }
        }

        #endregion

        #region IDisposable Implementation

        public void Dispose()
        {
            foreach (var highlight in _labelLines)
            {
                highlight.Dispose();
            }
        }
        #endregion
    }
}
