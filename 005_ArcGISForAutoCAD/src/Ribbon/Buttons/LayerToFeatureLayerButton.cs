/*
 * A small ribbon button that runs the aliased ESRI_LayerToFeatureLayer command, with localized
 * name, text and tooltip. It is one of the children that NewFeatureClassSplitButton adds, and it
 * has no state-update override, with DynamicState false.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class LayerToFeatureLayerButton : HorizontalSmallButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_LayerToFeatureLayer", isAliased: true);

        protected override string ButtonId => "EsriLayerToFeatureClass";

        protected override string ButtonKeyTip => "NC";

        protected override string ButtonName => Strings.AfaButton_LayerToFeatureClass_Name;

        protected override string ButtonText => Strings.AfaButton_LayerToFeatureClass_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_LayerToFeatureClass_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_LayerToFeatureClass_ToolTipTitle;

        protected override bool DynamicState => false;

        /// <summary>
        /// Both paths name the same 16-pixel file, so the large image is the small icon.
        /// </summary>
        protected override string ImagePathLarge => "CreateFeatureClassesFromLayer16.png";

        protected override string ImagePathSmall => "CreateFeatureClassesFromLayer16.png";
    }
}
