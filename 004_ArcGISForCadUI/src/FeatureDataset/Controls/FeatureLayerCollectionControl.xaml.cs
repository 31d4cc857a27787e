/*
 * Builds the feature layer collection control, registering it with the shared theme service before
 * loading its XAML-defined content.
 */
using ArcGISForCad.UI.Common.Themes;

namespace ArcGISForCad.UI.FeatureDataset.Controls
{
    public partial class FeatureLayerCollectionControl
    {
        public FeatureLayerCollectionControl()
        {
            ThemeService.Instance.Register(this);
            this.InitializeComponent();

        }
    }
}
