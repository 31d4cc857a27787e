/*
 * A large ribbon button that runs the aliased command ESRI_ProjectArea with arguments S and V.
 * ProjectAreaPointsButton derives from it, changes the command, id and labels, and keeps these
 * images and DynamicState.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class ProjectAreaButton : VerticalLargeButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_ProjectArea S V", isAliased: true);

        protected override string ButtonId => "EsriProjectArea";

        protected override string ButtonKeyTip => "PV";

        protected override string ButtonName => Strings.AfaButton_ProjectAreaWindow_Name;

        protected override string ButtonText => Strings.AfaButton_ProjectAreaWindow_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_ProjectArea_ToolTipDescriptionView;

        protected override string ButtonTooltipTitle => Strings.AfaButton_ProjectArea_ToolTipTitle;

        protected override bool DynamicState => false;

        protected override string ImagePathLarge => "SetProjectArea32.png";

        /// <summary>
        /// Both the large and the small path name the 32-pixel file.
        /// </summary>
        protected override string ImagePathSmall => "SetProjectArea32.png";
    }
}
