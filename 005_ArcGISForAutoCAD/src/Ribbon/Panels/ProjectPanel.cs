/*
 * Fills the project area ribbon panel with four buttons added directly, with no stacked row panel.
 * In order they are coordinate system, maps, locate and project area.
 */
using ArcGISForAutoCAD.Ribbon.Buttons;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Panels
{
  internal class ProjectPanel : AfaPanel
  {
    private static readonly string PanelTitle = Strings.AfaRibbonPanel_ProjectArea;

    public ProjectPanel() : base(PanelTitle)
    {
      AddButton(new CoordinateSystemSplitButton());
      AddButton(new EsriMapsSplitButton());
      AddButton(new LocateButton());
      AddButton(new ProjectAreaSplitButton());
    }
  }
}
