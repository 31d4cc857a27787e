/*
 * Fills the Extensions ribbon panel with one button for each available extension in the session's
 * extension dictionary. Known extension keys are mapped to their button classes.
 */
using ArcGISForAutoCAD.AfaExtensions;
using ArcGISForAutoCAD.Ribbon.Buttons;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Panels
{
  internal class ExtensionsPanel : AfaPanel
  {
    private static readonly string PanelTitle = Strings.AfaRibbonPanel_Extensions;

    public ExtensionsPanel() : base(PanelTitle)
    {
      // Buttons follow the order in which the dictionary enumerates its values, and unavailable
      // extensions are skipped.
      foreach (SupportedAFAExtension ext in App.AfaSession.SupportedAfaExtensionDictionary.Values)
      {
        if (ext.IsAvailable)
        {
          AfaRibbonButton? button = getButtonForExtension(ext.Key);
          if (button != null)
          {
            AddButton(button);
          }
        }
      }
    }

    /// <summary>
    /// Matches keys exactly and case-sensitively. Any key other than ArcGISIndoors or HelloWorldCAD
    /// returns null, so that extension gets no button.
    /// </summary>
    private AfaRibbonButton? getButtonForExtension(string afaExtensionKey)
    {
      if (afaExtensionKey == "ArcGISIndoors")
      {
        return new IndoorsButton();
      }
      if (afaExtensionKey == "HelloWorldCAD")
      {
        return new HelloWorldCadButton();
      }

      return null;
    }
  }
}
