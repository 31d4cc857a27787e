/*
 * Groups the layer configuration commands into one large split button whose drop-down holds
 * Configure Layers and Import Configuration. The base constructor calls AddButtons, so the items
 * exist as soon as the split button is built.
 */
using IndoorsForAutoCAD.Properties;
using IndoorsForAutoCAD.Resources.Localization;

namespace IndoorsForAutoCAD;

internal class ConfigureLayersSplitButton : VerticalLargeSplitButton
{
	protected override string? ButtonId => "ArcGISIndoorsConfigureLayersSplit";

	protected override string ButtonKeyTip => "IC";

	protected override string ButtonName => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ConfigureLayers_Name;

	protected override string ButtonText => ButtonName;

	protected override string ButtonTooltipDescription => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ConfigureLayers_ToolTipDescription;

	protected override string ButtonTooltipTitle => IndoorsForAutoCAD.Resources.Localization.Strings.IFAButton_ConfigureLayers_ToolTipTitle;

	protected override bool DynamicState => true;

	protected override string ImagePathLarge => "Configure32.png";

	protected override string ImagePathSmall => "Configure16.png";

	/// <summary>
	/// With false, the split button keeps its own text and image instead of taking on the last item
	/// picked.
	/// </summary>
	protected override bool SynchWithCurrent => false;

	protected sealed override void AddButtons()
	{
		// The first button of the splitButton becomes the default.
		var defaultButton = new ConfigureLayersButton();

		// Clicking the main part of the split button runs the default item's handler, which sends
		// ESRI_INDOORS_Configure.
		CommandHandler = defaultButton.CommandHandler;
		AddButton(defaultButton);
		AddButton(new ImportConfigurationButton());
	}
}
