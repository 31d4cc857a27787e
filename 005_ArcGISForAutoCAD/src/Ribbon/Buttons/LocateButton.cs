/*
 * A large ribbon button that runs the aliased ESRI_Locate command. Its enabled state follows only
 * the network connection and ignores whatever map is passed in.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Map;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class LocateButton : VerticalLargeButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_Locate", isAliased: true);

        protected override string ButtonId => "EsriLocate";

        protected override string ButtonKeyTip => "LC";

        protected override string ButtonName => Strings.AfaButton_Locate_Name;

        /// <summary>
        /// The button text comes from the general Strings.Locate resource, not from an
        /// AfaButton_Locate entry like the other texts.
        /// </summary>
        protected override string ButtonText => Strings.Locate;

        protected override string ButtonTooltipDescription => Strings.AfaButton_Locate_ToolTipDescription;


        protected override string ButtonTooltipTitle => Strings.AfaButton_Locate_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "Locate32.png";

        protected override string ImagePathSmall => "Locate16.png";

        protected sealed override void UpdateButtonState(AfcMap map)
        {
            // The map parameter is not used. For example, with a connection and no open map, the
            // button is still enabled.
            base.IsEnabled = NetworkMonitor.IsConnected();
            NotifyPropertyChanged("IsEnabled");
        }
    }
}
