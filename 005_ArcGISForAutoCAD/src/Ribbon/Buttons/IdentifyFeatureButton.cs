/*
 * A large ribbon button that runs ESRI_IdentifyFeature. It is enabled only while the active map
 * has feature layers, and its enabled state is recalculated through UpdateButtonState. Unlike
 * several other buttons, it does not check the network.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Map;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class IdentifyFeatureButton : VerticalLargeButton
    {
        /// <summary>
        /// Among these buttons, this is the only command handler registered with isAliased set to
        /// false.
        /// </summary>
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_IdentifyFeature", isAliased: false);

        protected override string ButtonId => "EsriFeatureAttributes";

        protected override string ButtonKeyTip => "IF";

        protected override string ButtonName => Strings.AfaButton_IdentifyFeature_Name;

        protected override string ButtonText => Strings.AfaButton_IdentifyFeature_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_IdentifyFeature_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_IdentifyFeature_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "IdentifyFeature32.png";

        protected override string ImagePathSmall => "IdentifyFeature16.png";

        protected sealed override void UpdateButtonState(AfcMap map)
        {
            // A null map disables the button before HasFeatureLayers is read. A map with no
            // feature layers disables it as well.
            base.IsEnabled = map != null && map.HasFeatureLayers;
            NotifyPropertyChanged("IsEnabled");
        }
    }
}
