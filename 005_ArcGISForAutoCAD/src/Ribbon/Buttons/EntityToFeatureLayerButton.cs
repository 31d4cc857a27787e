/*
 * A small ribbon button that runs the aliased ESRI_EntityToFeatureLayer command, with localized
 * name, text and tooltip. DynamicState is false and the class has no state-update override of its
 * own. It is one of the children that NewFeatureClassSplitButton adds.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class EntityToFeatureLayerButton : HorizontalSmallButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_EntityToFeatureLayer", isAliased: true);

        protected override string ButtonId => "EsriEntityToFeatureLayer";

        protected override string ButtonKeyTip => "NE";

        protected override string ButtonName => Strings.AfaButton_EntityToFeatureClass_Name;

        protected override string ButtonText => Strings.AfaButton_EntityToFeatureClass_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_EntityToFeatureClass_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_EntityToFeatureClass_ToolTipTitle;

        protected override bool DynamicState => false;

        /// <summary>
        /// The large and small paths name the same 16-pixel file, so this button shows the same
        /// icon at either size.
        /// </summary>
        protected override string ImagePathLarge => "CreateFeatureClassesFromLayer16.png";

        protected override string ImagePathSmall => "CreateFeatureClassesFromLayer16.png";
    }
}
