/*
 * Declares the large vertical Help button used by ResourcePanel. The base class builds the ribbon
 * item from these properties and runs the ESRI_Help command on click.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
  internal class EsriHelpButton : VerticalLargeButton
  {
    #region Base implementation overrides

    protected override string ButtonId => "EsriHelp";

    protected override string ButtonName => Strings.AfaButton_Help_Name;

    /// <summary>
    /// HP is the key tip that picks this button from the keyboard once the ribbon shows its key
    /// tips.
    /// </summary>
    protected override string ButtonKeyTip => "HP";

    protected override string? ButtonText => Strings.AfaButton_Help_Text;

    protected override string? ButtonTooltipTitle => Strings.AfaButton_Help_ToolTipTitle;

    protected override string? ButtonTooltipDescription => Strings.AfaButton_Help_ToolTipDescription;

    protected override string? ImagePathSmall => "Help16.png";

    protected override string? ImagePathLarge => "Help32.png";

    /// <summary>
    /// False marks the state as static, unlike the Add Data buttons, which set it true.
    /// </summary>
    protected override bool DynamicState => false;

    protected override AfaRibbonButtonCommandHandler ButtonCommandHandler =>
      new AfaRibbonButtonCommandHandler("ESRI_Help", true);

    #endregion
  }
}
