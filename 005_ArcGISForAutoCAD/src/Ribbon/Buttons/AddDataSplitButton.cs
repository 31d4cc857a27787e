/*
 * Builds the large Add Data split button, which groups the local Add Data and Add by URL buttons.
 * Its own face reuses the Add Data labels, key tip and images.
 */
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
  internal class AddDataSplitButton : VerticalLargeSplitButton
  {
    protected override string ButtonId => "EsriAddDataSplit";

    protected override string ButtonName => Strings.AfaButton_AddData_Name;

    protected override string ButtonKeyTip => "AD";

    protected override string? ButtonText => ButtonName;

    protected override string? ButtonTooltipTitle => Strings.AfaButton_AddData_ToolTipTitle;

    protected override string? ButtonTooltipDescription => Strings.AfaButton_AddData_ToolTipDescription;

    protected override string? ImagePathSmall => "AddData16.png";

    protected override string? ImagePathLarge => "AddData32.png";

    protected override bool DynamicState => true;

    protected override bool SynchWithCurrent => false;

    protected sealed override void AddButtons()
    {
      // The Add Data button is built first so that its handler can be copied before the button is
      // added. Clicking the split button's main face then runs the same ESRI_AddData command.
      AddDataButton b = new AddDataButton();

      // Use the first button's command handler for the split button
      base.CommandHandler = b.CommandHandler;

      // Added in this order, Add Data is the first item in the drop-down and Add by URL is the
      // second.
      AddButton(b);
      AddButton(new AddByUrlButton());
    }
  }
}
