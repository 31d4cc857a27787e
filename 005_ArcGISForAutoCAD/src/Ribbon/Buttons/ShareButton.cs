/*
 * Defines the small ribbon button that runs the ESRI_Share command. It is enabled only for a
 * writable document whose map has a known coordinate system, and only while the network is
 * connected.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForCad.Common;
using ArcGISForCad.Map;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class ShareButton : HorizontalSmallButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler =>
            new ("ESRI_Share", true);

        protected sealed override void UpdateButtonState(AfcMap map)
        {
            // The null check comes first, so the short-circuit never reads IsUnknownWkt on a
            // missing map. Any failed condition disables the button.
            IsEnabled = map is not null && NetworkMonitor.IsConnected() && !Active.Document.IsReadOnly && !map.IsUnknownWkt;
            NotifyPropertyChanged(nameof(IsEnabled));
        }

        protected override string ButtonId => "EsriShare";

        protected override string ButtonKeyTip => "SH";

        protected override string ButtonName => Strings.AfaButton_Share_Name;

        protected override string ButtonText => Strings.AfaButton_Share_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_Share_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_Share_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "ShareAll32.png";

        protected override string ImagePathSmall => "ShareAll16.png";
    }
}
