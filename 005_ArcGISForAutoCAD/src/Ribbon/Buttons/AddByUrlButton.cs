/*
 * Defines the Add Data variant that opens data from a URL. It inherits its icons and dynamic state
 * from AddDataButton, overrides the id, labels, key tip and command, and enables itself only while
 * a network connection is reported.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Map;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
  internal class AddByUrlButton : AddDataButton
  {
    #region Base implementation overrides

    protected override string ButtonId => "EsriAddDataByUrl";

    protected override string ButtonName => Strings.AfaButton_AddDataByUrl_Name;

    protected override string ButtonKeyTip => "AU";

    protected override string? ButtonText => Strings.AfaButton_AddDataByUrl_Text;

    protected override string? ButtonTooltipTitle => Strings.AfaButton_AddDataByUrl_ToolTipTitleView;

    protected override string? ButtonTooltipDescription => Strings.AfaButton_AddDataByUrl_ToolTipDescriptionView;

    protected override AfaRibbonButtonCommandHandler ButtonCommandHandler =>
      new AfaRibbonButtonCommandHandler("ESRI_AddDataUrl", true);

    #endregion

    /// <summary>
    /// Sealed, so subclasses keep this rule: the enabled state comes only from connectivity, and
    /// the change is then announced.
    /// </summary>
    protected sealed override void UpdateButtonState(AfcMap? map)
    {
      IsEnabled = NetworkMonitor.IsConnected();
      // Raising the IsEnabled change lets bound ribbon UI pick up the new state; without it the
      // ribbon keeps showing the old one.
      NotifyPropertyChanged("IsEnabled");
    }
  }
}
