/*
 * Fills the Edit ribbon panel with the Identify Feature button, followed by a row panel that
 * stacks the synchronize, discard edits and share buttons.
 */
using ArcGISForAutoCAD.Ribbon.Buttons;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Panels
{
  internal class EditPanel : AfaPanel
  {
    private static readonly string PanelTitle = Strings.AfaRibbonPanel_Edit;

    public EditPanel() : base(PanelTitle)
    {
      AddButton(new IdentifyFeatureButton());

      // The row breaks between items put each of the three buttons on its own row in the stack.
      Autodesk.Windows.RibbonRowPanel row1 = new Autodesk.Windows.RibbonRowPanel();
      row1.Items.Add(new SynchronizeAllButton());
      row1.Items.Add(new Autodesk.Windows.RibbonRowBreak());
      row1.Items.Add(new DiscardAllEditsButton());
      row1.Items.Add(new Autodesk.Windows.RibbonRowBreak());
      row1.Items.Add(new ShareButton());

      AddRowPanel(row1);
    }
  }
}
