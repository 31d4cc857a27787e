/*
 * A small ribbon button that runs the aliased ESRI_DiscardAllEdits command. It is enabled only
 * while the active map has web feature layers and the network monitor reports a connection.
 */
using ArcGISForCad.Common;
using ArcGISForCad.Map;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class DiscardAllEditsButton : HorizontalSmallButton
    {
        /// <summary>
        /// Each read of this property builds a new handler instance.
        /// </summary>
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler => new AfaRibbonButtonCommandHandler("ESRI_DiscardAllEdits", isAliased: true);

        protected override string ButtonId => "EsriDiscard";

        protected override string ButtonKeyTip => "DA";

        protected override string ButtonName => Strings.AfaButton_Discard_Name;

        protected override string ButtonText => Strings.AfaButton_Discard_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_Discard_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_Discard_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "DiscardAllEdits32.png";

        protected override string ImagePathSmall => "DiscardAllEdits16.png";

        protected sealed override void UpdateButtonState(AfcMap map)
        {
            // All three conditions must be true. Because && short-circuits, a null map disables
            // the button without reading HasWebFeatureLayers or checking the network.
            base.IsEnabled = map != null && map.HasWebFeatureLayers && NetworkMonitor.IsConnected();
            // Raised explicitly so the ribbon picks up the new enabled value.
            NotifyPropertyChanged("IsEnabled");
        }
    }
}
