/*
 * Derives from ProjectAreaButton and keeps its images and DynamicState false. It changes the
 * command to ESRI_ProjectArea with arguments S and A, and sets its own id, key tip and localized
 * labels.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class ProjectAreaPointsButton : ProjectAreaButton
    {
        /// <summary>
        /// Only the second command argument differs from the base button's S V.
        /// </summary>
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_ProjectArea S A", isAliased: true);

        protected override string ButtonId => "EsriProjectAreaPoints";

        protected override string ButtonKeyTip => "PE";

        protected override string ButtonName => Strings.AfaButton_ProjectAreaPoints_Name;

        protected override string ButtonText => Strings.AfaButton_ProjectAreaPoints_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_ProjectAreaPoints_ToolTipDescriptionView;

        protected override string ButtonTooltipTitle => Strings.AfaButton_ProjectAreaPoints_ToolTipTitle;
    }
}
