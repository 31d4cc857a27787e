/*
 * Builds the ribbon split button for the project area, with the key tip PA. It groups the set,
 * pick-points and zoom buttons under one large vertical button.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class ProjectAreaSplitButton : VerticalLargeSplitButton
    {
        protected sealed override void AddButtons()
        {
            var mainButton = new ProjectAreaButton();
            // The split button takes its command handler from the first button, so clicking the
            // top part runs the same command as the set-project-area button.
            CommandHandler = mainButton.CommandHandler;
            AddButton(mainButton);
            AddButton(new ProjectAreaPointsButton());
            AddButton(new ZoomButton());
        }

        protected override string ButtonId => "EsriProjectAreaSplit";

        protected override string ButtonKeyTip => "PA";

        protected override string ButtonName => Strings.AfaButton_ProjectArea_Name;

        protected override string ButtonText => Strings.AfaButton_ProjectArea_Text;

        protected override string ButtonTooltipDescription =>
            Strings.AfaButton_ProjectArea_ToolTipDescriptionView;

        protected override string ButtonTooltipTitle => Strings.AfaButton_ProjectArea_ToolTipTitle;

        protected override bool DynamicState => false;

        protected override string ImagePathLarge => "SetProjectArea32.png";

        protected override string ImagePathSmall => "SetProjectArea32.png";

        protected override bool SynchWithCurrent => false;
    }
}
