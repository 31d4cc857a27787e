/*
 * Holds the feature layer changes listed before synchronization and derives two warning flags from
 * them. Each flag is true when at least one change lacks support for curves or for Z values, and
 * both are computed once in the constructor.
 */
using System.Linq;
using ArcGISForCad.UI.Common;
using ArcGISForCad.UI.FeatureDataset.Model;

namespace ArcGISForCad.UI.FeatureDataset.ViewModel
{
    public class SynchronizationViewModel : Common.ViewModel
    {
        private bool _shouldShowZMessage;
        private bool _shouldShowCurvesMessage;

        public SynchronizationViewModel(FeatureLayerChange[] featureLayerChanges)
        {
            FeatureLayerChanges = featureLayerChanges;
            // An empty array of changes leaves both warnings off.
            ShouldShowCurvesMessage = featureLayerChanges.Any(x => !x.SupportsCurves);
            ShouldShowZMessage = featureLayerChanges.Any(x => !x.SupportsZ);
        }

        public FeatureLayerChange[] FeatureLayerChanges { get; }

        public bool ShouldShowZMessage
        {
            get => _shouldShowZMessage;
            private set => Set(nameof(ShouldShowZMessage), ref _shouldShowZMessage, value);
        }

        public bool ShouldShowCurvesMessage
        {
            get => _shouldShowCurvesMessage;
            private set => Set(nameof(ShouldShowCurvesMessage), ref _shouldShowCurvesMessage, value);
        }
    }
}
