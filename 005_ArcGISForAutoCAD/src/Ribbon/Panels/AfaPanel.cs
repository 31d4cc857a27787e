/*
 * Wraps an AutoCAD ribbon panel together with its titled source, so panel subclasses can add
 * buttons and row panels from their constructors.
 */
using Autodesk.Windows;


namespace ArcGISForAutoCAD.Ribbon.Panels
{
  internal class AfaPanel
  {
    public AfaPanel(string title)
    {
      PanelSource = new RibbonPanelSource
      {
        Title = title
      };

      Panel = new RibbonPanel
      {
        Source = PanelSource
      };
    }

    public RibbonPanel Panel { get; }

    public RibbonPanelSource PanelSource { get; }

    /// <summary>
    /// Lets an AfaPanel be passed wherever a RibbonPanel is expected by handing back the wrapped
    /// panel.
    /// </summary>
    public static implicit operator RibbonPanel(AfaPanel p)
    {
      return p.Panel;
    }

    /// <summary>
    /// Items go into the shared PanelSource in call order, and that order sets their position on
    /// the panel.
    /// </summary>
    public void AddButton(RibbonButton button)
    {
      Panel.Source.Items.Add(button);
    }

    public void AddRowPanel(RibbonRowPanel subPanel)
    {
      Panel.Source.Items.Add(subPanel);
    }
  }
}
