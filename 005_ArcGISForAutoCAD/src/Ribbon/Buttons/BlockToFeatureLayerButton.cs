/*
 * A static, small, horizontal ribbon button that sends ESRI_BlockToFeatureLayer to the AutoCAD
 * command line when clicked, with localized name, text and tooltip.
 */
using ArcGISForAutoCAD.Ribbon.Buttons;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class BlockToFeatureLayerButton : HorizontalSmallButton
    {
        /// <summary>
        /// With the true flag, a click made while AutoCAD is not quiescent is still sent, prefixed
        /// with CancelCommandPrefix, rather than ignored.
        /// </summary>
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler { get; } =
            new AfaRibbonButtonCommandHandler("ESRI_BlockToFeatureLayer", true);

        protected override string ButtonId { get; } = "EsriBlockToFeatureClass";

        protected override string ButtonKeyTip { get; } = "NB";

        protected override string ButtonName { get; } = ArcGISForCad.Resources.Localization.Strings
            .AfaButton_BlockToFeatureClass_Name;

        protected override string ButtonText { get; } = ArcGISForCad.Resources.Localization.Strings
            .AfaButton_BlockToFeatureClass_Text;

        protected override string ButtonTooltipDescription { get; } = ArcGISForCad.Resources.Localization.Strings
            .AfaButton_BlockToFeatureClass_ToolTipDescription;

        protected override string ButtonTooltipTitle { get; } = ArcGISForCad.Resources.Localization.Strings
            .AfaButton_BlockToFeatureClass_ToolTipTitle;

        /// <summary>
        /// With DynamicState false, the base class never calls UpdateButtonState, so the button
        /// keeps its initial enabled state.
        /// </summary>
        protected override bool DynamicState { get; } = false;

        protected override string ImagePathLarge { get; } = "CreateFeatureClassesFromLayer16.png";

        /// <summary>
        /// The small and large image slots load the same file.
        /// </summary>
        protected override string ImagePathSmall { get; } = "CreateFeatureClassesFromLayer16.png";
    }
}
