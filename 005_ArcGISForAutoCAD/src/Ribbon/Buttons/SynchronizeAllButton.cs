/*
 * Defines the small ribbon button that runs the ESRI_SynchronizeAll command. It is enabled only
 * when the map has web feature layers, the network is connected and the document is writable.
 */
using ArcGISForAutoCAD.Common;
using ArcGISForCad.Common;
using ArcGISForCad.Map;
using ArcGISForCad.Resources.Localization;

namespace ArcGISForAutoCAD.Ribbon.Buttons
{
    internal class SynchronizeAllButton : HorizontalSmallButton
    {
        protected override AfaRibbonButtonCommandHandler ButtonCommandHandler =>
            new ("ESRI_SynchronizeAll", true);

        protected sealed override void UpdateButtonState(AfcMap map)
        {
            // Checking for a null map first lets the short-circuit skip HasWebFeatureLayers when
            // no map exists. With no web feature layers, the remaining checks are not evaluated.
            IsEnabled = map is not null && map.HasWebFeatureLayers && NetworkMonitor.IsConnected() && !Active.Document.IsReadOnly;
            NotifyPropertyChanged(nameof(IsEnabled));
        }

        protected override string ButtonId => "EsriSynchronize";

        protected override string ButtonKeyTip => "SA";

        protected override string ButtonName => Strings.AfaButton_Synchronize_Name;

        protected override string ButtonText => Strings.AfaButton_Synchronize_Text;

        protected override string ButtonTooltipDescription => Strings.AfaButton_Synchronize_ToolTipDescription;

        protected override string ButtonTooltipTitle => Strings.AfaButton_Synchronize_ToolTipTitle;

        protected override bool DynamicState => true;

        protected override string ImagePathLarge => "SynchronizeAll32.png";

        protected override string ImagePathSmall => "SynchronizeAll16.png";
    }
}
