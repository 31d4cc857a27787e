using System.Collections.Generic;
using ArcGISForCad.App;
using ArcGISForCad.Document;
using ArcGISForCad.Features;
using ArcGISForCad.Services;
using ArcGISForCad.UI.Common;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    /// <summary>
    /// Collects the features edited in a dialog and commits them to the document together.
    /// </summary>
    internal abstract class BaseFeatureLayerTrackingViewModel : Common.ViewModel
    {
        protected BaseFeatureLayerTrackingViewModel(AfcDocument afcDoc)
        {
            Doc = afcDoc;
        }

        protected static IFeatureLayerService FeatureLayerService => AfcSession.CurrentSession.FeatureLayerService;

        protected AfcDocument Doc { get; }

        public List<ModifiedFeatureDto> ModifiedFeatures { get; } = new List<ModifiedFeatureDto>();

        public void AddToModifiedFeatures(ModifiedFeatureDto modifiedFeature) => ModifiedFeatures.Add(modifiedFeature);

        /// <summary>
        /// Commits the collected edits once; nothing is sent when there are none.
        /// </summary>
        public void CommitModifiedFeatures()
        {
            if (ModifiedFeatures.Count == 0) return;
            FeatureLayerService.CommitFeatureChanges(Doc, ModifiedFeatures);
            ModifiedFeatures.Clear();
        }
    }
}
