/*
 * Defines the large ribbon button that runs ESRI_Zoom, the command that zooms the editor to the
 * stored project area and does nothing when no area is set. The button overrides no state update,
 * and its key tip is ZP.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class ZoomButton : VerticalLargeButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler =>
            new ("ESRI_Zoom", true);

        protected override string ButtonId => "EsriZoom";

        protected override string ButtonKeyTip => "ZP";

        protected override string ButtonName => Strings.AfaButton_Zoom_Name;

        protected override string ButtonText => Strings.AfaButton_Zoom_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_Zoom_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_Zoom_ToolTipTitle;

        protected override bool DynamicState => false;

        protected override string ImagePathLarge => "ZoomToProjectExtent32.png";

        protected override string ImagePathSmall => "ZoomToProjectExtent16.png";
    }
}
