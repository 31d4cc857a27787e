/*
 * Defines the small ribbon button that runs the ESRI_Resources command. The button is enabled only
 * while a network connection is present.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class ResourceCenterButton : HorizontalSmallButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler =>
            new ("ESRI_Resources", true);

        protected sealed override void UpdateButtonState(ArcGISForCad.Map.AfcMap map)
        {
            // The map argument is ignored and only connectivity decides the state. Raising the
            // change notification lets the ribbon pick up the new value.
            IsEnabled = ArcGISForCad.Common.NetworkMonitor.IsConnected();
            NotifyPropertyChanged(nameof(IsEnabled));
        }

        protected override string ButtonId => "EsriResources";

        protected override string ButtonKeyTip => "RS";

        protected override string ButtonName => Strings.AfaButton_Resource_Name;

        protected override string ButtonText => Strings.AfaButton_Resource_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_Resource_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_Resource_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "ResourceCenter32.png";

        protected override string ImagePathSmall => "ResourceCenter16.png";

        /// <summary>
        /// The button shows no caption beneath it.
        /// </summary>
        protected override bool ShowTextUnderButton => false;
    }
}
