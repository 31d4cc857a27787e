/*
 * Defines the large vertical Add Data button that runs ESRI_AddData. AddByUrlButton derives from
 * it and reuses its images and dynamic state.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
  internal class AddDataButton : VerticalLargeButton
  {
    #region Base implementation overrides

    protected override string ButtonId => "EsriAddData";

    protected override string ButtonName => Strings.AfaButton_AddData_Name;

    protected override string ButtonKeyTip => "AD";

    /// <summary>
    /// The caption reuses the localized name, so the two always match.
    /// </summary>
    protected override string? ButtonText => ButtonName;

    protected override string? ButtonTooltipTitle => Strings.AfaButton_AddData_ToolTipTitle;

    protected override string? ButtonTooltipDescription => Strings.AfaButton_AddData_ToolTipDescription;

    protected override string? ImagePathSmall => "AddData16.png";

    protected override string? ImagePathLarge => "AddData32.png";

    /// <summary>
    /// True marks the state as dynamic, and AddByUrlButton inherits this along with its
    /// UpdateButtonState override.
    /// </summary>
    protected override bool DynamicState => true;

    protected override AfaRibbonButtonCommandHandler ButtonCommandHandler =>
      new AfaRibbonButtonCommandHandler("ESRI_AddData", true);

    #endregion
  }
}
