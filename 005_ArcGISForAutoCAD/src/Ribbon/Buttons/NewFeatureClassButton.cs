/*
 * A small ribbon button that runs the aliased ESRI_NewFeatureLayer command.
 * NewFeatureClassSplitButton adds it as its first child and reuses this button's command handler
 * for its own click.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class NewFeatureClassButton : HorizontalSmallButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_NewFeatureLayer", isAliased: true);

        protected override string ButtonId => "EsriNewFeatureClass";

        protected override string ButtonKeyTip => "NF";

        protected override string ButtonName => Strings.AfaButton_NewFeatureClass_Name;

        protected override string ButtonText => Strings.AfaButton_NewFeatureClass_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_NewFeatureClass_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_NewFeatureClass_ToolTipTitle;

        protected override bool DynamicState => false;

        /// <summary>
        /// Both paths name the same 16-pixel file used by the other create-layer buttons.
        /// </summary>
        protected override string ImagePathLarge => "CreateFeatureClassesFromLayer16.png";

        protected override string ImagePathSmall => "CreateFeatureClassesFromLayer16.png";
    }
}
