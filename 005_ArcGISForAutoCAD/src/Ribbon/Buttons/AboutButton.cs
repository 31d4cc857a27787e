/*
 * Declares the ribbon's About button as a small horizontal button. The base class reads these
 * overridden properties for its id, localized labels, key tip and icons, and runs the
 * ESRI_AboutArcGIS command when it is clicked.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
  internal class AboutButton : HorizontalSmallButton
  {
    #region Base implementation overrides

    protected override string ButtonId => "EsriAbout";

    protected override string ButtonName => Strings.AfaButton_About_Name;

    protected override string ButtonKeyTip => "AB";

    /// <summary>
    /// The caption is not shown under the icon, so the small image and the tooltip carry the
    /// meaning.
    /// </summary>
    protected override bool ShowTextUnderButton => false;

    protected override string? ButtonText => Strings.AfaButton_About_Text;

    protected override string? ButtonTooltipTitle => Strings.AfaButton_About_ToolTipTitle;

    protected override string? ButtonTooltipDescription => Strings.AfaButton_About_ToolTipDescription;

    protected override string? ImagePathSmall => "About16.png";

    protected override string? ImagePathLarge => "About32.png";

    /// <summary>
    /// False marks this button's state as static, unlike the Add Data buttons.
    /// </summary>
    protected override bool DynamicState => false;

    /// <summary>
    /// A new handler object is created on every read of this property.
    /// </summary>
    protected override AfaRibbonButtonCommandHandler ButtonCommandHandler =>
      new AfaRibbonButtonCommandHandler("ESRI_AboutArcGIS", true);

    #endregion
  }
}
