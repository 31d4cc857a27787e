/*
 * A small ribbon button that runs the aliased Esri_Contents command, with localized name, text and
 * tooltip. It defines no state update of its own, and DynamicState is false.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class GisContentsButton : HorizontalSmallButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("Esri_Contents", isAliased: true);

        protected override string ButtonId => "EsriProjectArea";

        protected override string ButtonKeyTip => "AC";

        protected override string ButtonName => Strings.AfaButton_GisContents_Name;

        protected override string ButtonText => Strings.AfaButton_GisContents_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_GisContents_ToolTipDescription;


        protected override string ButtonTooltipTitle => Strings.AfaButton_GisContents_ToolTipTitle;

        protected override bool DynamicState => false;

        /// <summary>
        /// The large image uses a different file from the small image.
        /// </summary>
        protected override string ImagePathLarge => "About32.png";

        protected override string ImagePathSmall => "ContentsWindowShow16.png";
    }
}
