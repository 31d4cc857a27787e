/*
 * Fills the Contents ribbon panel. The Add Data split button comes first, followed by a row panel
 * that stacks three smaller buttons.
 */
using ArcGISForAutoCAD.Ribbon.Buttons;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Panels
{
  internal class ContentsPanel : AfaPanel
  {
    private static readonly string PanelTitle = Strings.AfaRibbonPanel_Contents;

    public ContentsPanel() : base(PanelTitle)
    {
      AddButton(new AddDataSplitButton());

      // Each RibbonRowBreak starts a new row, so GIS contents, import schema and new feature class
      // stack on top of each other beside the split button.
      Autodesk.Windows.RibbonRowPanel row1 = new Autodesk.Windows.RibbonRowPanel();
      row1.Items.Add(new GisContentsButton());
      row1.Items.Add(new Autodesk.Windows.RibbonRowBreak());
      row1.Items.Add(new ImportSchemaButton());
      row1.Items.Add(new Autodesk.Windows.RibbonRowBreak());
      row1.Items.Add(new NewFeatureClassSplitButton());

      AddRowPanel(row1);
    }
  }
}
