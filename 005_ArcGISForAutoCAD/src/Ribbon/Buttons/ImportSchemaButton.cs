/*
 * A small ribbon button that runs the aliased ESRI_ImportSchema command, with localized name, text
 * and tooltip. It has no map- or network-dependent enabled logic of its own, and DynamicState is
 * false.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class ImportSchemaButton : HorizontalSmallButton
    {
        /// <summary>
        /// Each read of this property builds a new handler for the same command string.
        /// </summary>
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_ImportSchema", isAliased: true);

        protected override string ButtonId => "EsriImportSchema";

        protected override string ButtonKeyTip => "IS";

        protected override string ButtonName => Strings.AfaButton_ImportSchema_Name;

        protected override string ButtonText => Strings.AfaButton_ImportSchema_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_ImportSchema_ToolTipDescription;


        protected override string ButtonTooltipTitle => Strings.AfaButton_ImportSchema_ToolTipTitle;

        protected override bool DynamicState => false;

        protected override string ImagePathLarge => "ImportGISSchema32.png";

        protected override string ImagePathSmall => "ImportGISSchema16.png";
    }
}
