/*
 * Fills the Resource ribbon panel with the Help button, followed by a row panel that stacks the
 * resource center and About buttons.
 */
using ArcGISForAutoCAD.Ribbon.Buttons;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Panels
{
  internal class ResourcePanel : AfaPanel
  {
    private static readonly string PanelTitle = Strings.AfaRibbonPanel_Resource;

    public ResourcePanel() : base(PanelTitle)
    {
      AddButton(new EsriHelpButton());

      // The row break puts the resource center and About buttons on separate rows.
      Autodesk.Windows.RibbonRowPanel row1 = new Autodesk.Windows.RibbonRowPanel();
      row1.Items.Add(new ResourceCenterButton());
      row1.Items.Add(new Autodesk.Windows.RibbonRowBreak());
      row1.Items.Add(new AboutButton());

      AddRowPanel(row1);
    }
  }
}
