/*
 * A large ribbon button that loads the ArcGISIndoors extension through the same
 * ESRI_LoadAFAExtension command that HelloWorldCadButton uses. Its text comes from localized
 * resources, and it has no enabled logic of its own.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class IndoorsButton : VerticalLargeButton
    {
        /// <summary>
        /// The extension to load is passed as the single argument after the command name.
        /// </summary>
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_LoadAFAExtension ArcGISIndoors", isAliased: true);

        protected override string ButtonId => "Indoors";

        protected override string ButtonKeyTip => "IN";

        protected override string ButtonName => Strings.AfaButton_Indoors_Name;

        protected override string ButtonText => Strings.AfaButton_Indoors_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_Indoors_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_Indoors_ToolTipTitle;

        protected override bool DynamicState => false;

        protected override string ImagePathLarge => "IndoorsForAutoCAD32.png";

        protected override string ImagePathSmall => "IndoorsForAutoCAD16.png";
    }
}
