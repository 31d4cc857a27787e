/*
 * A large ribbon button that loads the HelloWorldCAD extension through the aliased
 * ESRI_LoadAFAExtension command. Its name, text and tooltip are fixed literal strings rather than
 * localized resources, and it defines no state update of its own.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class HelloWorldCadButton : VerticalLargeButton
    {
        /// <summary>
        /// The extension name follows the command name, separated by a space, the same form
        /// IndoorsButton uses.
        /// </summary>
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_LoadAFAExtension HelloWorldCAD", isAliased: true);
        protected override string ButtonId => "EsriHelloCadWorld";

        protected override string ButtonKeyTip => "HC";

        protected override string ButtonName => "EsriHelloCadWorld";

        protected override string ButtonText => "Hello Cad";

        protected override string ButtonTooltipDescription => "Load EsriHelloCadWorld";

        protected override string ButtonTooltipTitle => "EsriHelloCadWorld";

        protected override bool DynamicState => false;

        protected override string ImagePathLarge => "AfaExtensionGeneric32.png";

        protected override string ImagePathSmall => "AfaExtensionGeneric16.png";
    }
}
