/*
 * Defines the large Configure Layers button, which sends ESRI_INDOORS_Configure and greys itself
 * out while a validation run is in progress. It is the default item of ConfigureLayersSplitButton
 * and the base class of the import item.
 */
using static IndoorsForAutoCAD.Common.Active;
using IndoorsForAutoCAD.Properties;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD;

internal class ConfigureLayersButton : VerticalLargeButton
{
	protected override IFARibbonButtonCommandHandler ButtonCommandHandler => new("ESRI_INDOORS_Configure", true);

	protected override string ButtonId => "ArcGISIndoorsConfigureLayers";

	protected override string ButtonKeyTip => "IC";

	protected override string ButtonName => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ConfigureLayers_Name;

	protected override string ButtonText => ButtonName;

	protected override string ButtonTooltipDescription => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ConfigureLayers_ToolTipDescription;

	protected override string ButtonTooltipTitle => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ConfigureLayers_ToolTipTitle;

	protected override bool DynamicState => true;

	protected override string? ImagePathLarge => "Configure32.png";

	protected override string? ImagePathSmall => "Configure16.png";

	/// <summary>
	/// The base class calls this whenever the last validation run or the in-progress flag changes.
	/// The property notification makes the ribbon redraw the enabled state.
	/// </summary>
	protected override void UpdateButtonState()
	{
		IsEnabled = !ValidationErrors.IsRunInProgress;
		NotifyPropertyChanged(nameof(IsEnabled));
	}
}
